using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Geometry helpers for morphing one stroke's points into another's:
/// explicit handles, point growth, centring, alignment and rotation.
/// </summary>
internal static class MorphGeometry
{
    /// <summary>
    /// Promote a point curve to explicit-handle anchors, so every point
    /// carries the concrete handles of the curve that is on screen.
    /// </summary>
    public static StrokePoint[] Explicit(ReadOnlySpan<StrokePoint> pts, bool closed)
    {
        // Each handle is read from the curve as it is drawn now, before Smooth is cleared, so the
        // explicit anchors reproduce the same shape.
        var result = new StrokePoint[pts.Length];
        for (int i = 0; i < pts.Length; i++)
        {
            var h = StrokeCurve.InHandle(pts, closed, i);
            var o = StrokeCurve.OutHandle(pts, closed, i);
            result[i] = pts[i] with
            {
                Smooth = false,
                Handles = new AnchorHandles(h.X, h.Y, o.X, o.Y, HandleMode.Free),
            };
        }
        return result;
    }

    /// <summary>
    /// Split the stroke's longest segment until it has <paramref name="count"/>
    /// points, so a stroke with few points can morph into one with many.
    /// </summary>
    public static StrokePoint[] GrowTo(StrokePoint[] pts, bool closed, int count)
    {
        var list = new List<StrokePoint>(pts);
        // A stroke that already has count points or more is returned as a copy, unchanged.
        while (list.Count < count)
        {
            // Each pass takes a fresh snapshot, because the list grows and shifts by one index per
            // split.
            var arr = list.ToArray();
            int edge = LongestSegment(arr, closed);
            // Fewer than two points leaves no segment to split, so the result can end up shorter
            // than count.
            if (edge < 0)
                break;
            var (mid, mih, mihNext, explicitMode) = AnchorTools.Split(arr, closed, edge, 0.5f);
            // On a closed stroke the last segment wraps round to point 0.
            int next = (edge + 1) % arr.Length;
            // The neighbours' facing handles are replaced only outside explicit mode.
            if (!explicitMode)
            {
                var o = arr[edge].Handles;
                var i = arr[next].Handles;
                list[edge] = arr[edge] with
                {
                    Handles = (o ?? default) with { OutX = mih.X, OutY = mih.Y },
                };
                list[next] = arr[next] with
                {
                    Handles = (i ?? default) with { InX = mihNext.X, InY = mihNext.Y },
                };
            }
            // The new point always ends in Free mode, with zero handles when Split gave it none.
            mid.Handles = (mid.Handles ?? new AnchorHandles(0f, 0f, 0f, 0f, HandleMode.Free)) with { Mode = HandleMode.Free };
            // Inserting at edge + 1 puts the new point between the two ends of the split segment,
            // even for the wrapping segment of a closed stroke.
            list.Insert(edge + 1, mid);
        }
        return list.ToArray();
    }

