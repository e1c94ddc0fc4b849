/*
 * Cuts an eraser's swept area out of a filled stroke. The stroke is flattened into an even-odd
 * polygon, the eraser becomes a filled Skia path, and Skia's path difference gives the remaining
 * outline. That outline is resampled into point contours and sorted into regions and holes by
 * nesting depth. Each hole is stitched into its region with a slit, so every region becomes one
 * point list and is returned as a copy of the original stroke; null means the stroke is unchanged.
 */
using System.Linq;

namespace AppAnimation2d.Rendering;

public static class FillEraser
{
    /// <summary>
    /// Arc-length spacing between resampled outline points; it is also passed to SKPathMeasure as
    /// its resolution scale.
    /// </summary>
    private const float SampleStep = 1f;
    /// <summary>
    /// Contours smaller than this area are dropped, and a smaller change in total area counts as no
    /// cut.
    /// </summary>
    private const float MinArea = 0.5f;

    public static AppAnimation2d.Core.Stroke[]? Cut(AppAnimation2d.Core.Stroke stroke, AppAnimation2d.Core.EraserPath eraser)
    {
        // Fewer than three points cannot enclose area, so the stroke is left alone.
        var points = AppAnimation2d.Core.StrokeCurve.Flatten(stroke.Snapshot());
        if (points.Length < 3)
            return null;
        using var subject = Polygon(points);
        using var hole = Footprint(eraser);
        // A bounding-box test skips the boolean op when the eraser cannot reach the fill.
        if (!subject.Bounds.IntersectsWith(hole.Bounds))
            return null;
        using var result = subject.Op(hole, SkiaSharp.SKPathOp.Difference);
        if (result == null)
            return null;
        var original = System.MathF.Abs(SignedArea([.. points.Select(static p => new System.Numerics.Vector2(p.X, p.Y))]));
        var shape = Contours(result);
        var retained = shape.Sum(static c => System.MathF.Abs(SignedArea(c)));
        // For example, an original area of 100 and a retained area of 99.7 differ by 0.3, which is
        // under MinArea, so the erase counts as a miss.
        if (System.MathF.Abs(original - retained) < MinArea)
            return null;
        // Each piece becomes its own stroke. An empty array, when every contour fell under
        // MinArea, means fully erased, unlike null.
        return [.. Pieces(shape).Select(points => ToStroke(stroke, points))];
    }

    private static AppAnimation2d.Core.Stroke ToStroke(AppAnimation2d.Core.Stroke original, System.Collections.Generic.List<System.Numerics.Vector2> points)
    {
        // Every new point gets the same fixed values besides its position, because the cut outline
        // carries nothing else per point.
        var dense = points.Select(p => new AppAnimation2d.Core.StrokePoint(p.X, p.Y, 1f, false, null)).ToArray();
        return original.WithPoints(new AppAnimation2d.Core.PointSlice(dense, dense.Length), false)
            .Derive(outline: false, closed: false);
    }

    private static SkiaSharp.SKPath Polygon(AppAnimation2d.Core.StrokePoint[] points)
    {
        var path = new SkiaSharp.SKPath { FillType = SkiaSharp.SKPathFillType.EvenOdd };
        path.MoveTo(points[0].X, points[0].Y);
        for (var i = 1; i < points.Length; i++)
            path.LineTo(points[i].X, points[i].Y);
        path.Close();
        return path;
    }

    private static SkiaSharp.SKPath Footprint(AppAnimation2d.Core.EraserPath eraser)
    {
        var path = new SkiaSharp.SKPath();
        // A single eraser point becomes a disc of the eraser radius.
        if (eraser.Points.Count == 1)
        {
            path.AddCircle(eraser.Points[0].X, eraser.Points[0].Y, eraser.Radius);
            return path;
        }
        using var stroke = new SkiaSharp.SKPath();
        stroke.MoveTo(eraser.Points[0].X, eraser.Points[0].Y);
        for (var i = 1; i < eraser.Points.Count; i++)
            stroke.LineTo(eraser.Points[i].X, eraser.Points[i].Y);
        // A stroke twice the radius wide, with round caps and joins, covers the area a circle of
        // that radius sweeps along the path.
        using var paint = new SkiaSharp.SKPaint
        {
            Style = SkiaSharp.SKPaintStyle.Stroke,
            StrokeWidth = eraser.Radius * 2f,
            StrokeCap = SkiaSharp.SKStrokeCap.Round,
            StrokeJoin = SkiaSharp.SKStrokeJoin.Round
        };
        paint.GetFillPath(stroke, path);
        // Simplify removes overlaps left by the round joins; if it fails, the unsimplified outline
        // is kept.
        using var simplified = path.Simplify();
        return simplified == null ? path : new SkiaSharp.SKPath(simplified);
    }

