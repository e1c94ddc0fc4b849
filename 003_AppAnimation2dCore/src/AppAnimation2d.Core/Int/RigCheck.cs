/*
 * Checks a chain of rig pieces, one layer per controller, and reports at most one issue per layer
 * and kind. CheckChain builds a SilhouetteSet and a RigIssueTable, which are shared by every step
 * below and disposed when it returns. It first checks each layer on its own: whether the layer is
 * empty and whether its pivot lies in its piece. It then rotates each child piece about its pivot
 * through every test angle and compares it with its parent. The table keeps only the largest
 * amount for each layer and kind.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using AppAnimation2d.Core.Deform;

namespace AppAnimation2d.Core;

// RigCheckKind is declared once, in Rigging/RigCheck.cs (with NotAttached).

/// <summary>
/// Return error
/// </summary>
/// <param name="Kind">mode</param>
/// <param name="LayerIndex">error layer</param>
/// <param name="Degrees">That test angle</param>
/// <param name="Amount">Gap or pivot distance, or the area growth factor</param>
public readonly record struct RigCheckIssue(RigCheckKind Kind, int LayerIndex, float Degrees, float Amount);


/// <summary>
/// check the piece arrange
/// </summary>
public static class RigCheck
{
    private const float SwallowGrowth = 1.25f;
    private const float MinBoxArea = 0.001f;
    
    // --------- pull data into buffer
    [InlineArray(4)]
    private struct CornerStore { private StrokePoint _corner; }
    
    /// <summary>
    /// chek the chain
    /// </summary>
    public static RigCheckIssue[] CheckChain(IReadOnlyList<StrokeSnapshot[]> silhouettes,
        IReadOnlyList<Vector2> pivots, ReadOnlySpan<float> anglesDeg, float gapTolerance = 2f)
    {
        // No layers means nothing to check, so neither the set nor the table is built.
        if (silhouettes.Count == 0) return [];
        
        // A NaN, infinite or negative tolerance becomes 0, so -3 gives 0 and only exact contact
        // passes.
        float gap = float.IsFinite(gapTolerance) ? MathF.Max(gapTolerance, 0f) : 0f;
        using SilhouetteSet set = new(silhouettes);
        using RigIssueTable table = new(set.LayerCount);

        // Layer checks run before joint checks. Because the table keeps the larger amount, this
        // order does not change which result is reported.
        for (int layer = 0; layer < set.LayerCount; layer++)
            CheckLayer(silhouettes[layer], set, layer, PivotOf(pivots, layer), gap, table);
        // Layer 0 has no parent
        for (int layer = 1; layer < set.LayerCount; layer++)
            CheckJoint(set, layer, PivotOf(pivots, layer), anglesDeg, gap, table);
        // Issues come out ordered by layer, then by kind.
        return table.ToArray();
    }

    /// <summary>
    /// pivot of the layer, NaN if it has none
    /// </summary>
    private static Vector2 PivotOf(IReadOnlyList<Vector2> pivots, int layer) =>
        layer < pivots.Count ? pivots[layer] : new Vector2(float.NaN);
    
    /// <summary>
    /// check is it finite
    /// </summary>
    private static bool IsFinite(Vector2 p) => float.IsFinite(p.X) && float.IsFinite(p.Y);

    /// <summary>
    /// per layer in chain check, empty layer and pivot position
    /// </summary>
    private static void CheckLayer(StrokeSnapshot[] strokes, SilhouetteSet set, int layer,
        Vector2 pivot, float tolerance, RigIssueTable table)
    {
        // An empty layer is recorded with amount 0 and gets no pivot check.
        if (set.IsEmpty(layer))
        {
            table.Record(RigCheckKind.EmptyLayer, layer, 0f, 0f);
            return;
        }
        // A missing pivot from PivotOf is NaN, so it lands here and is reported with amount 0.
        if (!IsFinite(pivot))
        {
            table.Record(RigCheckKind.PivotOutsidePiece, layer, 0f, 0f);
            return;
        }

        SilhouetteShape shape = set.Shape(layer);
        if (PivotInside(strokes, in shape, set.IsBox(layer), pivot)) return;
        
        // A pivot just outside the piece is accepted within the tolerance: a distance of 1.5 with
        // tolerance 2 records nothing.
        float outside = SilhouetteGeometry.DistanceToPoint(in shape, pivot);
        if (outside > tolerance)
            table.Record(RigCheckKind.PivotOutsidePiece, layer, 0f, outside);
    }
    
    /// <summary>
    /// Does pivot inside layer's piece
    /// </summary>
    private static bool PivotInside(StrokeSnapshot[] strokes, in SilhouetteShape shape,
        bool isBox, Vector2 pivot)
    {
        if (isBox)
        {
            // box corners are kept on the stack
            CornerStore corner = default;
            // The first four points of the box outline are copied into the stack buffer, so the
            // outline needs at least four points.
            Span<StrokePoint> points = corner;
            ReadOnlySpan<Vector2> outline = shape.Polygon();
            for (int k = 0; k < points.Length; k++) points[k] = new StrokePoint(outline[k].X, outline[k].Y, 1f);
            return FillGeometry.Inside(points, pivot.X, pivot.Y);
        }
        // With no strokes there is nothing to test against, so the pivot counts as outside.
        if (strokes == null) return false;
        foreach (StrokeSnapshot stroke in strokes)
        {
            // Strokes that are not usable polygons are skipped; the pivot only needs to be inside
            // one stroke.
            if (!SilhouetteSet.IsUsablePolygon(stroke)) continue;
            if (FillGeometry.Inside(stroke.Points.AsSpan(), pivot.X, pivot.Y)) return true;
        }
        return false;
    }

    /// <summary>
    /// Per body check
    /// </summary>
    private static void CheckJoint(SilhouetteSet set, int layer, Vector2 pivot,
        ReadOnlySpan<float> anglesDeg, float tolerance, RigIssueTable table)
    {
        // A joint needs at least one angle, a finite pivot and both this layer and its parent
        // non-empty; otherwise it is skipped without recording.
        if (anglesDeg.IsEmpty || !IsFinite(pivot) || set.IsEmpty(layer) || set.IsEmpty(layer - 1)) return;

        SilhouetteShape silhouette = set.Shape(layer);
        SilhouetteShape parent = set.Shape(layer - 1);
        (Vector2 min, Vector2 max) = Simd2D.Bounds(silhouette.Points);
        // The area of the unrotated child's bounding box is computed once and is the baseline for
        // every angle.
        float boxArea = (max.X - min.X) * (max.Y - min.Y);
        // The rented array may be longer than needed, so only the first Points.Length entries are
        // used. The finally block returns it even if a geometry call throws.
        Vector2[] screen = ArrayPool<Vector2>.Shared.Rent(silhouette.Points.Length);
        try
        {
            foreach (float degrees in anglesDeg)
            {
                if (!float.IsFinite(degrees)) continue;
                // Degrees are turned into radians, so 60 becomes about 1.047, and the rotation is
                // about the pivot rather than the origin.
                Matrix3x2 pose = Matrix3x2.CreateRotation(degrees * MathF.PI / 180f, pivot);
                Span<Vector2> turned = screen.AsSpan(0, silhouette.Points.Length);
                Simd2D.Transform(silhouette.Points, turned, pose);
                // The same buffer is overwritten at each angle, so the turned shape is used before
                // the next iteration.
                SilhouetteShape pieced = silhouette.WithPoints(turned);
                RecordPose(in pieced, in parent, boxArea, layer, degrees, tolerance, table);
            }
        }
        finally { ArrayPool<Vector2>.Shared.Return(screen); }
    }

    /// <summary>
    /// save error at per pose
    /// </summary>
    private static void RecordPose(in SilhouetteShape turned, in SilhouetteShape parent,
        float boxArea, int layer, float degrees, float tolerance, RigIssueTable table)
    {
        float gap = SilhouetteGeometry.Distance(in turned, in parent, tolerance);
        if (gap > tolerance) table.Record(RigCheckKind.JointGap, layer, degrees, gap);

        // A box area below 0.001 is skipped so the growth ratio does not divide by nearly zero.
        if (boxArea < MinBoxArea) return;
        // For example, a box area of 100 and a largest area of 130 gives 1.3, which is above 1.25
        // and is recorded as 1.3.
        float growth = SilhouetteGeometry.LargestArea(in turned) / boxArea;
        if (growth > SwallowGrowth) table.Record(RigCheckKind.PieceSwallowsParent, layer, degrees, growth);
    }
}
