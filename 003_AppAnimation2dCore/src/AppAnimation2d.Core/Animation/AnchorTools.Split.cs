using System.Numerics;

namespace AppAnimation2d.Core;

public static partial class AnchorTools
{
    /// <summary>
    /// Split segment <paramref name="segment"/> at <paramref name="t"/> (de Casteljau).
    /// Returns the new point, the out handle its start point takes, the in handle
    /// its end point takes, and whether the segment was a straight line (then the
    /// new point has no handles and both returned handles are zero).
    /// </summary>
    internal static (StrokePoint Mid, Vector2 OutPrev, Vector2 InNext, bool Linear) Split(
        ReadOnlySpan<StrokePoint> pts, bool closed, int segment, float t)
    {
        var a = pts[segment];
        var b = pts[(segment + 1) % pts.Length];
        var pressure = a.Pressure + (b.Pressure - a.Pressure) * t;
        var (c1, c2, straight) = StrokeCurve.Controls(pts, closed, segment);
        var p0 = new Vector2(a.X, a.Y);
        var p3 = new Vector2(b.X, b.Y);
        if (straight)
        {
            var at = Vector2.Lerp(p0, p3, t);
            return (new StrokePoint(at.X, at.Y, pressure), Vector2.Zero, Vector2.Zero, true);
        }
        var q0 = Vector2.Lerp(p0, c1, t);
        var q1 = Vector2.Lerp(c1, c2, t);
        var q2 = Vector2.Lerp(c2, p3, t);
        var r0 = Vector2.Lerp(q0, q1, t);
        var r1 = Vector2.Lerp(q1, q2, t);
        var m = Vector2.Lerp(r0, r1, t);
        var mid = new StrokePoint(m.X, m.Y, pressure, false,
            new AnchorHandles(r0.X - m.X, r0.Y - m.Y, r1.X - m.X, r1.Y - m.Y, HandleMode.Smooth));
        return (mid, q0 - p0, q2 - p3, false);
    }

    /// <summary>A handle for a point the curve gives none: along the line from
    /// its previous neighbour to its next, a third of the way to the next.</summary>
    private static Vector2 DefaultHandle(ReadOnlySpan<StrokePoint> pts, bool closed, int i)
    {
        var n = pts.Length;
        var loops = closed && n > 2;
        var prev = i > 0 ? pts[i - 1] : loops ? pts[n - 1] : pts[i];
        var next = i < n - 1 ? pts[i + 1] : loops ? pts[0] : pts[i];
        var along = new Vector2(next.X - prev.X, next.Y - prev.Y);
        if (along.LengthSquared() < 1e-12f) return Vector2.Zero;
        var reach = Vector2.Distance(new Vector2(pts[i].X, pts[i].Y), new Vector2(next.X, next.Y));
        if (reach < 1e-6f) // the tail of an open path: reach back toward the previous point
            reach = Vector2.Distance(new Vector2(pts[i].X, pts[i].Y), new Vector2(prev.X, prev.Y));
        return Vector2.Normalize(along) * (reach / 3f);
    }

    /// <summary>The handles the curve currently derives at point i, made explicit.
    /// A smooth point keeps its handles in line; a corner's move alone.</summary>
    private static AnchorHandles ExplicitOf(ReadOnlySpan<StrokePoint> pts, bool closed, int i)
    {
        var inv = StrokeCurve.InHandle(pts, closed, i);
        var outv = StrokeCurve.OutHandle(pts, closed, i);
        return new AnchorHandles(inv.X, inv.Y, outv.X, outv.Y,
            pts[i].Smooth ? HandleMode.Smooth : HandleMode.Explicit);
    }
}
