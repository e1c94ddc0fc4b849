using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Edits how wide a stroke is, in one click and like Affinity: each point has its own width, and a
/// pull reshapes the outline around the point you grabbed.
///
/// The width is carried by StrokePoint.Pressure, which StrokeOutline.WidthAt already reads, so a
/// width edit needs no new field on the stroke.
/// </summary>
public static class WidthEdit
{
    /// <summary>
    /// Only for a filled stroke whose edge the extruder draws. A fill without its outline is nothing
    /// to edit, an eraser is not drawn so a width on it would be silent, and a stroke of fewer than
    /// two points has no cross-section to change.
    /// </summary>
    public static bool CanEdit(Stroke stroke) =>
        !stroke.IsEraser && stroke.Count >= 2 && (!stroke.Fill || stroke.Outline);

    /// <summary>
    /// The outline is the path offset by the cross-section, so the normal is where the width belongs.
    /// The path is the one StrokeOutline extrudes, because the grab has to land on that outline and
    /// not on a straight between the handful of nodes.
    /// </summary>
    public static (float Width, float Along, Vector2 At, Vector2 Normal) Probe(StrokeSnapshot stroke, Vector2 at)
    {
        var path = PathEdit.Dense(stroke);
        var hit = PathEdit.Nearest(path, stroke.Closed, at);
        var a = path[hit.Segment];
        // For a closed stroke the last segment wraps back to the first node.
        var b = path[(hit.Segment + 1) % path.Length];
        var width = Lerp(StrokeOutline.WidthAt(stroke, a), StrokeOutline.WidthAt(stroke, b), hit.T);
        var tangent = At(b) - At(a);
        // The normal is the tangent turned a quarter turn; a zero-length segment has no direction,
        // so UnitY stands in rather than normalising a zero vector.
        var normal = tangent.LengthSquared() < 1e-12f ? Vector2.UnitY : Vector2.Normalize(new Vector2(-tangent.Y, tangent.X));

        // The arc length runs to the segment's start plus its fraction: a segment starting at 40
        // and 10 long, hit at T 0.3, gives 43.
        return (width, Along(path, hit.Segment) + Vector2.Distance(At(a), At(b)) * hit.T, hit.At, normal);
    }

    /// <summary>
    /// A width edit leaves many nodes behind. An open stroke is refit to a handful of editable
    /// handles afterwards; a closed one is kept as edited.
    /// </summary>
    public static Stroke Finish(Stroke edited, float fitTolerance, float cornerSpan) =>
        !edited.Closed ? StrokeFinish.Simplify(edited, true, fitTolerance, cornerSpan) : edited;

    /// <summary>
    /// A width Size at least as wide as the pull, taken here rather than clamped afterwards:
    /// StrokeOutline scales every Pressure by Size / maxPressure, so reducing a wide point is
    /// divided back out whenever Size is already larger and would silently do nothing.
    /// Points are normalised into [0,1], so the reassignment cannot change the peak's width.
    /// </summary>
    public readonly record struct Result(StrokePoint[] Points, float Size);

    /// <summary>
    /// Shifts the width around one node with a smooth falloff, and re-normalises over the difference
    /// so the shift is unambiguous: a per-node width cannot say whether the stroke is fatter or the
    /// point is, because only the ratio to Size matters.
    ///
    /// The falloff spreads over the dense path rather than the packed nodes, so a body drawn with
    /// nodes packed into its bends gets one bulge instead of one per node. The stroke is densified
    /// at a sixteenth of the reach first.
    /// </summary>
    public static Result Apply(StrokeSnapshot stroke, float along, float width, float reach)
    {
        // The step never drops below one unit, so a tiny reach cannot blow up the point count. A
        // reach of 80 gives steps of 5.
        var path = Subdivided(PathEdit.Dense(stroke), stroke.Closed, MathF.Max(1f, reach / 16f));
        var last = Along(path, path.Length - 1);
        var widths = new float[path.Length];
        for (var i = 0; i < path.Length; i++)
        {
            widths[i] = StrokeOutline.WidthAt(stroke, path[i]);
        }

        // A closed stroke is kept between a quarter of its narrowest width and four times its
        // widest; an open one only keeps a floor.
        var minimum = stroke.Closed ? Min(widths) / 4f : 0.5f;
        var maximum = stroke.Closed ? Max(widths) * 4f : float.MaxValue;

        // This is the current width at the grab, measured on the stroke as it is, so offset is the
        // change that lands the grabbed point on the requested width.
        var at = Probe(stroke, At(PointAt(path, along))).Width;
        var offset = MathF.Max(0.5f, width) - at;
        var distance = 0f;
        for (var i = 0; i < path.Length; i++)
        {
            if (i > 0)
            {
                distance += Vector2.Distance(At(path[i - 1]), At(path[i]));
            }

            // This is the distance along the path from the grab to this point.
            var across = MathF.Abs(distance - along);
            if (stroke.Closed)
            {
                // On a closed stroke the shorter way round counts. With a length of 100 and a grab
                // at 5, a point at 95 is 10 away, not 90.
                across = MathF.Min(across, last - across);
            }

            // The floor is never below 0.5, even when a quarter of a closed stroke's narrowest
            // width is smaller.
            widths[i] = Math.Clamp(widths[i] + offset * Falloff(across, reach), MathF.Max(0.5f, minimum), maximum);
        }

        // The outline is built to Size times the largest pressure, so those tops are what bound it
        // rather than any floor of Size; a floor there would round a tapered ribbon off again.
        var size = Max(widths);
        for (var i = 0; i < path.Length; i++)
        {
            // The ratio width/size runs from 0.25 to 1 and maps to pressures 0 to 1. The peak gets
            // exactly 1, half the peak gets 0.333, and anything under a quarter clamps to 0.
            path[i].Pressure = Math.Clamp((widths[i] / size - 0.25f) / 0.75f, 0f, 1f);
        }

        return new Result(path, size);
    }

