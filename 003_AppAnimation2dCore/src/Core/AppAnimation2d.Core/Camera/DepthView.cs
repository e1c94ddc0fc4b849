using System.Numerics;

namespace AppAnimation2d.Core.Camera;

/// <summary>
/// Where a point sits in depth once a camera has been put in the scene: how far in front of the
/// eye it is and what that does to its size. The eye is one focal length in front of the camera
/// depth, so a point at that depth is drawn at its natural size. A point nearer the eye enlarges,
/// and a point further away shrinks.
/// </summary>
public readonly record struct DepthView(
    Vector2 Center,
    Vector2 Reference,
    float Focal,
    float CameraZ,
    float Yaw = 0f,
    float Pitch = 0f,
    float PivotZ = 0f,
    bool SortByOrbit = true,
    float PixelsPerUnit = 1f)
{
    /// <summary>Whether the camera is turned about its pivot.</summary>
    public bool HasOrbit => Yaw != 0f || Pitch != 0f;

    /// <summary>How much a point at this depth is scaled about the centre of the drawing.</summary>
    public float ScaleOf(float z) => Focal / float.Max(1f, Focal + z - CameraZ);

    /// <summary>Whether a point is too close to or behind the eye to be drawn.</summary>
    public bool IsBehind(float z) => Focal + z - CameraZ < 1f;

    /// <summary>
    /// The transform that puts a point's grid onto the image: scaled about the drawing's centre,
    /// and with keepSize grown again by its own depth about the reference point.
    /// </summary>
    public Matrix3x2 MatrixOf(float z, bool keepSize)
    {
        float apparent = ScaleOf(z);
        // With Focal 1000, z 500 and CameraZ 0, apparent is 1000 / 1500 and scale is back to 1.
        float scale = keepSize ? apparent * float.Max(1f, Focal + z) / Focal : apparent;
        // The first term holds the centre fixed under the apparent scale; the second holds the
        // reference point fixed under the regrowth.
        Vector2 offset = (Center * (1f - apparent))
                         + (keepSize ? Reference * (apparent - scale) : Vector2.Zero);
        return new Matrix3x2(
            scale, 0, 0, scale,
            offset.X, offset.Y);
    }

    /// <summary>The origin's transform with an orbit carried into it, and the final depth this places it at.</summary>
    /// <param name="anchor">The point the transform is placed around.</param>
    /// <param name="z">Where the root lies along the sheet's normal, growing away from the eye.</param>
    public Matrix3x2 MatrixAt(Vector2 anchor, float z, bool keepSize, out bool behind, out float finalZ)
    {
        // The shrink is measured against the reference point rather than the drawing's corners, so a
        // character holds its size where it stands instead of holding it against the whole frame.
        float reference = keepSize ? Focal / float.Max(1f, Focal + z) : 1f;
        // Moves the anchor away from the reference point by 1 / reference, undoing the shrink
        // about it.
        Vector2 point = keepSize ? Reference + ((anchor - Reference) / reference) : anchor;

        var (rightOverStretch, deepOverStretch) = (
            (point.X - Center.X) / PixelsPerUnit,
            (point.Y - Center.Y) / PixelsPerUnit);

        // The depth is taken relative to the orbit's pivot, and the pivot is added back after the turn.
        float depth = z - PivotZ;
        float deep = deepOverStretch;
        float right = rightOverStretch;

        var (turn, lean) = float.SinCos(Yaw * float.Pi / 180f);
        // Yaw turns the horizontal offset and the depth together.
        float throughEye = right * lean + depth * turn;
        float sideways = depth * lean - right * turn;

        var (raised, sunk) = float.SinCos(Pitch * float.Pi / 180f);
        float up = deep * sunk - sideways * raised;

        finalZ = deep * raised + sideways * sunk + PivotZ;

        float depthOfOrigin = Focal + finalZ - CameraZ;
        // Behind means less than one unit in front of the eye; projected is held at that one unit,
        // so the scale stays finite.
        behind = depthOfOrigin < 1f;
        float projected = Focal / float.Max(1f, depthOfOrigin);
        // Dividing by reference cancels the keepSize shrink, so the size follows only the orbit
        // depth.
        float camera = projected / reference;
        Vector2 offset = Center + new Vector2(throughEye, up) * (projected * PixelsPerUnit);

        // Subtracting camera · anchor sends the anchor to the offset point.
        return new Matrix3x2(
            camera, 0, 0, camera,
            offset.X - (camera * anchor.X), offset.Y - (camera * anchor.Y));
    }
}
