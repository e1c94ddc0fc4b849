
/*
 * Defines a positional record that holds one camera keyframe's values at a given frame.
 */
namespace AppAnimation2d.Core;

/// <summary>
/// Trailing parameters have defaults, so omitted strings stay null and omitted floats are zero.
/// </summary>
internal sealed record CameraKeyFile(
    int Frame,
    float X,
    float Y,
    float Zoom,
    float Rotation,
    float Shake,
    Easing Easing,
    string? Curve = null,
    string? ZoomCurve = null,
    string? RotationCurve = null,
    float Focus = 0f,
    float Aperture = 0f,
    float Z = 0f,
    string? ZCurve = null,
    float Yaw = 0f,
    float Pitch = 0f);
