using System.Numerics;

namespace AppAnimation2d.Core.Tour;

/// <summary>
/// Applies an edit step's goal to the drawing at the learner's current frame. Erasing rebuilds the cel through
/// <see cref="DrawingDocument.ReplaceWith"/>, keeping the points outside the guide's circle. The other goals derive a new stroke from the first one
/// and swap it in through <see cref="DrawingDocument.ReplaceStrokes"/>.
/// </summary>
public static class TourEdits
{
    /// <summary>How much larger a stroke is scaled.</summary>
    private const float GrowBy = 1.50f;
    /// <summary>
    /// CreateRotation takes radians, so 0.60 turns the stroke by about 34 degrees.
    /// </summary>
    private const float TurnBy = 0.60f;
    /// <summary>
    /// Multiplies the stroke's size, so a size of 5 becomes 8.
    /// </summary>
    private const float ThickenBy = 1.60f;

    /// <summary>Applies the goal, doing nothing when the cel holds no stroke to act on.</summary>
    public static void Apply(TourStep step, TourWorld world)
    {
        // Nothing happens when there is no cel or when it holds no stroke.
        if (world.Layer.PeekCel(world.Frame) is not { Strokes.Count: > 0 } cel) return;
        var (w, h) = ((float)world.Project.Canvas.Width, (float)world.Project.Canvas.Height);
        // Every goal except erasing acts on the first stroke only.
        var stroke = cel.Strokes[0];
        // The centre is the pivot for scaling and turning, so the stroke grows or turns in place.
        var centre = TourChecker.CenterOf(stroke);
        switch (step.Goal)
        {
            // The goals that need a guide do nothing when the step has none.
            case TourGoal.Erased when step.Guide is { } box: EraseInside(cel, box, w, h); break;
            case TourGoal.MovedTo when step.Guide is { } drag:
                // Moves the centre onto the guide's second point. With X2 = 0.5 on a width of 1000
                // and the centre at 300, the shift is +200.
                Replace(cel, stroke, stroke.Transformed(Matrix3x2.CreateTranslation(
                    drag.X2 * w - centre.X, drag.Y2 * h - centre.Y))); break;
            case TourGoal.Grown: Replace(cel, stroke,
                stroke.Transformed(Matrix3x2.CreateScale(GrowBy, centre))); break;
            case TourGoal.Turned: Replace(cel, stroke,
                stroke.Transformed(Matrix3x2.CreateRotation(TurnBy, centre))); break;
            case TourGoal.PointAt when step.Guide is { } track:
                MoveNearestPoint(cel, stroke, track, w, h); break;
            case TourGoal.Thicker:
                Replace(cel, stroke, stroke.Derive(size: stroke.Size * ThickenBy)); break;
        }
    }

    /// <summary>
    /// Drops every point that falls inside the guide. A stroke whose points all lie outside is kept untouched; one that keeps at least two points is
    /// rebuilt from the points left; any other stroke is removed.
    /// </summary>
    private static void EraseInside(DrawingDocument cel, TourGuide box, float w, float h)
    {
        List<Stroke> kept = [];
        foreach (var stroke in cel.Strokes)
        {
            var points = stroke.Snapshot().Points;
            var outside = points.Where(p => !TourChecker.IsInside(p, box, w, h)).ToArray();
            // A stroke with nothing erased is kept as the same object. A stroke left with fewer
            // than two points is dropped.
            if (outside.Length == points.Count) kept.Add(stroke);
            else if (outside.Length >= 2) kept.Add(stroke.WithPoints(new PointSlice(outside, outside.Length)));
        }
        cel.ReplaceWith(kept);
    }

    /// <summary>
    /// Moves the stroke's point nearest the guide's first pair to the guide's second pair.
    /// </summary>
    private static void MoveNearestPoint(DrawingDocument cel, Stroke stroke, TourGuide drag, float w, float h)
    {
        // ToArray gives a private copy to edit, so the snapshot's points are not written to.
        var points = stroke.Snapshot().Points.ToArray();
        var from = new Vector2(drag.X1 * w, drag.Y1 * h);
        // The search starts at point 0. The strict comparison keeps the earlier point on a tie.
        var nearest = 0;
        for (var i = 1; i < points.Length; i++)
            if (Vector2.Distance(new Vector2(points[i].X, points[i].Y), from) <
                Vector2.Distance(new Vector2(points[nearest].X, points[nearest].Y), from)) nearest = i;
        points[nearest] = points[nearest] with { X = drag.X2 * w, Y = drag.Y2 * h };
        Replace(cel, stroke, stroke.WithPoints(new PointSlice(points, points.Length)));
    }

    private static void Replace(DrawingDocument cel, Stroke from, Stroke to) =>
        cel.ReplaceStrokes(new Dictionary<Stroke, Stroke> { [from] = to }, false);
}
