using System.Numerics;

namespace AppAnimation2d.Core.Perspective;

/// <summary>A 3D reading of perspective. <see cref="Yaw"/>, <see cref="Pitch"/> and <see cref="Roll"/> turn the world axes, given in degrees. A lens of <see cref="Focal"/> length then projects them about <see cref="Center"/>. An axis lying nearly in the picture plane projects to a parallel family. Any other axis projects to a radial family at its vanishing point.</summary>
/// <remarks>The render path only needs <see cref="ToGuide"/>, which turns the camera into the equivalent hand-made construction.</remarks>
public readonly record struct PerspectiveCamera(float Yaw, float Pitch, float Roll, float Focal, Vector2 Center) : IEquatable<PerspectiveCamera>
{
    /// <summary>Turns about the vertical. Zero is the frontal view.</summary>
    public float Yaw { get; init; } = Yaw;

    /// <summary>Tips the top toward or away from the eye.</summary>
    public float Pitch { get; init; } = Pitch;

    /// <summary>The in-plane spin.</summary>
    public float Roll { get; init; } = Roll;

    /// <summary>The eye's focal length in the same pixels as the canvas. A vanishing point sits at <c>Center + focal · direction / depth</c>.</summary>
    public float Focal { get; init; } = Focal;

    /// <summary>The picture plane's center, where the axis from the lens strikes it.</summary>
    public Vector2 Center { get; init; } = Center;

    /// <summary>
    /// Below this, a rotated unit axis counts as lying in the picture plane. Project uses it as the
    /// least depth that still projects.
    /// </summary>
    private const float Infinite = 0.0001f;
    /// <summary>
    /// Scales the focal length to place a far point along a parallel X family. A focal of 800 puts
    /// it 800,000 px from the center.
    /// </summary>
    private const float FarAway = 1000f;

    /// <returns>The rotation, exposed so a host can apply it to anything it draws in this space.</returns>
    public Matrix4x4 Rotation
        => Matrix4x4.CreateFromYawPitchRoll(Yaw * MathF.PI / 180, Pitch * MathF.PI / 180, Roll * MathF.PI / 180);

    /// <summary>Projects a world axis and classifies it. An axis nearly parallel to the picture plane has no finite vanishing point, so it yields a parallel family along its direction. Any other axis yields a radial family at its own vanishing point.</summary>
    /// <param name="axis">A world-space direction, e.g. <c>Vector3.UnitX</c>.</param>
    /// <returns>The family the lines of that axis belong to.</returns>
    public GuideFamily FamilyOf(Vector3 axis)
    {
        // The rotation has no translation, so a unit axis stays unit length and only its direction
        // changes.
        var projected = Vector3.TransformNormal(axis, Rotation);

        // Screen Y points down where the world frame's points up.
        var toward = new Vector2(projected.X, -projected.Y);

        // Dividing by a depth this close to zero would throw the point toward infinity.
        if (MathF.Abs(projected.Z) < Infinite)
            return GuideFamily.Parallel(toward);

        // f · toward / depth: the direction alone fixes the point.
        return GuideFamily.Radial(Center + toward * (Focal / projected.Z));
    }

    /// <returns>The equivalent hand-made construction, so the rest of the editor does not care which one is driving the ruler.</returns>
    public PerspectiveGuide ToGuide()
    {
        // Keep the order X, Y, Z. The check below reads index 0 as the X axis.
        var families = (GuideFamily[])[
            FamilyOf(Vector3.UnitX),
            FamilyOf(Vector3.UnitY),
            FamilyOf(Vector3.UnitZ)
        ];

        // Only radial families survive, still in X, Y, Z order.
        var converging = families.Where(f => f.Kind == FamilyKind.Radial).Select(f => f.A).ToArray();

        // Adding a far point for a parallel X axis when Y and Z both converge gives three points,
        // so this case maps to ThreePoint.
        if (converging.Length == 2 && families[0].Kind == FamilyKind.Parallel)
            converging = [.. converging, Center + families[0].B * Focal * FarAway];

        // Zero or one converging axis reads as one-point. With none, the center becomes the single
        // point.
        var points = converging.Length switch
        {
            <= 1 => PerspectiveKind.OnePoint,
            2 => PerspectiveKind.TwoPoint,
            _ => PerspectiveKind.ThreePoint,
        };

        // Roll becomes the construction's horizon angle.
        return new PerspectiveGuide(points, converging.Length == 0 ? [Center] : converging, Roll);
    }

    /// <returns>Where a world point lands on the page, or nothing when it is not in front of the eye.</returns>
    public Vector2? Project(Vector3 point)
    {
        var depth = Vector3.Transform(point, Rotation);

        // Points at or behind the eye give null rather than a mirrored or unbounded position.
        return depth.Z > Infinite ? Center + new Vector2(depth.X, -depth.Y) * (Focal / depth.Z) : null;
    }
}
