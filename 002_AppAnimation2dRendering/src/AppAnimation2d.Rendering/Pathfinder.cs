using System.Numerics;
using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>Combine a selection the way Illustrator's Pathfinder does.
/// <c>SKPath.Op</c> does the geometry; the answer is read back as anchors with their
/// handles rather than as polylines, so every further edit acts on anchors.</summary>
public static class Pathfinder
{
    /// <summary>
    /// Folds left: ((s0 op s1) op s2) and so on, so for Subtract every later shape is cut from the
    /// first. Returns null for fewer than two shapes or when an Op fails. The result takes its
    /// style from shapes[0].
    /// </summary>
    public static List<Stroke>? Apply(IReadOnlyList<Stroke> shapes, PathOperation op)
    {
        if (shapes.Count < 2) return null;

        using var result = ToPath(shapes[0]);
        for (var i = 1; i < shapes.Count; i++)
        {
            using var next = ToPath(shapes[i]);
            using var combined = result.Op(next, Kind(op));
            if (combined is null) return null;

            // Copies the combined path into result, since result is a using variable and cannot be
            // reassigned, and combined is disposed at the end of this pass.
            result.Reset();
            result.AddPath(combined);
        }

        var rings = PathRings.Read(result);
        // The shapes can cancel out entirely, for example when intersecting shapes that don't
        // overlap. That gives an empty list rather than null.
        return rings.Count == 0 ? new List<Stroke>() : PathRings.ToStrokes(shapes[0], rings, result);
    }

    /// <summary>Whether a stroke can take part in <see cref="Apply"/>: not an eraser, at least
    /// three points, and closed or filled.</summary>
    public static bool IsShape(Stroke stroke)
        => !stroke.IsEraser && stroke.Count >= 3 && (stroke.Closed || stroke.Fill);

    private static SKPathOp Kind(PathOperation op) => op switch
    {
        PathOperation.Unite => SKPathOp.Union,
        PathOperation.Subtract => SKPathOp.Difference,
        PathOperation.Intersect => SKPathOp.Intersect,
        _ => SKPathOp.Xor,
    };

    internal static SKPath ToPath(Stroke stroke)
    {
        var snapshot = stroke.Snapshot();
        var points = snapshot.Points;
        var path = new SKPath
        {
            FillType = FillGeometry.IsBucketFill(snapshot) ? SKPathFillType.EvenOdd : SKPathFillType.Winding,
        };
        // Needs at least one point. The modulo wraps the last segment back to points[0], so the
        // path is always closed, matching the true passed to Controls.
        path.MoveTo(points[0].X, points[0].Y);
        for (var i = 0; i < points.Length; i++)
        {
            var next = points[(i + 1) % points.Length];
            var (out0, in1, straight) = StrokeCurve.Controls(points, true, i);
            if (straight) path.LineTo(next.X, next.Y);
            else path.CubicTo(out0.X, out0.Y, in1.X, in1.Y, next.X, next.Y);
        }

        path.Close();
        return path;
    }
}

/// <summary>Reads an <see cref="SKPath"/> back out as per-contour rings and into strokes.</summary>
internal static class PathRings
{
    private const float FlatStep = 2f;

    public static List<StrokePoint[]> Read(SKPath path)
    {
        var rings = new List<StrokePoint[]>();
        var ring = new List<StrokePoint>();
        using var raw = path.CreateRawIterator();
        var points = new SKPoint[4];
        SKPathVerb verb;
        // The raw iterator puts the segment's start point in points[0], so each verb reads its end
        // point from a higher index.
        while ((verb = raw.Next(points)) != SKPathVerb.Done)
        {
            switch (verb)
            {
                case SKPathVerb.Move:
                    // A contour can end without Close, so a Move flushes the ring that came before
                    // it.
                    Flush(rings, ring);
                    ring.Add(Anchor(points[0]));
                    break;
                case SKPathVerb.Line:
                    ring.Add(Anchor(points[1]));
                    break;
                case SKPathVerb.Quad:
                    // A quad becomes an exact cubic through degree elevation.
                    Cubic(ring, Third(points[1], points[0]), Third(points[1], points[2]), points[2]);
                    break;
                case SKPathVerb.Conic:
                    // A pow2 of 2 gives 4 quads in 9 points; the loop visits the quad controls at
                    // 1, 3, 5 and 7.
                    Conic(ring, points, raw.ConicWeight());
                    break;
                case SKPathVerb.Cubic:
                    Cubic(ring, points[1], points[2], points[3]);
                    break;
                case SKPathVerb.Close:
                    Flush(rings, ring);
                    break;
            }
        }

        // Catches a final contour that has no Close.
        Flush(rings, ring);
        return rings;
    }

