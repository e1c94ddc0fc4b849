using System.Numerics;

namespace AppAnimation2d.Core.Perspective;

/// <summary>
/// One curve in a perspective family. Two kinds:
///
/// <list type="bullet">
/// <item><b>Line</b> — a straight guide through <see cref="Origin"/>
///   along <see cref="Direction"/>.</item>
/// <item><b>Circle</b> — an arc guide, centre <see cref="Origin"/>
///   and radius <see cref="Radius"/>.</item>
/// </list>
///
/// Construct through the factories so the invariants hold.
/// </summary>
public readonly record struct GuideCurve(
    bool IsCircle,
    Vector2 Origin,
    Vector2 Direction,
    float Radius)
{
    /// <summary>
    /// A straight guide through `origin` along `direction`.
    /// </summary>
    public static GuideCurve Line(Vector2 origin, Vector2 direction) =>
        new(false, origin, Vector2.Normalize(direction), 0);

    /// <summary>
    /// A circular guide.
    /// </summary>
    public static GuideCurve Circle(Vector2 center, float radius) =>
        new(true, center, Vector2.Zero, radius);

    /// <summary>
    /// The point of this curve nearest to `p`.
    ///
    /// For a line that is the foot of the perpendicular; for a circle
    /// it is the point on the boundary along the ray from the centre.
    /// When `p` <em>is</em> the centre every point of the boundary is
    /// equally near, and the one to the right of the centre is returned.
    /// </summary>
    public Vector2 Project(Vector2 p)
    {
        // Direction is unit length when built through Line, so the dot product is the distance
        // along the line and no division is needed. For example, origin (0,0), direction (1,0) and
        // p (3,4) give (3,0).
        if (!IsCircle)
        {
            return Origin + Direction * Vector2.Dot(p - Origin, Direction);
        }

        var offset = p - Origin;
        var length = offset.Length();
        // Within 1e-6 of the centre there is no usable ray, and scaling by Radius / length would
        // blow up to infinity or NaN.
        return length < 1e-6f
            ? Origin + new Vector2(Radius, 0)
            : Origin + offset * (Radius / length);
    }

    /// <summary>
    /// The direction a grid line follows at `p`.
    ///
    /// A tangent — that is exactly what makes an arc guide draw a
    /// curve through its points instead of a chord across them.
    /// </summary>
    public Vector2 Tangent(Vector2 p)
    {
        if (!IsCircle)
        {
            return Direction;
        }

        var radial = p - Origin;
        // Normalizing a zero radial would give NaN, so the centre falls back to UnitX. Otherwise
        // the radial is turned a quarter turn counter-clockwise, (x, y) to (-y, x), which is
        // perpendicular to it.
        return radial.LengthSquared() < 1e-12f
            ? Vector2.UnitX
            : Vector2.Normalize(new Vector2(-radial.Y, radial.X));
    }
}
