using System.Numerics;
using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Opt-in 2D ^U: editable vector blobs with the active fill/line/ArtLayer and
/// shared color overlap, while everything else stays on this frame.
/// </summary>
public static class BlobMerge
{
    private const float FitTolerance = 0.5f; // Nodes-editor promise: surviving blobs edit like user strokes.
    public sealed record Result(
        IReadOnlyList<Stroke> Removed, IReadOnlyList<Stroke> Added);

    public static Result Merge(IReadOnlyList<Stroke> strokes, Stroke paint)
    {
        // Every style value below comes from this one snapshot.
        var target = paint.Snapshot();
        // The fused blobs take the paint's color, size, swatch and ArtLayer.
        var style = new Stroke(
            target.Color, target.Size, false, true,
            target.Color, false, target.SwatchId, target.SwatchId, true, default(StrokeStyle),
            target.Art, default(StrokeShade));
        // The outline grows as blobs join, so each candidate is tested against the paint plus
        // every blob joined before it in list order.
        using var outline = Outline(target);

        var candidates = new List<Stroke>();
        foreach (var candidate in strokes)
        {
            if (!IsBlob(candidate, style)) continue; // paints through everything else
            using var frozen = Pathfinder.ToPath(candidate);
            using var overlap = outline.Op(frozen, SKPathOp.Intersect);
            // A failed or empty intersection leaves the candidate untouched and in place.
            if (overlap == null || overlap.IsEmpty) continue;
            using var next = outline.Op(frozen, SKPathOp.Union);
            // If the union fails, the candidate is neither removed nor merged.
            if (next == null) continue;
            // A using variable cannot be reassigned, so the same path is refilled with the union.
            outline.Reset();
            outline.AddPath(next);
            candidates.Add(candidate);
        }
        var rings = PathRings.Read(outline);
        var added = PathRings.ToStrokes(style, rings, outline);
        // Only the fused survivors get curve pieces; removed sources are never fitted,
        // so the history cannot keep both the straight source and its curve twin.
        for (int i = 0; i < added.Count; i++) added[i] = Curved(added[i], target.Size);
        // Added always carries the paint's own shape, even when no blob was joined.
        return new Result(candidates, added);
    }

    /// <summary>A blob of this exact setup (fill layer + ArtLayer + color); strokes and old buckets stay out (different semantics).</summary>
    private static bool IsBlob(Stroke stroke, Stroke style) =>
        stroke.Fill && !stroke.Outline && stroke.Closed && !stroke.IsEraser
        && stroke.FillColor == style.FillColor && stroke.Art == style.Art
        && !FillGeometry.IsBucketFill(stroke.Snapshot());

    private static SKPath Outline(StrokeSnapshot stroke)
    {
        var outline = StrokeOutline.Build(stroke);
        var path = new SKPath { FillType = SKPathFillType.Winding };
        // Under three points gives an empty path, which overlaps nothing.
        if (outline.Length < 3) return path;
        path.MoveTo(outline[0].X, outline[0].Y);
        for (int i = 1; i < outline.Length; i++) path.LineTo(outline[i].X, outline[i].Y);
        path.Close();
        // Simplify resolves the outline's self-overlaps before any boolean op.
        using var simplified = path.Simplify();
        if (simplified == null) return path; // runtime rejected degenerate input: keep the raw shape
        path.Reset();
        path.AddPath(simplified);
        return path;
    }

    private static Stroke Curved(Stroke stroke, float size)
    {
        var snapshot = stroke.Snapshot();
        // Bucket fills and already curved strokes pass through unchanged.
        if (FillGeometry.IsBucketFill(snapshot) || StrokeCurve.IsCurved(snapshot)) return stroke;
        // Size is floored at 4 for the fit; size 2 fits as 4.
        return stroke.WithPoints(CurveFit.Fit(snapshot, FitTolerance, MathF.Max(4f, size)));
    }
}
