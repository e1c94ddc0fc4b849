/*
 * Strokes with fewer than three points, and paths, are copied unchanged. Otherwise Mark keeps both
 * ends and pops index ranges from a pooled stack; in each range it marks the point that strays
 * furthest past the tolerance and pushes the two halves on either side of it. Error scores a point
 * by its distance from the chord or by half its width mismatch. Kept then copies the marked points
 * in their original order.
 */
namespace AppAnimation2d.Core;

using System.Buffers;
using System.Numerics;

/// <summary>
/// Thins out a stroke's redundant points.
/// <para>
/// Ramer–Douglas–Peucker decimation, measured against both position and outline width. Curve
/// fitting is done in CurveFit.
/// </para>
/// </summary>
public static class StrokeSimplifier
{
    public const float DefaultTolerance = 0.25f;

    public static StrokePoint[] Simplify(StrokeSnapshot stroke, float tolerance = DefaultTolerance)
    {
        ReadOnlySpan<StrokePoint> points = stroke.Points.AsSpan();
        if (points.Length < 3 || StrokeCurve.IsPath(stroke))
            return points.ToArray();
        // The ranges on the stack never overlap, so at most n-1 are held at once, which fits the
        // rented length.
        bool[] keep = ArrayPool<bool>.Shared.Rent(points.Length);
        (int, int)[] stack = ArrayPool<(int, int)>.Shared.Rent(points.Length);
        try
        {
            // Rented arrays can be longer than asked for and still hold old values, so only the
            // part in use is cleared.
            Array.Clear(keep, 0, points.Length);
            // A zero or negative tolerance is raised to 0.01, so points almost on the chord are
            // still dropped.
            Mark(stroke, points, keep, stack, MathF.Max(0.01f, tolerance));
            return Kept(points, keep);
        }
        finally
        {
            ArrayPool<bool>.Shared.Return(keep);
            ArrayPool<(int, int)>.Shared.Return(stack);
        }
    }

    /// <summary>
    /// RDP with an explicit stack rather than recursion.
    /// </summary>
    private static void Mark(StrokeSnapshot stroke, ReadOnlySpan<StrokePoint> pts, bool[] keep, (int, int)[] stack,
        float tolerance)
    {
        keep[0] = keep[pts.Length - 1] = true;
        int top = 0;
        stack[top++] = (0, pts.Length - 1);
        while (top > 0)
        {
            (int lo, int hi) = stack[--top];
            int far = -1;
            // Starting at the tolerance means only a point strictly beyond it can be picked, and
            // on a tie the earlier index wins.
            float most = tolerance;
            for (int i = lo + 1; i < hi; i++)
            {
                float error = Error(stroke, pts[i], pts[lo], pts[hi]);
                if (error <= most)
                    continue;
                far = i;
                most = error;
            }

            if (far < 0)
                continue;
            keep[far] = true;
            stack[top++] = (lo, far);
            stack[top++] = (far, hi);
        }
    }

    /// <summary>
    /// Deviation from the chord: the point's distance, or how far the outline diverges.
    /// </summary>
    private static float Error(StrokeSnapshot stroke, StrokePoint p, StrokePoint a, StrokePoint b)
    {
        Vector2 origin = new(a.X, a.Y), chord = new Vector2(b.X, b.Y) - origin;
        float length2 = chord.LengthSquared();
        // The projection is clamped to the segment. When lo and hi coincide, as on a closed loop,
        // t is 0 and the distance is measured from a.
        float t = length2 < 1e-8f ? 0 : Math.Clamp(Vector2.Dot(new Vector2(p.X, p.Y) - origin, chord) / length2, 0, 1);
        float off = Vector2.Distance(new Vector2(p.X, p.Y), origin + chord * t);
        float width = StrokeOutline.WidthAt(stroke, p);
        float onChord = StrokeOutline.WidthAt(stroke, a) + (StrokeOutline.WidthAt(stroke, b) - StrokeOutline.WidthAt(stroke, a)) * t;
        // Halved because each side of the outline moves by half the width change: width 4 against
        // 3 interpolated on the chord scores 0.5.
        return MathF.Max(off, MathF.Abs(width - onChord) / 2);
    }

    private static StrokePoint[] Kept(ReadOnlySpan<StrokePoint> pts, bool[] keep)
    {
        int count = 0;
        for (int i = 0; i < pts.Length; i++) count += keep[i] ? 1 : 0;
        StrokePoint[] result = new StrokePoint[count];
        int written = 0;
        for (int i = 0; i < pts.Length; i++)
            if (keep[i])
                result[written++] = pts[i];
        return result;
    }
}