    private static int LongestSegment(StrokePoint[] pts, bool closed)
    {
        int edge = -1;
        float best = -1;
        // The closing segment counts only with three or more points; with two, it would be the
        // same pair of points as the only open segment.
        int n = closed && pts.Length > 2 ? pts.Length : pts.Length - 1;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % pts.Length;
            float d = Vector2.DistanceSquared(new(pts[i].X, pts[i].Y), new(pts[j].X, pts[j].Y));
            // Strict comparison keeps the first of equal segments, and best starts at -1 so an
            // all-zero-length stroke still yields segment 0.
            if (d > best)
            {
                best = d;
                edge = i;
            }
        }
        return edge;
    }

    /// <summary>
    /// Normalise a matched pair before interpolation: both strokes are
    /// centred on their own centroid, <c>B</c> is aligned to <c>A</c>, and —
    /// when <see cref="MorphOptions.Rotate"/> is on — <c>B</c> is turned so
    /// the twist between them (<see cref="BestAngle"/>) is folded out into
    /// <see cref="Prepared.Angle"/>.
    /// </summary>
    public static Prepared Prepare(StrokePoint[] a, StrokePoint[] b, bool closed, MorphOptions options)
    {
        var ca = Center(a);
        var cb = Center(b);
        // Centring on the origin makes Turn rotate about each stroke's centroid and keeps
        // BestAngle free of translation.
        var ca0 = Shift(a, -ca);
        var cb0 = Shift(b, -cb);
        var aligned = Align(ca0, cb0, closed, options.AlignStart, options.AllowReverse);
        if (!options.Rotate)
            return new Prepared(ca0, aligned, ca, cb, 0f);
        // Turn out the measured twist and realign, then fold out what remains.
        float first = BestAngle(ca0, aligned);
        // Turning B changes which start point and direction fit best, so alignment is searched
        // again before the remaining twist is measured.
        aligned = Align(ca0, Turn(aligned, -first), closed, options.AlignStart, options.AllowReverse);
        float second = BestAngle(ca0, aligned);
        return new Prepared(ca0, Turn(aligned, -second), ca, cb, first + second);
    }

    /// <summary>
    /// A centred, aligned pair of strokes, their original centres, and the
    /// turn removed from <c>B</c> in <see cref="Angle"/>.
    /// </summary>
    public readonly record struct Prepared(
        StrokePoint[] A,
        StrokePoint[] B,
        Vector2 CenterA,
        Vector2 CenterB,
        float Angle);

    private static Vector2 Center(StrokePoint[] pts)
    {
        var sum = Vector2.Zero;
        foreach (var p in pts)
            sum += new Vector2(p.X, p.Y);
        // An empty stroke divides 0 by 0, so its centre is NaN.
        return sum / pts.Length;
    }

    private static StrokePoint[] Shift(StrokePoint[] pts, Vector2 offset)
    {
        var result = new StrokePoint[pts.Length];
        for (int i = 0; i < pts.Length; i++)
            result[i] = pts[i] with { X = pts[i].X + offset.X, Y = pts[i].Y + offset.Y };
        return result;
    }

    private static StrokePoint[] Turn(StrokePoint[] pts, float angle)
    {
        var rotation = Matrix3x2.CreateRotation(angle);
        var result = new StrokePoint[pts.Length];
        for (int i = 0; i < pts.Length; i++)
            result[i] = pts[i].Transformed(rotation);
        return result;
    }

    /// <summary>The angle that best turns <paramref name="a"/> onto
    /// <paramref name="b"/>, point by point.</summary>
    private static float BestAngle(StrokePoint[] a, StrokePoint[] b)
    {
        float cross = 0f;
        float dot = 0f;
        // b must have at least as many points as a.
        for (int i = 0; i < a.Length; i++)
        {
            cross += a[i].X * b[i].Y - a[i].Y * b[i].X;
            dot += a[i].X * b[i].X + a[i].Y * b[i].Y;
        }
        // For centred points this is the least-squares turn. Example: a = (1,0) and b = (0,1) give
        // cross 1 and dot 0, so π/2.
        return MathF.Atan2(cross, dot);
    }

    public static StrokePoint[] Align(
        StrokePoint[] from,
        StrokePoint[] to,
        bool closed,
        bool alignStart = true,
        bool allowReverse = true)
    {
        // An open stroke, or AlignStart off, tries only shift 0, so point 0 stays with point 0.
        int span = closed && alignStart ? to.Length : 1;
        var variants = allowReverse ? new[] { to, to.ReversedPath() } : [to];
        float best = float.MaxValue;
        var winner = to;
        foreach (var variant in variants)
        {
            for (int shift = 0; shift < span; shift++)
            {
                float cost = Cost(from, variant, shift);
                // Ties keep the earlier candidate, so the forward direction and smaller shifts
                // win.
                if (cost >= best)
                    continue;
                best = cost;
                winner = Rotate(variant, shift);
            }
        }
        return winner;
    }

    private static float Cost(StrokePoint[] from, StrokePoint[] to, int shift)
    {
        float sum = 0f;
        for (int i = 0; i < from.Length; i++)
        {
            // The double modulo keeps the index in range even for a negative shift.
            var u = to[((i + shift) % to.Length + to.Length) % to.Length];
            float dx = from[i].X - u.X;
            float dy = from[i].Y - u.Y;
            sum += dx * dx + dy * dy;
        }
        return sum;
    }

    private static StrokePoint[] Rotate(StrokePoint[] pts, int shift)
    {
        // Shift 0 returns the same array, not a copy.
        if (shift == 0)
            return pts;
        var result = new StrokePoint[pts.Length];
        for (int i = 0; i < pts.Length; i++)
            result[i] = pts[((i + shift) % pts.Length + pts.Length) % pts.Length];
        return result;
    }
}
