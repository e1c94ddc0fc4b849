namespace AppAnimation2d.Core.Nodes;

/// <summary>Effect settings at a frame, with the easing used from here to the next key. Position
/// lives in each settings value, so a key path is really a <see cref="MotionKey"/> with a
/// different column set.</summary>
public sealed record EffectKey(int Frame, EffectSettings Settings,
    EaseCurve? Curve = null)
{
    /// <summary>
    /// A key without a curve eases in and out toward the next key.
    /// </summary>
    public EaseCurve CurveOrDefault => Curve ?? EaseCurve.EaseInOut;
}
