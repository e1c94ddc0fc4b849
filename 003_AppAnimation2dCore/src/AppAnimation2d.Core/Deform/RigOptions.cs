/*
 * Immutable bone settings for the brush. Normalized returns a copy whose RigidTip is forced into
 * range, and ForNewBones is a preset that turns on KeepVolume and LocalBones.
 */
using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Lo que el pincel hace con los huesos.
/// </summary>
public readonly record struct RigOptions(
    float RigidTip = 0f,
    bool KeepVolume = false,
    bool KeepLength = false,
    bool LocalBones = false)
{
    public const float MaxRigidTip = .5f;
    public const float LocalFalloff = 4f;
    public const float WideFalloff = 2f;

    public static RigOptions ForNewBones => new(0f, true, false, true);

    /// <summary>
    /// Clamps RigidTip to 0..MaxRigidTip and turns NaN or infinity into 0. For example, 0.8 becomes
    /// 0.5 and -1 becomes 0.
    /// </summary>
    public RigOptions Normalized() => this with
    {
        RigidTip = float.IsFinite(RigidTip) ? Math.Clamp(RigidTip, 0, MaxRigidTip) : 0f
    };
}
