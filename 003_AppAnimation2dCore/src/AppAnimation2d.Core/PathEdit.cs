using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Edits strokes as point paths: finds the point of a path nearest to a position, replaces
/// the span a freshly drawn segment covers so the rest keeps its vertices, extends a path at
/// either end, and smooths the points a brush passes over.
/// </summary>
public static class PathEdit
{
    /// <summary>The stroke's geometry, made freely editable: curved segments are expanded
    /// into their polyline and every handle binding is dropped, so nothing moves with the
    /// user's grab except what the user asked to move.</summary>
    public static StrokePoint[] Dense(StrokeSnapshot stroke)
    {
        var path = StrokeCurve.IsCurved(stroke)
            ? StrokeCurve.Flatten(stroke)
            : stroke.Points.ToArray();
        for (int i = 0; i < path.Length; i++)
            path[i] = path[i] with { Smooth = false, Handles = null };
        return path;
    }

    /// <summary>The closest point on a polyline, as a segment fraction plus an order along the path.</summary>
    public readonly record struct Hit(int Segment, float T, float Distance, Vector2 At)
    {
        /// <summary>Distance along the path to the hit, in segments — comparable across hits.</summary>
        public float Order => Segment + T;
    }

    public static Hit Nearest(ReadOnlySpan<StrokePoint> path, bool closed, Vector2 p)
    {
        var best = new Hit(0, 0, float.MaxValue, Vector2.Zero);
        // The closing edge only counts for closed paths of three or more points; a closed pair
        // would repeat its one segment.
        int segments = closed && path.Length > 2 ? path.Length : path.Length - 1;
        // With a single point there are no segments, so the loop would leave Distance at
        // float.MaxValue.
        if (path.Length == 1)
            return new Hit(0, 0, Vector2.Distance(At(path[0]), p), At(path[0]));
        for (int i = 0; i < segments; i++)
        {
            var a = At(path[i]);
            var ab = At(path[(i + 1) % path.Length]) - a;
            // A zero-length segment projects onto its start, avoiding a division by zero.
            float t = ab.LengthSquared() < 1e-12f ? 0 : Math.Clamp(Vector2.Dot(p - a, ab) / ab.LengthSquared(), 0, 1);
            var at = a + ab * t;
            float d = Vector2.Distance(at, p);
            if (d < best.Distance)
                best = new Hit(i, t, d, at);
        }
        return best;
    }

    /// <summary>How much of a fresh segment lies over an existing path: the share of its
    /// points within <paramref name="near"/> of the path.</summary>
    public static float Overlap(ReadOnlySpan<StrokePoint> fresh, ReadOnlySpan<StrokePoint> path, bool closed, float near)
    {
        if (fresh.Length == 0)
            return 0;
        int close = 0;
        foreach (var p in fresh)
            if (Nearest(path, closed, At(p)).Distance <= near)
                close++;
        // Example: 8 of 10 fresh points within `near` give 0.8.
        return (float)close / fresh.Length;
    }

    /// <summary>The path with the span its fresh segment covered replaced by it; the rest of
    /// the path keeps its vertices.</summary>
    public static StrokePoint[] Redraw(ReadOnlySpan<StrokePoint> path, bool closed, ReadOnlySpan<StrokePoint> fresh)
    {
        // `fresh` must hold at least one point.
        var hit0 = Nearest(path, closed, At(fresh[0]));
        var hit1 = Nearest(path, closed, At(fresh[^1]));
        if (closed)
            return RedrawClosed(path, fresh, hit0, hit1);

        var result = new List<StrokePoint>(path.Length + fresh.Length);
        // A fresh segment drawn against the path direction is reversed, so the result still runs
        // the path's way.
        bool forward = hit0.Order <= hit1.Order;
        var from = forward ? hit0 : hit1;
        var to = forward ? hit1 : hit0;
        // Example: hits on segments 2 and 6 of a 10-point path keep points 0–2, then fresh, then
        // 7–9.
        for (int i = 0; i <= from.Segment; i++)
            result.Add(path[i]);
        AddFresh(result, fresh, reversed: !forward);
        for (int i = to.Segment + 1; i < path.Length; i++)
            result.Add(path[i]);
        return result.ToArray();
    }

    public static StrokePoint[] Continue(ReadOnlySpan<StrokePoint> path, bool atEnd, ReadOnlySpan<StrokePoint> fresh)
    {
        var result = new List<StrokePoint>(path.Length + fresh.Length);
        if (atEnd)
            foreach (var p in path) result.Add(p);
        else
            for (int i = path.Length - 1; i >= 0; i--)
                result.Add(path[i]);
        // fresh[0] is skipped because it sits on the path end being continued.
        for (int i = 1; i < fresh.Length; i++)
            result.Add(fresh[i]);
        return result.ToArray();
    }

