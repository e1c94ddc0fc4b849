namespace AppAnimation2d.Core;

/// <summary>
/// The 0–100 motion-feel slider. Weight 0 is robotic (Linear); up to 0.7 the slider
/// bends a cubic bezier from (0.33, 0.33, 0.67, 0.67) into the heavy (0.65, 0, 0.35, 1); past
/// 0.7 the handles overshoot towards (0.3, -0.5, 0.5, 1.6) for a snappy zone. Weights snap to
/// whole slots, so the selection highlight can read a keyframe's curve back to its position.
/// </summary>
public static class FeelSlider
{
    /// <summary>
    /// Weights land on multiples of 0.01; TryWeightOf walks the same 101 stops.
    /// </summary>
    public const float Steps = 100f;

    // At and below this weight the curve bends from the ease-in anchor into the heavy one; past
    // it the handles overshoot for the snappy zone.
    private const float HeavyAt = 0.7f;

    public static EaseCurve CurveAt(float weight)
    {
        // The 100 slots: a sub-slot drag of the thumb seats no microscopic change.
        var t = MathF.Round(Math.Clamp(weight, 0f, 1f) * Steps) / Steps;
        // Any weight that rounds to 0, up to 0.005, is Linear.
        if (t <= 0f) return EaseCurve.Linear;
        if (t <= HeavyAt)
        {
            // t 0.35 gives u 0.5 and the bezier (0.49, 0.165, 0.51, 0.835). At u = 1 it is exactly
            // (0.65, 0, 0.35, 1), where the overshoot segment starts, so the curve is continuous
            // at 0.7.
            var u = t / HeavyAt;
            return EaseCurve.CubicBezier(Lerp(0.33f, 0.65f, u), Lerp(0.33f, 0f, u),
                Lerp(0.67f, 0.35f, u), Lerp(0.67f, 1f, u));
        }
        // t 0.85 gives o 0.5 and the bezier (0.475, -0.25, 0.425, 1.3); t 1 reaches (0.3, -0.5,
        // 0.5, 1.6).
        var o = (t - HeavyAt) / (1f - HeavyAt);
        return EaseCurve.CubicBezier(
            Lerp(0.65f, 0.3f, o), Lerp(0f, -0.5f, o),
            Lerp(0.35f, 0.5f, o), Lerp(1f, 1.6f, o));
    }

    /// <summary>
    /// The slider weight that reads as this curve, or false when the curve has no stop on the
    /// slider: a custom drawn bezier, or a special kind, so the selection highlight and the
    /// thumb know what the selected keyframes hold.
    /// </summary>
    public static bool TryWeightOf(EaseCurve curve, out float weight)
    {
        // Only these two kinds can equal a CurveAt result. Any other kind is refused without the
        // 101-stop search.
        if (curve.Kind is not (CurveKind.Legacy or CurveKind.Bezier))
        {
            weight = 0f;
            return false;
        }

        // CurveAt only seats 100 stops, each a whole percent of the range: a bezier drawn off a
        // stop (the canvas editor can) reads back off the slider instead of rounding onto one.
        for (var i = 0; i <= 100; i++)
            if (CurveAt(i / Steps) == curve)
            {
                // CurveAt repeats the same float arithmetic that produced a slider curve, so exact
                // == finds it. The first stop that matches wins.
                weight = i / Steps;
                return true;
            }

        weight = 0f;
        return false;
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
