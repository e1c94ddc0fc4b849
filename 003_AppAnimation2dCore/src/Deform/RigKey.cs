using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Pose del rig en un frame, con su easing. Si la curva no es un preset, se
/// guarda aparte junto al preset más parecido.
/// </summary>
public readonly record struct RigKey(int Frame, RigPose Pose, Easing Easing, EaseCurve? CustomCurve = null)
{
    public EaseCurve Curve => CustomCurve ?? EaseCurve.FromLegacy(Easing);

    /// <summary>
    /// A preset curve keeps only its Easing; any other curve is stored as CustomCurve, with Easing
    /// set to its nearest preset.
    /// </summary>
    public static RigKey Create(int frame, RigPose pose, EaseCurve curve)
    {
        if (curve.LegacyPreset is { } legacy)
            return new RigKey(frame, pose, legacy);

        return new RigKey(frame, pose, curve.NearestLegacy(), curve);
    }
}
