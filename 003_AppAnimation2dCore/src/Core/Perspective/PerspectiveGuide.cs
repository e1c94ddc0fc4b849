using System.Numerics;

namespace AppAnimation2d.Core.Perspective;

/// <summary>The user's declared perspective construction. Point 0 is the reference. For the fisheye kinds it is the center that <see cref="Horizon"/> and <see cref="Radius"/> orbit.</summary>
public sealed record PerspectiveGuide(PerspectiveKind Kind, Vector2[] Points, float Horizon = 0f, float Radius = 600f, float IsoAngle = 30f, PerspectiveBox? Box = null)
{
    /// <summary>The most points a construction holds. <see cref="WithPoint"/> stops adding at this count, and the infinite kind reads no more than this.</summary>
    public const int MaxPoints = 16;

    /// <returns>The line families this declaration implies, or none when the kind lacks the points it needs.</returns>
    public GuideFamily[] Families()
    {
        // Both directions turn with the horizon, so a tilted horizon tilts the level and plumb
        // families too.
        var level = Rotate(Vector2.UnitX, Horizon);
        var plumb = Rotate(Vector2.UnitY, Horizon);
        var pts = Points;

        // A converging kind short of its points yields no families. Isometric ignores the points,
        // and Infinite with no points yields none.
        return Kind switch
        {
            PerspectiveKind.OnePoint when pts.Length >= 1 =>
                [GuideFamily.Radial(pts[0]), GuideFamily.Parallel(level), GuideFamily.Parallel(plumb)],
            PerspectiveKind.TwoPoint when pts.Length >= 2 =>
                [GuideFamily.Radial(pts[0]), GuideFamily.Radial(pts[1]), GuideFamily.Parallel(plumb)],
            PerspectiveKind.ThreePoint when pts.Length >= 3 =>
                [GuideFamily.Radial(pts[0]), GuideFamily.Radial(pts[1]), GuideFamily.Radial(pts[2])],
            PerspectiveKind.Isometric => Isometric(level, plumb),
            PerspectiveKind.Infinite => [.. pts.Take(MaxPoints).Select(GuideFamily.Radial)],
            PerspectiveKind.Curvilinear4 when pts.Length >= 1 => Curvilinear(pts[0], level, plumb, withCenter: false),
            PerspectiveKind.Curvilinear5 when pts.Length >= 1 => Curvilinear(pts[0], level, plumb, withCenter: true),
            _ => [],
        };
    }

    /// <summary>Two parallel families tilted by the iso angle on either side of the level, plus the plumb. Nothing here converges.</summary>
    private GuideFamily[] Isometric(Vector2 level, Vector2 plumb)
    {
        var away = float.IsFinite(IsoAngle) ? IsoAngle : 30f; // NaN would pass through Math.Clamp.
        // Keeps the tilted families apart from the level and the plumb. An angle of 90 becomes 85.
        var angle = Math.Clamp(away, 5f, 85f);

        return
        [
            GuideFamily.Parallel(Rotate(level, -angle)),
            GuideFamily.Parallel(Rotate(-level, angle)),
            GuideFamily.Parallel(plumb),
        ];
    }

    /// <summary>Arc families through the ends of the level and the plumb at <see cref="Radius"/> from the center. The five-point kind adds a radial family at the center.</summary>
    private GuideFamily[] Curvilinear(Vector2 center, Vector2 level, Vector2 plumb, bool withCenter)
    {
        // A non-finite radius falls back to 600, and anything below 1, negatives included, becomes
        // 1. This keeps each arc's two ends apart.
        var reach = Math.Max(1f, float.IsFinite(Radius) ? Radius : 600f);
        GuideFamily[] lines =
        [
            GuideFamily.Arcs(center - level * reach, center + level * reach),
            GuideFamily.Arcs(center - plumb * reach, center + plumb * reach),
        ];

        return withCenter ? [.. lines, GuideFamily.Radial(center)] : lines;
    }

    /// <summary>The draggable handles. For the fisheye kinds they are the center, the two level tips, then the two plumb tips at <see cref="Radius"/>. Every other kind uses its points.</summary>
    public Vector2[] Handles()
        => Kind is PerspectiveKind.Curvilinear4 or PerspectiveKind.Curvilinear5 && Points.Length > 0
            ? [Points[0], Points[0] - Rotate(Vector2.UnitX, Horizon) * Radius, Points[0] + Rotate(Vector2.UnitX, Horizon) * Radius, Points[0] - Rotate(Vector2.UnitY, Horizon) * Radius, Points[0] + Rotate(Vector2.UnitY, Horizon) * Radius]
            : Points;

