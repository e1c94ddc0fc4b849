namespace AppAnimation2d.Core;

/// Optional shaping when a pencil stroke is finished against the strokes already drawn; eraser strokes keep their points.
public static partial class PencilShaper
{
    public const float JoinScreenTolerance = 12f;
    public const float CloseScreenTolerance = 28f;   // closure is loose: releasing near where the line began
    private const float MinLoopRatio = 6f;

    /// Closes the stroke when it qualifies as a loop; otherwise ends fuse onto matching endpoints.
    public static Stroke Finish(Stroke stroke, PencilOptions options, IReadOnlyList<Stroke> targets, float joinTolerance, float closeTolerance)
    {
        if (stroke.IsEraser) return stroke;
        var points = stroke.Snapshot().Points;
        if (options.CloseShapes && ShouldClose(points, closeTolerance)) return stroke.WithPoints(points, true);
        return FreehandSnap.Apply(stroke, targets, options.JoinEnds, joinTolerance);
    }
}
