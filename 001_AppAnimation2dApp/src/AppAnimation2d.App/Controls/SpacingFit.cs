using System;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// Refits a key's ease when one of its spacing dots is dragged along the path: the curve is bent
/// so the frame that sat at <c>original</c> of the way through the segment lands at
/// <c>progress</c> of the way along it, and keeps its character elsewhere.
/// </summary>
public static class SpacingFit
{
    private const int Samples = 65;

    /// <summary>
    /// A curve that passes through (<paramref name="original"/>, <paramref name="progress"/>): the
    /// old curve read through a time warp that takes <paramref name="original"/> to the time where
    /// the old curve reaches <paramref name="progress"/>. Its ends stay at 0 and 1. A dot at
    /// either end of the segment can't move the curve, which is returned as it was.
    /// </summary>
    public static EaseCurve Fit(EaseCurve curve, float original, float progress)
    {
        if (!(original > 0f && original < 1f)) return curve;
        progress = Math.Clamp(progress, 0f, 1f);
        var at = TimeOf(curve, progress);
        var samples = new float[Samples];
        for (var i = 0; i < Samples; i++)
        {
            var t = i / (float)(Samples - 1);
            var warped = t <= original
                ? t / original * at
                : at + (t - original) / (1f - original) * (1f - at);
            samples[i] = curve.Evaluate(warped);
        }
        samples[0] = 0f;
        samples[^1] = 1f;
        return EaseCurve.FromTable(samples);
    }

    /// <summary>The time at which the curve first reaches <paramref name="value"/>: a bisection
    /// where the curve rises through it, else the sampled time that comes nearest.</summary>
    private static float TimeOf(EaseCurve curve, float value)
    {
        const int steps = 256;
        var best = 0f;
        var bestMiss = float.MaxValue;
        var previous = curve.Evaluate(0f);
        for (var i = 1; i <= steps; i++)
        {
            var t = i / (float)steps;
            var current = curve.Evaluate(t);
            if ((previous - value) * (current - value) <= 0f && previous != current)
            {
                float lo = (i - 1) / (float)steps, hi = t;
                var rising = current > previous;
                for (var k = 0; k < 20; k++)
                {
                    var mid = (lo + hi) / 2f;
                    if (curve.Evaluate(mid) < value == rising) lo = mid; else hi = mid;
                }
                return (lo + hi) / 2f;
            }
            var miss = Math.Abs(current - value);
            if (miss < bestMiss) { bestMiss = miss; best = t; }
            previous = current;
        }
        return best;
    }
}