    /// <summary>
    /// Splits every span into steps no longer than <paramref name="step"/> and ends on the last node
    /// of the stroke or, for a closed stroke, on its first node again.
    /// </summary>
    private static StrokePoint[] Subdivided(StrokePoint[] path, bool closed, float step)
    {
        // A closed stroke of more than two nodes also gets the span from the last node back to the
        // first; two nodes are treated as open.
        var packed = closed && path.Length > 2 ? path.Length : path.Length - 1;
        var points = new List<StrokePoint>(path.Length * 2);
        for (var i = 0; i < packed; i++)
        {
            var from = path[i];
            var to = path[(i + 1) % path.Length];
            // There is always at least one step, so a zero-length span still emits its node. A
            // span of 10 at step 4 gives 3 steps.
            var steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(At(from), At(to)) / step));
            for (var j = 0; j < steps; j++)
            {
                // Because j stops short of steps, t never reaches 1. The span's end node comes
                // from the next span, or from the final add.
                var t = (float)j / steps;
                points.Add(@from with
                {
                    X = Lerp(from.X, to.X, t),
                    Y = Lerp(from.Y, to.Y, t),
                    Pressure = Lerp(from.Pressure, to.Pressure, t),
                });
            }
        }

        points.Add(closed && path.Length > 2 ? path[0] : path[path.Length - 1]);
        return [.. points];
    }

    private static float Falloff(float distance, float reach)
    {
        if (distance >= reach)
        {
            return 0f;
        }

        var x = 1f - distance / reach;
        // Smoothstep is 1 at the grab and 0 at reach, and flat at both ends so the bulge has no
        // kink. At half the reach it gives 0.5.
        return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Past the end of the path this returns the last node. Any fields other than X and Y come from
    /// the earlier node of the span.
    /// </summary>
    private static StrokePoint PointAt(StrokePoint[] path, float along)
    {
        var acc = 0f;
        for (var i = 1; i < path.Length; i++)
        {
            var span = Vector2.Distance(At(path[i - 1]), At(path[i]));
            if (acc + span < along)
            {
                acc += span;
                continue;
            }

            // A zero-length span returns its node rather than dividing by zero.
            if (span <= 0f)
            {
                return path[i];
            }

            var result = path[i - 1];
            result.X = Lerp(path[i - 1].X, path[i].X, (along - acc) / span);
            result.Y = Lerp(path[i - 1].Y, path[i].Y, (along - acc) / span);
            return result;
        }

        return path[path.Length - 1];
    }

    /// <summary>
    /// upTo is an inclusive node index; 0 gives 0.
    /// </summary>
    private static float Along(StrokePoint[] path, int upTo)
    {
        var total = 0f;
        for (var i = 1; i <= upTo; i++)
        {
            total += Vector2.Distance(At(path[i - 1]), At(path[i]));
        }

        return total;
    }

    private static float Min(float[] values)
    {
        var result = float.MaxValue;
        foreach (var value in values)
        {
            result = MathF.Min(result, value);
        }

        return result;
    }

    private static float Max(float[] values)
    {
        // This starts at 0, so an empty or all-negative array yields 0. Min yields float.MaxValue
        // on empty.
        var result = 0f;
        foreach (var value in values)
        {
            result = MathF.Max(result, value);
        }

        return result;
    }

    private static float Lerp(float a, float b, float t) => a + ((b - a) * t);

    private static Vector2 At(StrokePoint p) => new(p.X, p.Y);
}
