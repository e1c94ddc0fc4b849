namespace AppAnimation2d.Core;

using System;
using System.Numerics;

/// <summary>
/// Decides whether a stroke just released looks better tapered than cut off, and hands it the
/// caps to say so.
/// </summary>
public static class AutoTaper
{
    // A stroke this many widths long or less is a dot or a jab: there is no end to round, and
    // a taper would only narrow the two short ends already meeting in the middle.
    private const float MinLengthInWidths = 3;

    // A stroke that turns more than this folds back on itself: a taper at a hairpin pinches
    // the curve shut instead of rounding it off.
    private const float MaxTurnDegrees = 270;

    // Below this the curve is one gentle arc, and a long flat stroke along it may be tapered.
    private const float GentleTurnDegrees = 120;

    // Each end is judged from this share of the points near it, not the endpoint alone.
    private const float EndShare = 0.15f;

    // An end only counts as lighter when it is this much lighter than the body, not by a
    // whisker: a hand that holds the same pressure anyway has its stroke left blunt.
    private const float LighterEnd = 0.9f;

    /// <summary>
    /// The stroke's style unchanged if its ends already read as endings, otherwise the same
    /// style with a taper at every end that should have one and has no cap yet.
    /// </summary>
    public static StrokeStyle Suggest(StrokeSnapshot stroke)
    {
        var style = stroke.Style;
        var pts = StrokeCurve.IsCurved(stroke)
            ? (ReadOnlySpan<StrokePoint>)StrokeCurve.Flatten(stroke)
            : stroke.Points.AsSpan();
        // First, middle and last pressure need at least three points, and a closed stroke has no
        // ends to taper.
        if (pts.Length < 3 || stroke.Closed || stroke.Fill || stroke.IsEraser)
            return style;
        var length = Length(pts);
        // For a size of 4, anything under 12 long is left blunt.
        if (length < stroke.Size * MinLengthInWidths)
            return style;
        var turn = TurnDegrees(pts);
        if (turn > MaxTurnDegrees)
            return style;
        var (first, middle, last) = Pressures(pts);
        var flat = MathF.Abs(first - middle) < 0.02f && MathF.Abs(last - middle) < 0.02f;
        // A flat stroke has no lighter end to read: its start is tapered only along a long,
        // gentle sweep.
        var tapered = flat
            ? turn <= GentleTurnDegrees && length >= stroke.Size * 10
            : first < middle * LighterEnd;
        // A flat stroke always has its end tapered; only its start waits for the long, gentle
        // sweep.
        var taperedEnd = flat || last < middle * LighterEnd;
        // Only an end whose cap byte is still 0 takes the taper; any other cap is kept.
        return style with
        {
            Start = tapered && (byte)style.Start == 0 ? StrokeCap.Taper : style.Start,
            End = taperedEnd && (byte)style.End == 0 ? StrokeCap.Taper : style.End,
        };
    }

    /// <summary>The length of the polyline through the points.</summary>
    private static float Length(ReadOnlySpan<StrokePoint> pts)
    {
        var sum = 0f;
        for (var i = 1; i < pts.Length; i++)
            sum += Vector2.Distance(new Vector2(pts[i - 1].X, pts[i - 1].Y), new Vector2(pts[i].X, pts[i].Y));
        return sum;
    }

    /// <summary>
    /// How far the line turns along its length, in degrees: the unsigned angle between each run
    /// and the next, summed. Repeated points are stepped over.
    /// </summary>
    private static float TurnDegrees(ReadOnlySpan<StrokePoint> pts)
    {
        var total = 0f;
        Vector2? before = null;
        for (var i = 1; i < pts.Length; i++)
        {
            var run = new Vector2(pts[i].X - pts[i - 1].X, pts[i].Y - pts[i - 1].Y);
            // A zero run would become the previous run and make the next turn read as 0, so it is
            // skipped.
            if (run.LengthSquared() < 1e-12f)
                continue;
            if (before is { } b)
                total += MathF.Abs(MathF.Atan2(b.X * run.Y - b.Y * run.X, Vector2.Dot(b, run)));
            before = run;
        }
        return total * 180f / MathF.PI;
    }

    /// <summary>The average pressure at each end of the points, and in the middle between them.</summary>
    private static (float First, float Middle, float Last) Pressures(ReadOnlySpan<StrokePoint> pts)
    {
        // At least one point per end: 10 points give 1 (1.5 cut down), 20 give 3. With the
        // three-point minimum the middle is never empty.
        var share = System.Math.Max(1, (int)(pts.Length * EndShare));
        var first = Average(pts[..share]);
        var last = Average(pts[^share..]);
        return (first, Average(pts[share..^share]), last);
    }

    private static float Average(ReadOnlySpan<StrokePoint> pts)
    {
        if (pts.Length == 0)
            return 1;
        var sum = 0f;
        foreach (var p in pts)
            sum += p.Pressure;
        return sum / pts.Length;
    }
}
