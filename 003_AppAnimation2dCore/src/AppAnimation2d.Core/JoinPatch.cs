/*
 * Supports joining strokes: JoinPatch checks whether a set of strokes can be joined and copies
 * points through a matrix, and JointBuilder works with a circular joint given by a centre and
 * radius. BuildRing draws the joint's outline as a closed stroke, while TrimInside slashes the
 * given strokes along the same circle and reports, as StrokeCut entries, the remaining outside
 * pieces plus strokes lying wholly inside, which get no pieces. Both derive the point count from
 * the radius the same way, so outline and cut line match.
 */
using System.Buffers;
using System.Numerics;

namespace AppAnimation2d.Core;

public static class JoinPatch
{
    /// <summary>
    /// Requires at least one stroke, full opacity and an invertible transform.
    /// </summary>
    public static bool CanJoin(StrokeSnapshot[] strokes, float opacity, Matrix3x2 transform) =>
        strokes.Length != 0 && opacity >= 1f && Matrix3x2.Invert(transform, out _);

    /// <summary>The points moved by the matrix into a new array, their handles turned and scaled with them.</summary>
    public static StrokePoint[] MovePoints(PointSlice points, Matrix3x2 matrix)
    {
        ReadOnlySpan<StrokePoint> source = points;
        var moved = new StrokePoint[source.Length];
        for (int i = 0; i < moved.Length; i++) moved[i] = source[i].Transformed(matrix);
        return moved;
    }
}

public readonly record struct JointSpec(float X, float Y, float Radius);

public static partial class JointBuilder
{
    /// <summary>
    /// Ring resolution grows by one point per two pixels of radius and stays between these limits.
    /// </summary>
    const int MinRingPoints = 32;
    const int MaxRingPoints = 64;
    const float PointsPerPixel = 0.5f;
    const float MinSegment = 1e-6f;

    public static Stroke BuildRing(JointSpec spec, StrokeStyle style, uint color, float size)
    {
        // A NaN, infinite, zero or negative radius, or a non-finite centre, is rejected.
        if (!IsValid(spec))
            throw new ArgumentOutOfRangeException(nameof(spec), "El radio debe ser finito y mayor que cero.");

        var count = RingPointCount(spec.Radius);
        var ring = new Stroke(color, size, false, false, 0, true, 0, 0, true, style, ArtLayer.Outline);
        for (var i = 0; i < count; i++)
        {
            // Points are evenly spaced from angle 0; for radius 20 the count is 32 + 10 = 42, one
            // every 360/42 degrees.
            var angle = MathF.PI * 2 * i / count;
            ring.Add(new StrokePoint(
                spec.X + spec.Radius * MathF.Cos(angle),
                spec.Y + spec.Radius * MathF.Sin(angle)));
        }
        ring.Seal();
        return ring;
    }

    public static List<StrokeCut> TrimInside(IReadOnlyList<Stroke> strokes, JointSpec spec)
    {
        var result = new List<StrokeCut>();
        if (!IsValid(spec) || strokes.Count == 0) return result;

        var count = RingPointCount(spec.Radius);
        // The ring is closed by repeating its first point at the end.
        Span<Vector2> ring = stackalloc Vector2[65];
        for (var i = 0; i <= count; i++)
        {
            var angle = MathF.PI * 2 * (i % count) / count;
            ring[i] = new Vector2(
                spec.X + spec.Radius * MathF.Cos(angle),
                spec.Y + spec.Radius * MathF.Sin(angle));
        }

        // Only the first count + 1 slots form the closed cut line.
        var cuts = StrokeCutter.Slash(strokes, ring[..(count + 1)], sharpen: false);
        // Remember every cut original so the fully-inside pass skips it.
        var handled = new HashSet<Stroke>(ReferenceEqualityComparer.Instance);
        foreach (var cut in cuts)
        {
            handled.Add(cut.Original);
            // A cut whose pieces all lie outside yields null and is left out, so that stroke stays
            // unchanged.
            var kept = KeepOutside(cut, spec);
            if (kept is not null) result.Add(kept);
        }

        // Strokes the ring never crosses but that lie wholly inside it are removed entirely.
        AddFullyInside(strokes, spec, handled, result);
        return result;
    }

    public static bool Contains(JointSpec spec, float x, float y)
    {
        if (!IsValid(spec)) return false;
        var dx = x - spec.X;
        var dy = y - spec.Y;
        // Squared distances avoid a square root; points on the circle count as inside.
        return dx * dx + dy * dy <= spec.Radius * spec.Radius;
    }

    static bool IsValid(JointSpec spec) =>
        float.IsFinite(spec.X) && float.IsFinite(spec.Y) &&
        float.IsFinite(spec.Radius) && spec.Radius > 0;

    static int RingPointCount(float radius) =>
        Math.Clamp(MinRingPoints + (int)(radius * PointsPerPixel), MinRingPoints, MaxRingPoints);

    static StrokeCut? KeepOutside(StrokeCut cut, JointSpec spec)
    {
        var pieces = new List<Stroke>(cut.Pieces.Length);
        var removed = false;
        foreach (var piece in cut.Pieces)
        {
            if (IsPieceInside(piece, spec)) { removed = true; continue; }
            pieces.Add(piece);
        }
        // Keeps the original with only its outside pieces; an empty array means every piece was
        // inside.
        return removed ? new StrokeCut(cut.Original, [.. pieces]) : null;
    }

    // A piece the ring cut off lies wholly on one side of it; its middle, halfway along its
    // length, tells which, while its ends sit on the ring itself.
    static bool IsPieceInside(Stroke piece, JointSpec spec)
    {
        var points = StrokeCurve.Flatten(piece.Snapshot());
        if (points.Length == 0) return false;
        if (points.Length == 1) return Contains(spec, points[0].X, points[0].Y);
        // Walks segments, subtracting each length from half the path length until the midpoint
        // falls within one. Example: points (0,0), (10,0), (10,10) have length 20 and half 10; the
        // first segment of length 10 is not shorter than 10, so t is 1 and the test point is
        // (10,0).
        var half = FillGeometry.PathLength(points) / 2;
        for (var i = 1; i < points.Length; i++)
        {
            var step = FillGeometry.Dist(points[i - 1], points[i]);
            if (step < half) { half -= step; continue; }
            // A near-zero segment uses its start point instead of dividing by its length.
            var t = step > MinSegment ? half / step : 0;
            return Contains(spec,
                points[i - 1].X + (points[i].X - points[i - 1].X) * t,
                points[i - 1].Y + (points[i].Y - points[i - 1].Y) * t);
        }
        // Reached only if rounding leaves half slightly above the remaining length.
        return Contains(spec, points[^1].X, points[^1].Y);
    }

    static void AddFullyInside(
        IReadOnlyList<Stroke> strokes,
        JointSpec spec,
        HashSet<Stroke> handled,
        List<StrokeCut> result)
    {
        foreach (var stroke in strokes)
        {
            // Erasers, strokes with fewer than two points and strokes already cut are skipped.
            if (stroke.IsEraser || stroke.Count < 2 || handled.Contains(stroke)) continue;
            if (!AllInside(StrokeCurve.Flatten(stroke.Snapshot()), spec)) continue;
            // An empty pieces array marks the whole stroke for removal.
            result.Add(new StrokeCut(stroke, []));
        }
    }

    static bool AllInside(StrokePoint[] points, JointSpec spec)
    {
        foreach (var point in points)
        {
            if (!Contains(spec, point.X, point.Y)) return false;
        }
        // An empty flattened curve counts as not inside.
        return points.Length > 0;
    }
}