    /// <summary>One closed stroke per ring. When a ring sits inside another, a filled cover of
    /// all rings instead, plus, if the style has an outline, an unfilled outline per ring.</summary>
    public static List<Stroke> ToStrokes(Stroke style, List<StrokePoint[]> rings, SKPath result)
    {
        var strokes = new List<Stroke>();
        if (!HasHoles(rings, result))
        {
            foreach (var ring in rings) strokes.Add(style.WithPoints(ring, closed: true));
            return strokes;
        }

        // The cover takes the fill colour (or the stroke colour when there is none) and
        // the fill swatch (or the stroke swatch), on the source's layer.
        var snapshot = style.Snapshot();
        // Zero means no colour or swatch is set, so the stroke's value is used instead.
        var fill = snapshot.FillColor != 0 ? snapshot.FillColor : snapshot.Color;
        var swatch = snapshot.FillSwatchId != 0 ? snapshot.FillSwatchId : snapshot.SwatchId;
        var cover = new Stroke(fill, 0.5f, false, true, 0, false, swatch, 0, false, default, snapshot.Art, default);
        if (snapshot.Fill)
        {
            strokes.Add(cover.WithPoints(Flattened(rings, style)));
        }

        // Outlines are added even when the cover is not, which happens when Fill is false.
        if (!snapshot.Outline) return strokes;

        foreach (var ring in rings) strokes.Add(style.Derive(null, null, null, false).WithPoints(ring, closed: true));
        return strokes;
    }

    /// <summary>Whether the first point of any ring lies inside another ring.</summary>
    private static bool HasHoles(List<StrokePoint[]> rings, SKPath result)
    {
        if (rings.Count < 2) return false;

        for (var i = 0; i < rings.Count; i++)
        for (var j = 0; j < rings.Count; j++)
        {
            if (i != j && Inside(rings[i][0], rings[j])) return true;
        }

        return false;
    }

    private static bool Inside(StrokePoint p, StrokePoint[] ring)
    {
        var inside = false;
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
        {
            // Even-odd ray cast over the anchors only, ignoring handles. The condition ensures the
            // two Y values differ, so the division never divides by zero.
            if (ring[i].Y > p.Y != ring[j].Y > p.Y
                && p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>Every ring flattened into one contour, each ring closed back to its start.</summary>
    private static StrokePoint[] Flattened(List<StrokePoint[]> rings, Stroke style)
    {
        var points = new List<StrokePoint>();
        foreach (var ring in rings)
        {
            var traced = StrokeCurve.Flatten(style.WithPoints(ring, closed: true).Snapshot());
            points.AddRange(traced);
            // Repeats each ring's start. Rings tracing 10 and 6 points give 10+1+6+1, and the
            // final repeat below makes 19.
            points.Add(traced[0]);
        }

        if (points.Count > 0) points.Add(points[0]);

        // Declared corners, not absent handles, at full pressure.
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            point.Smooth = false;
            point.Handles = null;
            point.Pressure = 1;
            points[i] = point;
        }

        return points.ToArray();
    }

    /// <summary>An exact cubic: keep the anchors, give them (degenerate where needed) tangents.</summary>
    private static void Cubic(List<StrokePoint> ring, SKPoint c1, SKPoint c2, SKPoint end)
    {
        // Needs a previous anchor, which a Move always supplies. Handles are stored relative to
        // their anchor. The new anchor's out handle stays zero until the next segment sets it.
        var previous = ring[^1];
        var handles = previous.Handles ?? new AnchorHandles(0, 0, 0, 0, HandleMode.Free);
        ring[^1] = previous with { Handles = handles with { OutX = c1.X - previous.X, OutY = c1.Y - previous.Y, Mode = HandleMode.Free } };
        ring.Add(new StrokePoint(end.X, end.Y, 1f, false, new AnchorHandles(c2.X - end.X, c2.Y - end.Y, 0f, 0f, HandleMode.Free)));
    }

    private static void Conic(List<StrokePoint> ring, SKPoint[] p, float weight)
    {
        var quads = SKPath.ConvertConicToQuads(p[0], p[1], p[2], weight, 2);
        for (var i = 1; i + 1 < quads.Length; i += 2) Cubic(ring, Third(quads[i], quads[i - 1]), Third(quads[i], quads[i + 1]), quads[i + 1]);
    }

    private static void Flush(List<StrokePoint[]> rings, List<StrokePoint> ring)
    {
        // When the last anchor repeats the first within 1e-3, the duplicate is dropped and its
        // in-handle moves onto the head. Rings with fewer than three anchors are discarded. The
        // list is cleared so Read can reuse it.
        if (ring.Count >= 2 && Vector2.Distance(new Vector2(ring[0].X, ring[0].Y), new Vector2(ring[^1].X, ring[^1].Y)) < 1e-3f)
        {
            var closing = ring[^1].Handles;
            var head = ring[0].Handles ?? new AnchorHandles(0, 0, 0, 0, HandleMode.Free);
            ring[0] = ring[0] with { Handles = head with { InX = closing?.InX ?? 0f, InY = closing?.InY ?? 0f } };
            ring.RemoveAt(ring.Count - 1);
        }

        if (ring.Count >= 3) rings.Add(ring.ToArray());
        ring.Clear();
    }

    /// <summary>Degree elevation: a cubic control sits one third of the way from the quadratic
    /// control toward the on-curve point.</summary>
    private static SKPoint Third(SKPoint control, SKPoint end)
        => new(control.X + (end.X - control.X) / 3, control.Y + (end.Y - control.Y) / 3);

    private static StrokePoint Anchor(SKPoint p) => new(p.X, p.Y, 1f, false, new AnchorHandles(0, 0, 0, 0, HandleMode.Free));
}
