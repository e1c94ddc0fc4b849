/*
 * Immutable records that hold a camera's settings, shake, follow, overlay and depth options and
 * its keyframes, plus cuts between cameras.
 */
namespace AppAnimation2d.Core
{
    /// <summary>
    /// Parameters after Keys have defaults, so callers may omit them; Node then becomes -1 and
    /// Focal 100.
    /// </summary>
    internal sealed record CameraFile(int OutputWidth, int OutputHeight, float ShakeAmount,
        float ShakeSpeed, float ShakeRotation, int ShakeSeed, int FollowTarget, float FollowAmount,
        int FollowLag, bool ShowFrame, bool ShowSafeArea, bool ShowThirds, bool DimOutside,
        CameraKeyFile[] Keys,
        int Node = -1, bool ShakeOn = false, bool DepthOn = false, float Focal = 100f,
        float[]? DepthReference = null, float OrbitPivotZ = 0f, bool OrbitSort = true);

    /// <summary>
    /// Pairs a frame with a camera number; neither value is range-checked here.
    /// </summary>
    internal sealed record CameraCutFile(int Frame, int Camera);
}