    /// <returns>A copy with a point appended, or this one when it already holds <see cref="MaxPoints"/>.</returns>
    public PerspectiveGuide WithPoint(Vector2 point) => Points.Length >= MaxPoints
        ? this
        : this with { Points = [.. Points, point] };

    /// <returns>A copy with the point at <paramref name="index"/> removed. The last remaining point is never removed.</returns>
    public PerspectiveGuide WithoutPoint(int index) => Points.Length <= 1 || (uint)index >= (uint)Points.Length
        ? this
        : this with { Points = [.. Points[..index], .. Points[(index + 1)..]] };

    /// <returns>The construction carried through a transform of the canvas. The points move with the matrix, and the horizon turns by its rotation. The radius scales by its area gain. The box's anchor, eye, size, focal length and roll follow the same way.</returns>
    public PerspectiveGuide Transformed(Matrix3x2 matrix)
    {
        // Returns this same instance, so callers can compare by reference to detect a no-op.
        if (matrix.IsIdentity)
            return this;

        // A fresh array, because a with-copy would otherwise share the original's points.
        var points = new Vector2[Points.Length];
        for (int i = 0; i < points.Length; i++)
            points[i] = Vector2.Transform(Points[i], matrix);

        // The angle of the matrix's transformed X axis. A 90° rotation has M11 = 0 and M12 = 1,
        // which gives 90.
        var degrees = MathF.Atan2(matrix.M12, matrix.M11) * 180f / MathF.PI;
        // The square root of the absolute determinant is the linear scale. A uniform scale of 2
        // has determinant 4 and gives 2. A mirror still gives a positive gain.
        var gain = MathF.Sqrt(MathF.Abs(matrix.M11 * matrix.M22 - matrix.M12 * matrix.M21));
        var box = Box is { } b ? b with
        {
            Anchor = Vector2.Transform(b.Anchor, matrix),
            Eye = Vector2.Transform(b.Eye, matrix),
            Size = b.Size * gain,
            Focal = b.Focal * gain,
            Roll = b.Roll + degrees,
        } : null;

        // A collapsing matrix leaves the radius as it was instead of shrinking it to zero.
        return this with { Points = points, Horizon = Horizon + degrees, Radius = Radius * (gain > 1e-4f ? gain : 1f), Box = box };
    }

    /// <returns><paramref name="v"/> turned by <paramref name="degrees"/> about the origin. The level and the plumb line are both built with it.</returns>
    public static Vector2 Rotate(Vector2 v, float degrees)
    {
        // Positive degrees turn from +X toward +Y. Rotate(UnitX, 90) gives (0, 1).
        var (sin, cos) = MathF.SinCos(degrees * MathF.PI / 180);
        return new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }

    /// <summary>A starting declaration for a page of the given size. Converging kinds place their points on a line at 45% of the height, beside and beyond the page. The fisheye kinds center on the page with a radius of 60% of its larger side.</summary>
    public static PerspectiveGuide Default(PerspectiveKind kind, float width, float height)
    {
        var center = new Vector2(width / 2, height / 2);
        // The horizon height. A 1000×800 page puts it at y = 360, and the two-point kinds place
        // points at x = -250 and x = 1250.
        var reach = height * 0.45f;

        // Isometric starts with no points. Every kind not listed falls to the fisheye default.
        return kind switch
        {
            PerspectiveKind.OnePoint => new PerspectiveGuide(kind, [new Vector2(center.X, reach)]),
            PerspectiveKind.TwoPoint => new PerspectiveGuide(kind, [new Vector2(-width * .25f, reach), new Vector2(width * 1.25f, reach)]),
            PerspectiveKind.ThreePoint => new PerspectiveGuide(kind, [new Vector2(-width * .25f, reach), new Vector2(width * 1.25f, reach), new Vector2(center.X, height * 2.2f)]),
            PerspectiveKind.Infinite => new PerspectiveGuide(kind, [new Vector2(-width * .25f, reach), new Vector2(width * 1.25f, reach)]),
            PerspectiveKind.Isometric => new PerspectiveGuide(kind, []),
            _ => new PerspectiveGuide(kind, [center], Radius: MathF.Max(width, height) * .6f),
        };
    }
}

