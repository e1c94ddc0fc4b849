namespace AppAnimation2d.Core;

/// <summary>
/// Pulls a new freehand stroke's endpoints onto a stroke already on the cel, so two lines drawn to meet
/// do. The add tools snap on the pointer's squares; a drag has no one pixel to test, so this works off
/// the screen distance instead — see <see cref="StrokeSnap"/> for what gets moved.
/// </summary>
/// <remarks>
/// Sketching: a drag close enough to an existing line is almost always aimed at it, and that is what a
/// user draws with.
/// </remarks>
public static class FreehandSnap
{
    /// <summary>How close a drag must land, on screen, before its endpoint is taken as an aim.</summary>
    public const float ScreenTolerance = 6f;

    /// <summary>The strokes a new one is offered to. Empty when the cel has none yet — and the user may
    /// not want join-back at all, so the option belongs to the tool.</summary>
    public static IReadOnlyList<Stroke> Targets(Layer layer, int frame)
        => layer.PeekCel(frame)?.Strokes ?? System.Array.Empty<Stroke>();

    /// <summary>
    /// What to actually commit: <paramref name="stroke"/> with its endpoints pulled onto
    /// <paramref name="targets"/>, or the same stroke unchanged. The eraser never sets one up.
    /// </summary>
    /// <param name="tolerance">
    /// In the stroke's own work area, which is what the matcher measures in. The window passes
    /// <c>ScreenTolerance / Zoom</c> so the reach does not change with the zoom level.
    /// </param>
    public static Stroke Apply(Stroke stroke, IReadOnlyList<Stroke> targets, bool enabled, float tolerance)
    {
        // Eraser strokes never snap, and with no targets the matcher is not run.
        if (!enabled || stroke.IsEraser || targets.Count is 0)
        {
            return stroke;
        }

        // When no endpoint lands within tolerance, the same stroke instance goes back rather than
        // a copy.
        if (!StrokeSnap.TrySnap(stroke.Snapshot().Points, targets, tolerance, out var pulled))
        {
            return stroke;
        }

        // Only the point list is swapped for the pulled one; everything else about the stroke is
        // left to WithPoints.
        return stroke.WithPoints(pulled);
    }
}
