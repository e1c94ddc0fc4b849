using System.Numerics;

namespace AppAnimation2d.Core.Perspective;

/// <summary>
/// A perspective specified as the box is <em>seen</em>, because that is
/// how anyone thinks about one.
///
/// A few numbers fully determine the eight corners the user actually
/// judges the result by: where the face <c>anchor</c> sits, where the
/// <c>eye</c> sits, how big the box is, which way it leans and the
/// focal length. Everything else on this type is derived.
///
/// <para><see cref="Camera"/> is the <see cref="PerspectiveCamera"/>
/// this box is seen through.</para>
/// </summary>
public sealed record PerspectiveBox(
    Vector2 Anchor,
    Vector2 Eye,
    float Size,
    float Yaw,
    float Pitch,
    float Roll,
    float Focal,
    bool Fisheye = false,
    bool FollowsCamera = false)
{
    /// <summary>The steepest yaw <see cref="Normalized"/> allows — 89°.</summary>
    public const float MaxYaw = 89;

    /// <summary>The steepest pitch <see cref="Normalized"/> allows — 80°.</summary>
    public const float MaxPitch = 80;

    /// <summary>The shortest focal <see cref="Normalized"/> allows.</summary>
    public const float MinFocal = 150;

    /// <summary>The longest focal <see cref="Normalized"/> allows.</summary>
    public const float MaxFocal = 20000;

    /// <summary>
    /// The twelve edges of the box, as pairs of corner indices into
    /// <see cref="Corners"/>.
    /// </summary>
    public static readonly (int, int)[] Edges =
    [
        (0, 1), (1, 3), (3, 2), (2, 0),
        (4, 5), (5, 7), (7, 6), (6, 4),
        (0, 4), (1, 5), (2, 6), (3, 7),
    ];

    /// <summary>
    /// Where the face's centre sits in the image, in pixels.
    ///
    /// This is not a UI anchor — it is a SOLVING input: the box is
    /// placed so that its centre projects onto this point.
    /// </summary>
    public Vector2 Anchor { get; init; } = Anchor;

    /// <summary>
    /// Where the viewer is, in pixels.
    ///
    /// Together with <c>anchor</c> this places the box along the sight
    /// line.
    /// </summary>
    public Vector2 Eye { get; init; } = Eye;

    /// <summary>
    /// Edge length of the box, in pixels.
    ///
    /// Kept below nine tenths of <c>focal</c> by <see cref="Normalized"/>.
    /// </summary>
    public float Size { get; init; } = Size;

    /// <summary>Rotation about the vertical axis, in degrees.
    /// Kept within ±<see cref="MaxYaw"/> by <see cref="Normalized"/>.</summary>
    public float Yaw { get; init; } = Yaw;

    /// <summary>Rotation about the horizontal axis, in degrees.
    /// Kept within ±<see cref="MaxPitch"/> by <see cref="Normalized"/>.</summary>
    public float Pitch { get; init; } = Pitch;

    /// <summary>In-plane rotation, in degrees. Spinning about the sight
    /// line, so it is visible even head-on.</summary>
    public float Roll { get; init; } = Roll;

    /// <summary>Focal length, in pixels. Kept between
    /// <see cref="MinFocal"/> and <see cref="MaxFocal"/> by
    /// <see cref="Normalized"/>.</summary>
    public float Focal { get; init; } = Focal;

    /// <summary>
    /// Whether the result is a curvilinear guide rather than a
    /// rectilinear one.
    ///
    /// A flag rather than a third mode because the <em>shape</em> is what
    /// the user typed; the mathematics is chosen by how that shape then
    /// renders.
    /// </summary>
    public bool Fisheye { get; init; } = Fisheye;

    /// <summary>
    /// Whether the solve is driven by the VIEWPORT rather than a pixel
    /// pick, so the perspective follows the user's camera movement.
    /// </summary>
    public bool FollowsCamera { get; init; } = FollowsCamera;

    /// <summary>
    /// The anchor sits 60% down and the eye sits at the centre. A 1920×1080 canvas gives anchor
    /// (960,648), eye (960,540), size 270 and focal 1920.
    /// </summary>
    public static PerspectiveBox Default(float width, float height) => new(
        Anchor: new Vector2(width / 2, height * 0.6f),
        Eye: new Vector2(width / 2, height / 2),
        Size: MathF.Min(width, height) / 4,
        Yaw: 30,
        Pitch: -12,
        Roll: 0,
        // The LONGER dimension of the canvas.
        Focal: MathF.Max(width, height));

    /// <summary>
    /// This box with every number brought into its valid range;
    /// non-finite values fall back to a default.
    /// </summary>
    public PerspectiveBox Normalized()
    {
        // Focal is settled first because the upper bound on Size depends on it. Focal 100 becomes
        // 150, which caps Size at 135.
        var focal = Clamp(Focal, MinFocal, MaxFocal, 1000);
        // Roll is clamped, not wrapped, so 270 becomes 180.
        return this with
        {
            Size = Clamp(Size, 4, focal * 0.9f, 100),
            Yaw = Clamp(Yaw, -MaxYaw, MaxYaw, 0),
            Pitch = Clamp(Pitch, -MaxPitch, MaxPitch, 0),
            Roll = Clamp(Roll, -180, 180, 0),
            Focal = focal,
        };
    }

    /// <summary>
    /// The camera this box is seen through.
    /// </summary>
    public PerspectiveCamera Camera => new(Yaw, Pitch, Roll, Focal, Eye);

    /// <summary>
    /// Corner i takes its x, y and z signs from bits 0, 1 and 2. Entries stay null wherever
    /// camera.Project returns null.
    /// </summary>
    public Vector2?[] Corners()
    {
        var camera = Camera;
        var center = WorldCenter(camera);
        var corners = new Vector2?[8];
        for (var i = 0; i < 8; i++)
        {
            corners[i] = camera.Project(center + Offset(i));
        }
        return corners;
    }

    /// <summary>
    /// The corner farthest from the viewer, so the viewport can hide it.
    /// </summary>
    public int HiddenCorner()
    {
        var camera = Camera;
        var center = WorldCenter(camera);
        int best = 0;
        var bestDepth = float.MinValue;
        for (var i = 0; i < 8; i++)
        {
            // The squared length is enough to rank the corners, so no square root is taken.
            // Starting from MinValue means corner 0 is always the first candidate.
            var depth = Vector3.Transform(center + Offset(i), camera.Rotation).LengthSquared();
            if (depth > bestDepth)
            {
                bestDepth = depth;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// The center of the projecting box: ``anchor`` measured from the
    /// eye, pushed out to depth ``focal`` and turned back out of the
    /// camera's rotation.
    /// </summary>
    private Vector3 WorldCenter(PerspectiveCamera camera)
    {
        // Image Y grows downward, so it is negated into camera space. At depth Focal, x / z ·
        // Focal gives back the pixel offset from the eye.
        var local = new Vector3(
            Anchor.X - Eye.X,
            -(Anchor.Y - Eye.Y),
            Focal);

        // If the rotation cannot be inverted, the offset is used unrotated instead of failing.
        return Matrix4x4.Invert(camera.Rotation, out var inverse)
            ? Vector3.Transform(local, inverse)
            : local;
    }

    /// <summary>
    /// Each bit of corner picks one side on one axis. For example, 5 (binary 101) gives (+half,
    /// -half, +half). The pairs in Edges differ in exactly one bit.
    /// </summary>
    private Vector3 Offset(int corner)
    {
        var half = Size / 2;
        return new Vector3(
            (corner & 1) == 0 ? -half : half,
            (corner & 2) == 0 ? -half : half,
            (corner & 4) == 0 ? -half : half);
    }

    public PerspectiveGuide ToGuide()
    {
        if (!Fisheye)
        {
            // The box is attached so the guide keeps the numbers it was built from.
            return Camera.ToGuide() with { Box = this };
        }
        // Size the crop circle from the projecting corners' reach,
        // measured from the anchor, and floor it so it stays grabbable.
        var bounded = Corners().Where(c => c.HasValue).ToArray();
        // When no corner projects, Size stands in for the reach.
        var reach = bounded.Length == 0
            ? Size
            : bounded.Max(c => Vector2.Distance(c!.Value, Anchor));
        // A reach of 100 gives a radius of 250. A reach of 10 is floored to 40.
        return new PerspectiveGuide(
            PerspectiveKind.Curvilinear5,
            [Anchor],
            Roll,
            MathF.Max(reach * 2.5f, 40),
            30,
            this);
    }

    /// <summary>
    /// Clamps a value into range; a non-finite value yields the fallback.
    /// </summary>
    private static float Clamp(float value, float min, float max, float fallback) =>
        !float.IsFinite(value) ? fallback : Math.Clamp(value, min, max);
}
