using AppAnimation2d.Core.Deform;

namespace AppAnimation2d.Core.Nodes;

/// <summary>An attach frame's chosen point and how much of the track's own motion it follows: a point on a
/// sheet, pinned to a bone when it names one, and how much of the track's spin and stretch the frame follows.
/// Zero keeps that part of the frame fixed; one follows the bone fully.</summary>
public sealed record AttachSettings(
    float X,
    float Y,
    int Bone = -1,
    float FollowRotation = 1f,
    float FollowScale = 0f,
    bool KeepWorldAngle = false)
{
    /// <summary>
    /// Non-finite coordinates become zero, any bone below -1 becomes -1 (no bone), and both follow
    /// amounts are clamped to 0..1.
    /// </summary>
    public AttachSettings Normalized() => this with
    {
        X = float.IsFinite(X) ? X : 0,
        Y = float.IsFinite(Y) ? Y : 0,
        Bone = Math.Max(-1, Bone),
        FollowRotation = Clamp01(FollowRotation),
        FollowScale = Clamp01(FollowScale)
    };

    /// <summary>The chosen point, fixed to bone when one is named.</summary>
    public AttachAnchor Anchor => new(new System.Numerics.Vector2(X, Y), Bone);

    /// <summary>The shape the frame reports on its transform, following the track's motion as much as chosen: a sheet
    /// may spin with a track's limb or stand perfectly still while the limb turns.</summary>
    public AttachFrame Shape(AttachFrame measured) => measured with
    {
        Angle = KeepWorldAngle ? 0 : measured.Angle * FollowRotation,
        Scale = 1f + (measured.Scale - 1f) * FollowScale,
    };

    /// <summary>
    /// A non-finite amount falls back to 1 (follow fully), even for FollowScale, whose default is
    /// 0.
    /// </summary>
    private static float Clamp01(float value) => float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 1f;
}
