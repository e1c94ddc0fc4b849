using System.Numerics;

namespace AppAnimation2d.Core.Perspective;

/// <summary>
/// One family of guides — every curve the family can produce is defined,
/// and a point selects the one that passes through it.
///
/// <list type="bullet">
/// <item><b>Radial</b> — every line through one vanishing point, i.e.
///   a pencil.</item>
/// <item><b>Parallel</b> — every line with one direction, i.e. the
///   family of a vanishing point at infinity.</item>
/// <item><b>Arcs</b> — the circle through two fixed points and the
///   point the user places.</item>
/// </list>
/// </summary>
public readonly record struct GuideFamily(
    FamilyKind Kind,
    Vector2 A,
    Vector2 B)
{
    /// <summary>
    /// This value does double duty: it is a squared-distance threshold for the radial case and a
    /// relative threshold on the collinearity determinant.
    /// </summary>
    private const float Degenerate = 1e-3f;

    /// <summary>
    /// Every line through `vanishingPoint`.
    /// </summary>
    public static GuideFamily Radial(Vector2 vanishingPoint) =>
        new(FamilyKind.Radial, vanishingPoint, Vector2.Zero);

    /// <summary>
    /// Every line whose direction is `direction`.
    /// </summary>
    public static GuideFamily Parallel(Vector2 direction) =>
        new(FamilyKind.Parallel, Vector2.Zero, Vector2.Normalize(direction));

    /// <summary>
    /// The circle through `a`, through `b`, and through the point the
    /// user supplies.
    /// </summary>
    public static GuideFamily Arcs(Vector2 a, Vector2 b) =>
        new(FamilyKind.Arcs, a, b);

    /// <summary>
    /// The curve of this family that passes through `p`.
    ///
    /// Null when no curve of the family reaches `p`: a point at the
    /// vanishing point of a radial family, which every line of that
    /// family passes through and therefore no single line of it
    /// chooses, or an arc family whose two fixed points coincide with
    /// a point collinear to them.
    /// </summary>
    public GuideCurve? Through(Vector2 p)
    {
        switch (Kind)
        {
            case FamilyKind.Radial:
            {
                var offset = p - A;
                // This is compared against a squared length, so points within about 0.03 px of the
                // vanishing point, the square root of 1e-3, choose no line.
                return offset.LengthSquared() < Degenerate ? null : GuideCurve.Line(A, offset);
            }
            case FamilyKind.Parallel:
                // B was normalized by Parallel, and the line runs through p itself, so every p
                // yields a line.
                return GuideCurve.Line(p, B);
        }

        // Three collinear points have no circle through them; the line
        // through the two fixed points stands in, unless they coincide.
        var circle = Circumcircle(A, B, p);
        if (circle.HasValue)
        {
            return circle;
        }
        return B != A ? GuideCurve.Line(A, B - A) : null;
    }

    /// <summary>
    /// The circle through three points, or null when the points are
    /// collinear and no such circle exists.
    /// </summary>
    private static GuideCurve? Circumcircle(Vector2 a, Vector2 b, Vector2 c)
    {
        // This is four times the signed area of triangle abc. It is zero exactly when the three
        // points are collinear.
        var denominator =
            2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        // The threshold grows with the squared spread of the points, so the collinearity test is
        // relative to size. The floor of 1 keeps it absolute for tiny triangles. Points 100 px
        // apart give scale 10000 and a threshold of 10.
        var scale = MathF.Max(1f,
            MathF.Max((b - a).LengthSquared(), (c - a).LengthSquared()));

        if (MathF.Abs(denominator) < Degenerate * scale)
        {
            return null;
        }

        var a2 = a.LengthSquared();
        var b2 = b.LengthSquared();
        var c2 = c.LengthSquared();
        // The circumcentre formula uses each point's squared distance from the origin. It shares
        // the denominator already checked above.
        var center = new Vector2(
            (a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / denominator,
            (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / denominator);

        // All three points are equidistant from the centre, so measuring to a gives the radius.
        return GuideCurve.Circle(center, Vector2.Distance(center, a));
    }
}
