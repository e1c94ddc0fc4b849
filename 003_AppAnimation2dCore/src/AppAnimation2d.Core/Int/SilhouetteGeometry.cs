using System.Numerics;
using AppAnimation2d.Core.Deform;

namespace AppAnimation2d.Core;

/// <summary>
/// Measures on outlines (<see cref="SilhouetteShape"/>): gap between two pieces, gap from a point,
/// area of a piece. Rings are closed polygons, inside by the even-odd rule.
/// </summary>
public static class SilhouetteGeometry
{
    /// <summary>
    /// The gap between two outlines: zero when they touch or overlap (one inside the other too),
    /// else the shortest distance between their edges. Stops as soon as a gap within
    /// <paramref name="tolerance"/> is found, that is enough to know the pieces meet.
    /// Infinity when one of them is empty.
    /// </summary>
    public static float Distance(in SilhouetteShape a, in SilhouetteShape b, float tolerance)
    {
        float best = float.PositiveInfinity;
        for (int i = 0; i < a.RingCount; i++)
        {
            ReadOnlySpan<Vector2> ringA = a.Ring(i);
            (Vector2 minA, Vector2 maxA) = Simd2D.Bounds(ringA);
            for (int j = 0; j < b.RingCount; j++)
            {
                ReadOnlySpan<Vector2> ringB = b.Ring(j);
                (Vector2 minB, Vector2 maxB) = Simd2D.Bounds(ringB);
                // the boxes are already farther than the best gap
                if (BoxGap(minA, maxA, minB, maxB) >= best) continue;

                best = MathF.Min(best, RingGap(ringA, ringB, minB, maxB, best));
                if (best <= tolerance) return best;
            }
        }
        return best;
    }

    /// <summary>
    /// The area of the shape's largest polygon (the one <see cref="SilhouetteShape.Polygon"/> gives),
    /// shoelace over its ring: a ring drawn round more than once counts each turn, so it can
    /// cover more than its own box. Zero for an empty shape.
    /// </summary>
    public static float LargestArea(in SilhouetteShape shape)
    {
        float largest = 0f;
        for (int ring = 0; ring < shape.RingCount; ring++)
            largest = MathF.Max(largest, Area(shape.Ring(ring)));
        return largest;
    }

    /// <summary>
    /// How far a point is from the outline: zero inside a ring, else the distance to the
    /// nearest edge. Infinity for an empty shape.
    /// </summary>
    public static float DistanceToPoint(in SilhouetteShape shape, Vector2 point)
    {
        float best = float.PositiveInfinity;
        for (int ring = 0; ring < shape.RingCount; ring++)
        {
            ReadOnlySpan<Vector2> points = shape.Ring(ring);
            if (Inside(points, point)) return 0f;
            for (int k = 0; k < points.Length; k++)
                best = MathF.Min(best, PointToSegment(point, points[k], points[(k + 1) % points.Length]));
        }
        return best;
    }

    /// <summary>
    /// Area enclosed by one ring (shoelace), whatever its winding.
    /// </summary>
    internal static float Area(ReadOnlySpan<Vector2> ring)
    {
        float twice = 0f;
        for (int k = 0, prev = ring.Length - 1; k < ring.Length; prev = k++)
            twice += ring[prev].X * ring[k].Y - ring[k].X * ring[prev].Y;
        return MathF.Abs(twice) / 2f;
    }

    /// <summary>
    /// Gap between two rings, zero when one holds the other or their edges cross.
    /// Edges of <paramref name="a"/> whose box is already farther than <paramref name="best"/> are skipped.
    /// </summary>
    private static float RingGap(ReadOnlySpan<Vector2> a, ReadOnlySpan<Vector2> b,
        Vector2 minB, Vector2 maxB, float best)
    {
        if (a.IsEmpty || b.IsEmpty) return float.PositiveInfinity;
        // a ring wholly inside the other has no edge crossing: test one point of each
        if (Inside(b, a[0]) || Inside(a, b[0])) return 0f;

        for (int i = 0; i < a.Length; i++)
        {
            Vector2 a0 = a[i], a1 = a[(i + 1) % a.Length];
            if (BoxGap(Vector2.Min(a0, a1), Vector2.Max(a0, a1), minB, maxB) >= best) continue;
            for (int j = 0; j < b.Length; j++)
            {
                best = MathF.Min(best, SegmentToSegment(a0, a1, b[j], b[(j + 1) % b.Length]));
                if (best == 0f) return 0f;
            }
        }
        return best;
    }

    /// <summary>
    /// Even-odd test of a point against a closed ring; a ring under three points holds nothing.
    /// </summary>
    private static bool Inside(ReadOnlySpan<Vector2> ring, Vector2 p)
    {
        if (ring.Length < 3) return false;
        bool inside = false;
        for (int k = 0, prev = ring.Length - 1; k < ring.Length; prev = k++)
        {
            Vector2 a = ring[k], b = ring[prev];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Shortest distance between two segments, zero when they cross.
    /// </summary>
    private static float SegmentToSegment(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1)
    {
        float s0 = Cross(a1 - a0, b0 - a0), s1 = Cross(a1 - a0, b1 - a0);
        float t0 = Cross(b1 - b0, a0 - b0), t1 = Cross(b1 - b0, a1 - b0);
        if (s0 * s1 < 0f && t0 * t1 < 0f) return 0f;
        return MathF.Min(
            MathF.Min(PointToSegment(a0, b0, b1), PointToSegment(a1, b0, b1)),
            MathF.Min(PointToSegment(b0, a0, a1), PointToSegment(b1, a0, a1)));
    }

    private static float Cross(Vector2 u, Vector2 v) => u.X * v.Y - u.Y * v.X;

    private static float PointToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float lengthSquared = ab.LengthSquared();
        float t = lengthSquared < 1e-12f ? 0f : Math.Clamp(Vector2.Dot(p - a, ab) / lengthSquared, 0f, 1f);
        return Vector2.Distance(p, a + ab * t);
    }

    /// <summary>
    /// Distance between two axis-aligned boxes, zero when they overlap; never more than the
    /// distance between anything inside them.
    /// </summary>
    private static float BoxGap(Vector2 minA, Vector2 maxA, Vector2 minB, Vector2 maxB)
    {
        float dx = MathF.Max(0f, MathF.Max(minA.X - maxB.X, minB.X - maxA.X));
        float dy = MathF.Max(0f, MathF.Max(minA.Y - maxB.Y, minB.Y - maxA.Y));
        return MathF.Sqrt(dx * dx + dy * dy);
    }
}