    private static StrokePoint[] RedrawClosed(ReadOnlySpan<StrokePoint> path, ReadOnlySpan<StrokePoint> fresh, Hit h0, Hit h1)
    {
        int count = path.Length;
        // The fresh segment is taken as running backward when going forward would cover more than
        // half the loop. Example: 10 points, orders 8 then 2: (2 − 8 + 10) % 10 = 4 ≤ 5, so
        // forward.
        bool reversed = ((h1.Order - h0.Order + count) % count) > count / 2f;
        var from = reversed ? h1 : h0;
        var to = reversed ? h0 : h1;
        var result = new List<StrokePoint>(count + fresh.Length);
        // The kept arc runs from just past the end hit, around to the start hit's segment; fresh
        // then closes the gap.
        for (int i = (to.Segment + 1) % count; ; i = (i + 1) % count)
        {
            result.Add(path[i]);
            if (i == from.Segment)
                break;
        }
        AddFresh(result, fresh, reversed);
        return result.ToArray();
    }

    private static void AddFresh(List<StrokePoint> points, ReadOnlySpan<StrokePoint> fresh, bool reversed)
    {
        for (int i = 0; i < fresh.Length; i++)
            points.Add(fresh[reversed ? fresh.Length - 1 - i : i]);
    }

    private static Vector2 At(StrokePoint p) => new(p.X, p.Y);

    /// <summary>
    /// The path after a brush pass over it: every point the brush reaches eases toward the
    /// midpoint of its neighbours, by how close it lies to the brush, repeated for several
    /// rounds. The ends of an open path stay where they are.
    /// </summary>
    public static StrokePoint[] Smooth(ReadOnlySpan<StrokePoint> path, bool closed, ReadOnlySpan<Vector2> brush, float radius, int rounds = 6)
    {
        var points = path.ToArray();
        var weight = new float[points.Length];
        bool any = false;
        for (int i = 0; i < points.Length; i++)
        {
            float d = DistanceTo(brush, At(points[i]));
            // Linear falloff: 1 at the brush, 0.5 at half the radius, 0 at the radius. Weights are
            // fixed from the original positions for all rounds.
            weight[i] = d >= radius ? 0 : 1 - d / radius;
            any |= weight[i] > 0;
        }
        // Paths with fewer than three points have no interior point to relax.
        if (!any || points.Length < 3)
            return points;
        var next = new StrokePoint[points.Length]; // ping-pong: rounds never read the writes
        for (int round = 0; round < rounds; round++)
        {
            for (int i = 0; i < points.Length; i++)
                next[i] = Relaxed(points, closed, weight, i);
            (points, next) = (next, points);
        }
        return points;
    }

    /// <summary>Whether the brush reaches any point of the path.</summary>
    public static bool Touches(ReadOnlySpan<StrokePoint> path, ReadOnlySpan<Vector2> brush, float radius)
    {
        foreach (var p in path)
            if (DistanceTo(brush, At(p)) < radius)
                return true;
        return false;
    }

    private static StrokePoint Relaxed(StrokePoint[] points, bool closed, float[] weight, int i)
    {
        int n = points.Length;
        // The ends of an open path and points outside the brush are returned unchanged.
        if (!closed && (i == 0 || i == n - 1) || weight[i] <= 0)
            return points[i];
        var a = At(points[(i - 1 + n) % n]);
        var b = At(points[(i + 1) % n]);
        var p = At(points[i]);
        // A weight of 1 moves the point halfway to its neighbours' midpoint each round.
        var eased = p + ((a + b) / 2 - p) * (0.5f * weight[i]);
        // Copying the point keeps every field except X and Y.
        var q = points[i];
        q.X = eased.X;
        q.Y = eased.Y;
        return q;
    }

    private static float DistanceTo(ReadOnlySpan<Vector2> line, Vector2 p)
    {
        if (line.Length == 1)
            return Vector2.Distance(line[0], p);
        // An empty brush leaves float.MaxValue, so no point is reached.
        float best = float.MaxValue;
        for (int i = 1; i < line.Length; i++)
        {
            var a = line[i - 1];
            var ab = line[i] - a;
            float t = ab.LengthSquared() < 1e-12f ? 0 : Math.Clamp(Vector2.Dot(p - a, ab) / ab.LengthSquared(), 0, 1);
            best = MathF.Min(best, Vector2.Distance(p, a + ab * t));
        }
        return best;
    }
}