    private static System.Collections.Generic.List<System.Collections.Generic.List<System.Numerics.Vector2>> Contours(SkiaSharp.SKPath path)
    {
        var result = new System.Collections.Generic.List<System.Collections.Generic.List<System.Numerics.Vector2>>();
        // forceClosed measures each contour as closed, so its closing edge is sampled too.
        using var measure = new SkiaSharp.SKPathMeasure(path, true, SampleStep);
        do
        {
            var length = measure.Length;
            // Inside a do-while, continue still reaches NextContour, so a zero-length contour is
            // skipped and the walk does not end.
            if (length <= 0)
                continue;
            var points = new System.Collections.Generic.List<System.Numerics.Vector2>();
            // There are at least three samples. A contour of length 10.4 gets ceil(10.4) = 11
            // samples about 0.945 apart.
            var segments = System.Math.Max(3, (int)System.MathF.Ceiling(length / SampleStep));
            for (var i = 0; i < segments; i++)
            {
                if (measure.GetPosition(length * i / segments, out var p))
                    points.Add(new System.Numerics.Vector2(p.X, p.Y));
            }
            if (System.MathF.Abs(SignedArea(points)) >= MinArea)
                result.Add(points);
        } while (measure.NextContour());
        return result;
    }

    private static System.Collections.Generic.List<System.Collections.Generic.List<System.Numerics.Vector2>> Pieces(System.Collections.Generic.List<System.Collections.Generic.List<System.Numerics.Vector2>> contours)
    {
        // Depth counts the other contours that contain this contour's first point. Even depths are
        // treated as regions and odd depths as holes.
        var depth = contours.Select(c => contours.Count(other => !ReferenceEquals(other, c) && Inside(c[0], other))).ToList();
        var result = new System.Collections.Generic.List<System.Collections.Generic.List<System.Numerics.Vector2>>();
        for (var outer = 0; outer < contours.Count; outer++)
        {
            if (depth[outer] % 2 != 0)
                continue;
            // Regions run clockwise and holes the other way, so the bridged outline winds
            // consistently.
            var shape = Oriented(contours[outer], true);
            for (var hole = 0; hole < contours.Count; hole++)
            {
                // Only holes one level deeper and inside this region belong to it. Islands nested
                // deeper become pieces of their own.
                if (depth[hole] == depth[outer] + 1 && Inside(contours[hole][0], contours[outer]))
                    shape = Bridge(shape, Oriented(contours[hole], false));
            }
            result.Add(shape);
        }
        return result;
    }

    private static System.Collections.Generic.List<System.Numerics.Vector2> Bridge(System.Collections.Generic.List<System.Numerics.Vector2> outer, System.Collections.Generic.List<System.Numerics.Vector2> hole)
    {
        var bestDistance = float.MaxValue;
        int outerAt = 0, holeAt = 0;
        // Brute-force search over every vertex pair for the shortest link.
        for (var i = 0; i < outer.Count; i++)
        {
            for (var j = 0; j < hole.Count; j++)
            {
                var distance = System.Numerics.Vector2.DistanceSquared(outer[i], hole[j]);
                if (distance >= bestDistance)
                    continue;
                (bestDistance, outerAt, holeAt) = (distance, i, j);
            }
        }
        // With an outer of 4, a hole of 3, outerAt 1 and holeAt 2, the result is o0 o1 h2 h0 h1 h2
        // o1 o2 o3. That is nine points, the two counts plus the two repeated bridge vertices.
        var result = new System.Collections.Generic.List<System.Numerics.Vector2>(outer.Count + hole.Count + 2);
        result.AddRange(outer.Take(outerAt + 1));
        for (var i = 0; i <= hole.Count; i++)
            result.Add(hole[(holeAt + i) % hole.Count]);
        result.AddRange(outer.Skip(outerAt));
        return result;
    }

    private static System.Collections.Generic.List<System.Numerics.Vector2> Oriented(System.Collections.Generic.List<System.Numerics.Vector2> points, bool clockwise)
    {
        // A list already in the wanted direction is returned as is; otherwise a reversed copy is
        // returned, so the input list is not changed.
        if ((SignedArea(points) > 0) == clockwise)
            return points;
        var copy = new System.Collections.Generic.List<System.Numerics.Vector2>(points);
        copy.Reverse();
        return copy;
    }

    /// <summary>Skia coordinates are Y-down; this sign therefore identifies visual clockwise.</summary>
    private static float SignedArea(System.Collections.Generic.List<System.Numerics.Vector2> points)
    {
        var area = 0f;
        // Shoelace sum with the last point wrapping to the first; an empty list gives 0.
        for (var i = 0; i < points.Count; i++)
        {
            var current = points[i];
            var next = points[(i + 1) % points.Count];
            area += current.X * next.Y - next.X * current.Y;
        }
        return area / 2;
    }

    private static bool Inside(System.Numerics.Vector2 p, System.Collections.Generic.List<System.Numerics.Vector2> polygon)
    {
        var inside = false;
        // Even-odd ray cast toward +X: each edge that straddles p's Y and is crossed right of p
        // flips the result. j trails i, so the first pass checks the closing edge.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            var crosses = a.Y > p.Y != b.Y > p.Y;
            // crosses ensures a.Y and b.Y differ, so this division never divides by zero.
            if (crosses && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }
}
