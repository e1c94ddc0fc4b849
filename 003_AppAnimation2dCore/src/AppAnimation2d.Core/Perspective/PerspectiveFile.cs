using System.Numerics;

namespace AppAnimation2d.Core.Perspective;

/// <summary>One point, persisted.</summary>
public sealed record PerspectivePointData(float X, float Y);

/// <summary>The box's placement values — see <see cref="PerspectiveBox"/> for what each one means.</summary>
public sealed record PerspectiveBoxData(
    float AnchorX, float AnchorY, float EyeX, float EyeY,
    float Size, float Yaw, float Pitch, float Roll,
    float Focal, bool Fisheye, bool FollowsCamera = false
) {
    public static PerspectiveBoxData From(PerspectiveBox b) => new(
        b.Anchor.X, b.Anchor.Y, b.Eye.X, b.Eye.Y,
        b.Size, b.Yaw, b.Pitch, b.Roll, b.Focal, b.Fisheye, b.FollowsCamera);

    /// <summary>Null when the stored floats are not even finite — let the caller fall back to the centred default.</summary>
    public PerspectiveBox? ToBox()
    {
        // Only anchor and eye are checked here. The other values go to Normalized() unchecked.
        if (!float.IsFinite(AnchorX) || !float.IsFinite(AnchorY) ||
            !float.IsFinite(EyeX) || !float.IsFinite(EyeY)) return null;

        return new PerspectiveBox(
            new Vector2(AnchorX, AnchorY), new Vector2(EyeX, EyeY),
            Size, Yaw, Pitch, Roll, Focal, Fisheye, FollowsCamera).Normalized();
    }
}

/// <summary>
/// On-disk form of the guide. Plain values only, so a reader written without .NET still parses it.
/// </summary>
public sealed record PerspectiveFile(
    PerspectiveKind Kind,
    PerspectivePointData[] Points,
    float Horizon,
    float Radius,
    float IsoAngle,
    PerspectiveLook Look,
    PerspectiveBoxData? Box = null
) {
    public static PerspectiveFile From(PerspectiveGuide guide, PerspectiveLook look) => new(
        guide.Kind,
        guide.Points.Select(p => new PerspectivePointData(p.X, p.Y)).ToArray(),
        guide.Horizon, guide.Radius, guide.IsoAngle, look,
        guide.Box is { } b ? PerspectiveBoxData.From(b) : null);

    /// <summary>
    /// Rebuilds the guide. Non-finite points are skipped and points past the cap are dropped rather
    /// than refused, so a file written by a build with a higher cap still opens.
    /// </summary>
    public PerspectiveGuide? ToGuide()
    {
        // The file can carry any integer for Kind, so an undefined value refuses the whole guide
        // rather than guessing a kind.
        if (!Enum.IsDefined(Kind)) return null;

        // Points can be null after deserialising. The finite filter runs before Take, so bad
        // points never use up any of the 16 slots.
        var points = (Points ?? [])
            .Where(p => float.IsFinite(p.X) && float.IsFinite(p.Y))
            .Take(16)
            .Select(p => new Vector2(p.X, p.Y))
            .ToArray();

        // Non-finite values take defaults and finite ones are clamped. For example, Radius 0.5
        // becomes 1, NaN becomes 600, and IsoAngle 90 becomes 85.
        return new PerspectiveGuide(
            Kind, points,
            float.IsFinite(Horizon) ? Horizon : 0f,
            float.IsFinite(Radius) ? Math.Clamp(Radius, 1f, 100000f) : 600f,
            float.IsFinite(IsoAngle) ? Math.Clamp(IsoAngle, 5f, 85f) : 30f,
            Box?.ToBox());
    }
}
