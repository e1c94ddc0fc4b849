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
        // Closing takes precedence, so a stroke that closes never has its ends joined.
        if (options.CloseShapes && ShouldClose(points, closeTolerance)) return stroke.WithPoints(points, true);
        return FreehandSnap.Apply(stroke, targets, options.JoinEnds, joinTolerance);
    }

    /// A loop: at least three points, released within the tolerance of where it began, and a path
    /// many times longer than the gap left open, so a short straight flick never closes on itself.
    private static bool ShouldClose(PointSlice points, float tolerance)
    {
        if (points.Length < 3) return false;
        var gap = MathF.Sqrt(Square(points[^1].X - points[0].X) + Square(points[^1].Y - points[0].Y));
        // The cheap gap test rejects open strokes before the path length is summed.
        if (gap > tolerance) return false;
        var length = 0f;
        for (var i = 1; i < points.Length; i++)
            length += MathF.Sqrt(Square(points[i].X - points[i - 1].X) + Square(points[i].Y - points[i - 1].Y));
        // A length above zero rules out strokes whose points all coincide, where a gap of 0 would
        // otherwise pass. For example, a gap of 20 needs a path of at least 120.
        return length > 0 && length >= gap * MinLoopRatio;
    }

    private static float Square(float v) => v * v;
}