/// <summary>Handle editing for a <see cref="PerspectiveGuide"/>: finding the handle under a point and applying the edit that moving one implies.</summary>
public static class PerspectiveHandles
{
    /// <summary>Moves the handle at <paramref name="index"/> to <paramref name="to"/> and returns the resulting declaration.</summary>
    public static PerspectiveGuide Move(PerspectiveGuide guide, int index, Vector2 to)
    {
        var handles = guide.Handles();
        // The index is checked against the handles, not the points, because the fisheye kinds
        // expose five handles over one point.
        if ((uint)index >= (uint)handles.Length || !float.IsFinite(to.X) || !float.IsFinite(to.Y))
            return guide;

        // Only the first two points of a two- or three-point guide stay paired on the horizon. A
        // third point moves freely.
        var next = guide.Kind switch
        {
            PerspectiveKind.TwoPoint or PerspectiveKind.ThreePoint when index < 2 && guide.Points.Length >= 2 => MoveOnHorizon(guide, index, to),
            PerspectiveKind.Curvilinear4 or PerspectiveKind.Curvilinear5 => MoveFisheye(guide, index, to),
            _ => guide with { Points = Replace(guide.Points, index, to) },
        };

        // A hand edit detaches the construction from any box that drove it.
        return next with { Box = null };
    }

    /// <summary>Moves the driving box's anchor and rebuilds the construction from it. Without a box, or for non-finite input, the guide is returned unchanged.</summary>
    public static PerspectiveGuide MoveBox(PerspectiveGuide guide, Vector2 to)
        => guide.Box is { } box && float.IsFinite(to.X) && float.IsFinite(to.Y) ? (box with { Anchor = to }).ToGuide() : guide;

    /// <summary>The dragged point goes where it is dropped. The other point moves by the drag's component across the horizon, so both stay on one level.</summary>
    private static PerspectiveGuide MoveOnHorizon(PerspectiveGuide guide, int index, Vector2 to)
    {
        // A clone, since with-copies share the array with the original guide.
        var points = (Vector2[])guide.Points.Clone();
        // Perpendicular to the horizon, so only the drag's component across it is passed on.
        var along = PerspectiveGuide.Rotate(Vector2.UnitY, guide.Horizon);
        // The index here is 0 or 1, so this picks the partner point.
        var other = 1 - index;

        // This must run before the next line, because it measures the drag from the old position.
        // With horizon 0, dragging point 0 from (0,360) to (10,400) moves the other point down by
        // 40.
        points[other] += along * Vector2.Dot(to - points[index], along);
        points[index] = to;
        return guide with { Points = points };
    }

    /// <summary>Handle 0 moves the center. The level tips set the radius and turn the horizon toward the grab. The plumb tips set only the radius. The radius never drops below 8.</summary>
    private static PerspectiveGuide MoveFisheye(PerspectiveGuide guide, int index, Vector2 to)
    {
        var center = guide.Points[0];
        if (index == 0)
            return guide with { Points = Replace(guide.Points, 0, to) };

        var grab = MathF.Max(8f, Vector2.Distance(center, to));
        // Handles 3 and 4 are the plumb tips.
        if (index > 2)
            return guide with { Radius = grab };

        var along = index == 2 ? to - center : center - to; // the handle's own axis, so either end follows the direction of its reach.
        // Grabbing the right tip at center + (0,100) sets the horizon to 90°.
        return guide with { Radius = grab, Horizon = MathF.Atan2(along.Y, along.X) * 180 / MathF.PI };
    }

    private static Vector2[] Replace(Vector2[] points, int index, Vector2 value)
    {
        var next = (Vector2[])points.Clone();
        next[index] = value;
        return next;
    }

    /// <returns>The nearest handle within <paramref name="reach"/>, where a later handle wins a tie, or -1 when nothing is close enough.</returns>
    public static int Find(PerspectiveGuide guide, Vector2 p, float reach)
    {
        var handles = guide.Handles();
        var best = -1;
        // Starting at reach admits only handles within it. A negative or NaN reach always gives
        // -1.
        var bestDistance = reach;

        for (int i = 0; i < handles.Length; i++)
        {
            var distance = Vector2.Distance(handles[i], p);
            // With <= a tie goes to the later handle, so the fisheye tips win over the center when
            // they coincide.
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }
}
