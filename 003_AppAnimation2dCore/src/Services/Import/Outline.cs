using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// An SVG subpath flattened into a 96-point outline at evenly spaced arc lengths
/// around the contour.
/// </summary>
public static class Outline
{
    public const int N = 96;

    private const int CurveSteps = 10;

    /// <summary>One flattened 96-point outline with positive signed area.</summary>
    public static Vector2[] Sample(VectorSubpath sub, Matrix3x2 transform)
    {
        var poly = Flatten(sub, transform);
        // Align compares outlines point by point, so every sampled outline needs the same winding;
        // a negative shoelace sum means clockwise, and reversing it makes it counter-clockwise.
        if (SignedArea(poly) < 0f) poly.Reverse();
        return Resample(poly);
    }

    /// <summary>The cyclic shift of <paramref name="shape"/> closest to
    /// <paramref name="reference"/> after centering both on their centroids and scaling
    /// by their bounding-box size.</summary>
    public static Vector2[] Align(Vector2[] reference, Vector2[] shape, out float cost)
    {
        Vector2 rc = Centroid(reference), sc = Centroid(shape);
        float rs = Size(reference), ss = Size(shape);
        int best = 0;
        float bestSum = float.MaxValue;
        // Only the starting index is searched (all 96 shifts, 96 × 96 distance terms); rotation
        // and reflection are not compensated.
        for (int s = 0; s < N; s++)
        {
            float sum = 0f;
            for (int i = 0; i < N; i++)
                sum += Vector2.DistanceSquared((reference[i] - rc) / rs, (shape[(i + s) % N] - sc) / ss);
            if (sum < bestSum) { bestSum = sum; best = s; }
        }
        // Root-mean-square point distance in these normalized units.
        cost = MathF.Sqrt(bestSum / N);
        return [.. Enumerable.Range(0, N).Select(i => shape[(i + best) % N])];
    }

    /// <summary>The outline reflected across the y axis (X negated),
    /// back in winding order.</summary>
    public static Vector2[] Mirror(Vector2[] shape) =>
        [.. Enumerable.Range(0, N).Select(i => new Vector2(-shape[N - 1 - i].X, shape[N - 1 - i].Y))];

    public static Vector2 Centroid(Vector2[] pts)
    {
        Vector2 sum = Vector2.Zero;
        foreach (var p in pts) sum += p;
        return sum / pts.Length;
    }

    public static (Vector2 Min, Vector2 Max) Box(Vector2[] pts)
    {
        Vector2 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (var p in pts) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
        return (min, max);
    }

    public static float Size(Vector2[] pts)
    {
        var (min, max) = Box(pts);
        return MathF.Max(1e-3f, MathF.Max(max.X - min.X, max.Y - min.Y));
    }

    /// <summary>Signed shoelace sum: positive counter-clockwise (y up).</summary>
    public static float Area(Vector2[] pts)
    {
        float a = 0f;
        for (int i = 0; i < pts.Length; i++)
        {
            var p = pts[i];
            var n = pts[(i + 1) % pts.Length];
            a += p.X * n.Y - n.X * p.Y;
        }
        return a / 2f;
    }

    /// <summary>Ray-cast (even-odd) containment.</summary>
    public static bool Inside(Vector2[] poly, Vector2 p)
    {
        bool inside = false;
        // j trails i, so every edge (j, i) is visited, including the closing edge from the last
        // point to the first. The Y test guarantees the two Y values differ, so the division below
        // is never by zero.
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        return inside;
    }

    /// <summary>The transformed segments as an open polyline: every line endpoint plus
    /// ten linear steps per curve, with the subpath end appended.</summary>
    private static List<Vector2> Flatten(VectorSubpath sub, Matrix3x2 m)
    {
        var pts = new List<Vector2>(sub.Segments.Count * CurveSteps);
        Vector2 prev = Vector2.Transform(sub.Start, m);
        foreach (var seg in sub.Segments)
        {
            // Each segment contributes its start point and, for curves, nine interior samples (k =
            // 1..9); its end becomes the next segment's start.
            pts.Add(prev);
            Vector2 end = Vector2.Transform(seg.End, m);
            if (seg.Curve)
            {
                Vector2 c1 = Vector2.Transform(seg.C1, m), c2 = Vector2.Transform(seg.C2, m);
                for (int k = 1; k < CurveSteps; k++)
                {
                    float t = k / (float)CurveSteps, u = 1f - t;
                    pts.Add(u * u * u * prev + 3f * u * u * t * c1 + 3f * u * t * t * c2 + t * t * t * end);
                }
            }
            prev = end;
        }
        // A closed subpath ends on its first point, so the end is appended only when it differs
        // from it, which avoids a zero-length closing edge. With no segments, the result is the
        // single start point.
        if (pts.Count == 0 || Vector2.Distance(prev, pts[0]) > 1e-4f) pts.Add(prev);
        return pts;
    }

    /// <summary>96 points at evenly spaced arc lengths around the closed flattened
    /// outline: parameter = arc length / (perimeter / 96).</summary>
    private static Vector2[] Resample(List<Vector2> poly)
    {
        int total = poly.Count;
        float perimeter = 0f;
        for (int i = 0; i < total; i++) perimeter += Vector2.Distance(poly[i], poly[(i + 1) % total]);
        var pts = new Vector2[N];
        // A single point or all-coincident points give zero perimeter, and all 96 samples collapse
        // onto the first point.
        if (perimeter < 1e-6f) { Array.Fill(pts, poly[0]); return pts; }

        // For example, a perimeter of 48 gives a step of 0.5, with targets 0, 0.5, … 47.5.
        float step = perimeter / N, distance = 0f;
        int seg = 0;
        float segLen = Vector2.Distance(poly[0], poly[1 % total]);
        for (int k = 0; k < N; k++)
        {
            float target = k * step;
            // Segment indices wrap modulo total to include the closing edge; the total * 2 cap
            // stops float rounding from advancing forever.
            while (distance + segLen < target && seg < total * 2) { distance += segLen; seg++; segLen = Vector2.Distance(poly[seg % total], poly[(seg + 1) % total]); }
            float f = segLen < 1e-6f ? 0f : (target - distance) / segLen;
            pts[k] = Vector2.Lerp(poly[seg % total], poly[(seg + 1) % total], f);
        }
        return pts;
    }

    /// <summary>
    /// Returns twice the area; only its sign is used.
    /// </summary>
    private static float SignedArea(List<Vector2> p)
    {
        float a = 0f;
        for (int i = 0; i < p.Count; i++)
        {
            var c = p[i];
            var n = p[(i + 1) % p.Count];
            a += c.X * n.Y - n.X * c.Y;
        }
        return a;
    }
}
