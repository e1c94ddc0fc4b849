using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Bends a background around its own vertical axis — a paper window that
/// swings, or a landscape wrapping onto a cylinder and back.
///
/// At 0° every point is its rest position to the last bit, so an unturned
/// background is left exactly as it was.
///
/// Everything is computed about the lattice's own centre and then shifted
/// onto it, so the image never drifts while it turns.
/// </summary>
public static class BackgroundTurn
{
    public const int Columns = 8;

    public const int Rows = 4;

    /// <summary>How far it may turn each way, in degrees.</summary>
    public const float MaxAngle = 75f;

    const int MaxSteps = 6;

    const float DegreesPerStep = 12f;

    /// <summary>
    /// One step per <see cref="DegreesPerStep"/> of turn, at least one and at
    /// most <see cref="MaxSteps"/>.
    /// </summary>
    public static int StepsFor(float degrees) =>
        Math.Clamp((int)MathF.Ceiling(MathF.Abs(degrees) / DegreesPerStep), 1, MaxSteps);

    public static RigPose PoseAt(LatticeSpec lattice, TurnShape shape, float degrees)
    {
        var deltas = new Vector2[lattice.Columns * lattice.Rows];
        var centre = lattice.Origin + lattice.Size / 2f;
        // The width is floored at 1, so the radius below is never zero.
        float span = MathF.Max(lattice.Size.X, 1f);
        // At this radius the width wraps over half the circumference: the edges at ±span/2 sit at
        // ±90° around the cylinder.
        float radius = span / MathF.PI;
        float radians = degrees * MathF.PI / 180f;

        for (int row = 0; row < lattice.Rows; row++)
        {
            for (int column = 0; column < lattice.Columns; column++)
            {
                // The lattice needs at least two columns and two rows; with one, these divisions
                // produce non-finite positions.
                var rest = lattice.Origin + new Vector2(
                    lattice.Size.X * column / (lattice.Columns - 1),
                    lattice.Size.Y * row / (lattice.Rows - 1));

                var local = rest - centre;
                var turned = shape == TurnShape.Plane
                    ? OnPlane(local, radians, span)
                    : OnCylinder(local, radians, span, radius)
                        - OnCylinder(local, 0f, span, radius);

                // Deltas are stored row-major. A plane turn is converted to a delta here, while
                // the cylinder difference is already one.
                deltas[row * lattice.Columns + column] = shape == TurnShape.Plane
                    ? turned - local
                    : turned;
            }
        }

        return new RigPose(deltas);
    }

    // A flat panel turning about its vertical axis, seen in perspective: the
    // side turning away narrows and shrinks toward the vanishing point.
    static Vector2 OnPlane(Vector2 at, float angle, float focal)
    {
        var (sin, cos) = MathF.SinCos(angle);
        // Within MaxAngle, |x·sin| ≤ 0.5·span·0.97, so the denominator stays above half the focal
        // length.
        float depth = focal / (focal + at.X * sin);
        // At angle 0, sin is exactly 0 and cos exactly 1, so the point comes back unchanged.
        return new Vector2(at.X * cos, at.Y) * depth;
    }

    // The landscape wrapped onto a cylinder: X maps to an angle around it, and
    // what turns away at the side is pulled in by perspective. PoseAt subtracts
    // the unturned wrap, so angle 0 moves nothing.
    static Vector2 OnCylinder(Vector2 at, float angle, float focal, float radius)
    {
        var (sin, cos) = MathF.SinCos(at.X / radius + angle);
        // 1 − cos lies in [0, 2], so the denominator is never below the focal length.
        float depth = focal / (focal + radius * (1f - cos));
        return new Vector2(radius * sin, at.Y) * depth;
    }
}
