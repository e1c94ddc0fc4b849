using System.Numerics;

namespace AppAnimation2d.Core.Perspective;

/// <summary>Shapes a straight drag to the construction. The guide curve chosen for the drag pulls the stroke's end onto it. On a circular guide at full strength, the stroke follows the arc.</summary>
public static class PerspectiveLine
{
    /// <returns><c>[start, end]</c> when no guide fits. Below full strength or on a straight guide, the end is pulled toward its projection on the guide by <paramref name="strength"/>, clamped to 0..1. At full strength on a circular guide, the result is an arc from <paramref name="start"/> to that projection.</returns>
    public static Vector2[] Build(PerspectiveGuide guide, Vector2 start, Vector2 end, float strength, float segment)
    {
        // With no guide curve for this start and direction, the drag stays a plain segment.
        if (PerspectiveSnapper.CurveFor(guide.Families(), start, end - start) is not { } curve)
            return [start, end];

        strength = Math.Clamp(strength, 0f, 1f);
        var snapped = curve.Project(end);

        // A strength of 0.5 puts the end halfway between the drop point and its projection.
        if (!curve.IsCircle || strength < 1f)
            return [start, Vector2.Lerp(end, snapped, strength)];

        // The floor of 0.5 keeps the vertex count bounded before its own clamp.
        return Arc(curve, start, snapped, Math.Max(0.5f, segment));
    }

    /// <returns>Vertices along the circle from <paramref name="from"/> to <paramref name="to"/> the shorter way round. There is about one vertex per <paramref name="segment"/> of length, at most 512. The ends are exactly the given points.</returns>
    private static Vector2[] Arc(GuideCurve circle, Vector2 from, Vector2 to, float segment)
    {
        var startAngle = MathF.Atan2(from.Y - circle.Origin.Y, from.X - circle.Origin.X);
        var sweep = MathF.Atan2(to.Y - circle.Origin.Y, to.X - circle.Origin.X) - startAngle;

        // This folds the sweep into -π..π so the arc takes the shorter way. Going from 350° to 10°
        // gives +20° instead of -340°.
        if (sweep > MathF.PI)
            sweep -= MathF.Tau;
        if (sweep < -MathF.PI)
            sweep += MathF.Tau;

        // A quarter turn on a radius of 200 with a segment of 4 gives ceil(78.5), which is 79
        // segments.
        var count = Math.Clamp((int)MathF.Ceiling(MathF.Abs(sweep) * circle.Radius / segment), 1, 512);
        var vertices = new Vector2[count + 1];

        for (int i = 0; i <= count; i++)
        {
            var angle = startAngle + sweep * i / count;
            vertices[i] = circle.Origin + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * circle.Radius;
        }

        // Pins the ends exactly. The start may lie off the circle, and the trig would drift
        // slightly anyway.
        vertices[0] = from;
        vertices[^1] = to;
        return vertices;
    }
}
