using System.Numerics;
using AppAnimation2d.Core.Import;
namespace AppAnimation2d.Core.Tracing;

/// <summary>
/// Groups a trace's contour loops into shapes -- each flood can come back
/// as several overlapping loops (one per stride or blob), and every one of
/// them around a single shape needs binding to it. Outer boundaries and
/// holes are told apart by signed area.
/// </summary>
public static class TraceShapes
{
    /// <summary>
    /// Signed area of the region a loop bounds (y-down: clockwise counts
    /// positive). The last point is joined back to the first, so open loops
    /// are closed by their seam chord.
    /// </summary>
    public static float Area(ReadOnlySpan<Vector2> loop)
    {
        float area = 0;
        for (var i = 0; i < loop.Length; i++)
        {
            var a = loop[i];
            // The modulo wraps the last point to the first; an empty loop skips the sum and
            // returns 0.
            var b = loop[(i + 1) % loop.Length];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2;
    }

    /// <summary>
    /// Breadth of a loop (twice its area over its perimeter).
    /// </summary>
    public static float Thickness(ReadOnlySpan<Vector2> loop)
    {
        float perimeter = 0;
        for (var i = 0; i < loop.Length; i++)
            perimeter += Vector2.Distance(loop[i], loop[(i + 1) % loop.Length]);
        // A zero perimeter (empty loop or coincident points) returns 0 instead of dividing by
        // zero. Example: a 10×10 square has area 100 and perimeter 40, giving 5.
        return perimeter > 0 ? 2 * MathF.Abs(Area(loop)) / perimeter : 0;
    }

    /// <summary>
    /// Groups loops into shapes; loops below <paramref name="minArea"/> (or
    /// thinner than <paramref name="minThickness"/>) are speckle and skipped.
    /// </summary>
    public static List<Shape> Group(List<Vector2[]> loops, float minArea,
        float minThickness = 0)
    {
        var shapes = new List<Shape>();
        var boxes = new List<(float X0, float Y0, float X1, float Y1, float Area)>();
        var holes = new List<Vector2[]>();

        foreach (var loop in loops)
        {
            var area = Area(loop);
            // The absolute area is tested, so small holes are dropped as well as small shapes. &&
            // binds tighter than ||.
            if (MathF.Abs(area) < minArea || minThickness > 0 && Thickness(loop) < minThickness)
                continue;
            // Negative area marks a hole, which always has at least three points. A zero-area loop
            // that passes the filter becomes a shape.
            if (area < 0) { holes.Add(loop); continue; }
            shapes.Add(new Shape(loop, new List<Vector2[]>()));
            boxes.Add(Box(loop, area));
        }

        foreach (var hole in holes)
        {
            // A hole lies inside the shape it was cut from; when several
            // shapes enclose it, the smallest one wins.
            var owner = Owner(hole[0], shapes, boxes);
            // A hole that no shape encloses is dropped.
            if (owner >= 0) shapes[owner].Holes.Add(hole);
        }
        return shapes;
    }

    private static int Owner(Vector2 p, List<Shape> shapes,
        List<(float X0, float Y0, float X1, float Y1, float Area)> boxes)
    {
        int best = -1;
        for (var i = 0; i < shapes.Count; i++)
        {
            var (x0, y0, x1, y1, _) = boxes[i];
            // Bounding-box rejection first. Shapes no smaller than the current best are also
            // skipped, so the polygon test runs only on possible improvements, and ties keep the
            // earlier shape.
            if (p.X < x0 || p.X > x1 || p.Y < y0 || p.Y > y1 || best >= 0 && boxes[i].Area >= boxes[best].Area)
                continue;
            if (Inside(shapes[i].Outer, p))
                best = i;
        }
        return best;
    }

    private static (float X0, float Y0, float X1, float Y1, float Area) Box(Vector2[] loop, float area)
    {
        float x0 = float.MaxValue, y0 = x0, x1 = float.MinValue, y1 = x1;
        foreach (var p in loop)
        {
            x0 = MathF.Min(x0, p.X); y0 = MathF.Min(y0, p.Y);
            x1 = MathF.Max(x1, p.X); y1 = MathF.Max(y1, p.Y);
        }
        return (x0, y0, x1, y1, area);
    }

    /// <summary>
    /// Even-odd ray cast point-in-polygon test.
    /// </summary>
    private static bool Inside(Vector2[] poly, Vector2 p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            var a = poly[i];
            var b = poly[j];
            // The != test means a.Y and b.Y differ whenever the division runs, so it never divides
            // by zero.
            if (a.Y > p.Y != b.Y > p.Y && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Corner damping; alternated with an inflate so the loop doesn't creep
    /// smaller overall.
    /// </summary>
    private const float Lambda = 0.5f;
    /// <summary>
    /// Negative and slightly larger than Lambda: after the shrinking step, this pushes points back
    /// out so the area holds.
    /// </summary>
    private const float Mu = -0.53f;

    /// <summary>
    /// Smooths a rasterizer loop's polyline corners.
    /// </summary>
    public static Vector2[] Smooth(Vector2[] loop, int rounds)
    {
        // Works on a copy, so the caller's loop is left unchanged. Zero rounds return that copy.
        var src = (Vector2[])loop.Clone();
        var dst = new Vector2[loop.Length];
        for (var r = 0; r < rounds; r++)
        {
            Step(src, dst, Lambda);
            // Each round ends with the result in src, which is what is returned.
            Step(dst, src, Mu);
        }
        return src;
    }

    private static void Step(Vector2[] from, Vector2[] to, float k)
    {
        var n = from.Length;
        for (var i = 0; i < n; i++)
        {
            // Neighbours wrap around, so the loop is treated as closed.
            var avg = (from[(i + n - 1) % n] + from[(i + 1) % n]) / 2;
            to[i] = from[i] + (avg - from[i]) * k;
        }
    }

    /// <summary>
    /// Fits a rasterizer loop (an implicit, smoothed polyline) with a closed
    /// subpath of cubics -- the stroke fitter's tangent handles, so the
    /// boundary reads as curved strokes instead of a polygon.
    /// </summary>
    public static VectorSubpath Fit(Vector2[] loop, float tolerance, float cornerSpan)
    {
        var points = new StrokePoint[loop.Length];
        for (var i = 0; i < loop.Length; i++)
            points[i] = new StrokePoint(loop[i].X, loop[i].Y, 1);
        var snapshot = new StrokeSnapshot(0xFF000000, 1, false,
            (PointSlice)points, true, 0, false, 0, 0, true,
            default, default, default);
        var fitted = CurveFit.Fit(snapshot, tolerance, cornerSpan);
        // Retries at a quarter, an eighth, a sixteenth and a thirty-second of the tolerance. Fewer
        // than three points cannot enclose area.
        for (var attempt = 0; attempt < 4 && fitted.Length < 3; attempt++)
            fitted = CurveFit.Fit(snapshot, tolerance / (4 << attempt), cornerSpan);
        if (fitted.Length < 3) // degenerate cluster -- the polygon is right
            fitted = points;
        var path = new VectorSubpath(At(fitted[0])) { Closed = true };
        for (var i = 0; i < fitted.Length; i++)
        {
            var a = fitted[i];
            var b = fitted[(i + 1) % fitted.Length];
            // A segment counts as curved when either of its handles is set.
            var wide = (a.Handles?.Out ?? Vector2.Zero) != Vector2.Zero ||
                (b.Handles?.In ?? Vector2.Zero) != Vector2.Zero;
            // Handles are offsets, so control points are the endpoints plus their handles. The
            // last segment wraps back to the first point.
            path.Segments.Add(new VectorSegment(
                At(a) + (a.Handles?.Out ?? Vector2.Zero),
                At(b) + (b.Handles?.In ?? Vector2.Zero), At(b), wide));
        }
        return path;
    }

    private static Vector2 At(StrokePoint p) => new(p.X, p.Y);

    /// <summary>One filled shape — outer boundary plus its holes.</summary>
    public sealed record Shape(Vector2[] Outer, List<Vector2[]> Holes);
}
