/*
 * Maps raw pen pressure through a selectable ease curve, offering three presets and code parsing
 * that falls back to linear.
 */
using System;

namespace AppAnimation2d.Core;

public static class PressureCurves
{
    public static EaseCurve Normal => EaseCurve.Linear;
    public static EaseCurve Soft { get; } = EaseCurve.CubicBezier(0.10f, 0.55f, 0.45f, 1.00f);
    public static EaseCurve Firm { get; } = EaseCurve.CubicBezier(0.55f, 0.00f, 0.90f, 0.45f);

    public static float Apply(EaseCurve curve, float raw)
    {
        var clamped = Math.Clamp(raw, 0f, 1f);
        var v = curve is null ? clamped : curve.Evaluate(clamped);
        // The floor gives at least 0.05 even when raw pressure is zero.
        return Math.Clamp(v, 0.05f, 1f);
    }

    public static EaseCurve Parse(string? code)
    {
        return EaseCurve.TryParse(code, out var curve) ? curve! : Normal;
    }
}
