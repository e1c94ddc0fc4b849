using System.Numerics;

namespace AppAnimation2d.Core.Camera;

/// <summary>
/// Projects points lying on a wall or floor plane through a camera that may turn about a pivot,
/// and reports the depth each one lands at.
/// </summary>
public static class DepthPlanes
{
    /// <summary>The smallest rate the floor's scale may change at before it gives no scene.</summary>
    private const float MinCameraHeight = 1f;

    /// <summary>The furthest depth it is read at, in terms of the focal length.</summary>
    private const float FarCapPerFocal = 10f;

    /// <summary>How close a weight may come to zero before it is no longer divided by.</summary>
    private const float WeightEpsilon = 0.0001f;

    /// <summary>
    /// One point's projection onto a plane, and the depth it lands at.
    /// </summary>
    /// <param name="view">The camera the projection is taken from.</param>
    /// <param name="plane">The plane, named by its orientation.</param>
    /// <param name="feet">The point on the plane, in sheet pixels.</param>
    /// <param name="z">How far the plane lies from the reference depth, growing away from the eye.</param>
    /// <param name="keepSize">
    /// Whether a point keeps its size against the sheet instead of following the camera.
    /// </param>
    /// <param name="finalZ">
    /// The depth the point reads at past the orbit, divided by the scene's weight at the point
    /// unless that weight is close to zero.
    /// </param>
    public static PlaneMatrix MatrixOf(in DepthView view, DepthPlane plane, Vector2 feet, float z, bool keepSize,
        out float finalZ)
    {
        // Only a floor tries the tipped scene; when Floor returns null it falls back to the wall.
        Scene scene = (plane == DepthPlane.Floor ? Floor(in view, feet, z, keepSize) : null)
                      ?? Wall(in view, z, keepSize);
        PlaneMatrix matrix = Projected(in view, in scene, out Vector3 depth);
        var held = new Vector3(feet, 1f);
        float weight = Vector3.Dot(scene.Weight, held);
        // A weight near zero is replaced by one, so finalZ is then the bare depth row at the
        // point.
        finalZ = Vector3.Dot(depth, held) / (float.Abs(weight) < DepthPlanes.WeightEpsilon ? 1f : weight);
        return matrix;
    }

    /// <summary>
    /// The furthest depth any of the given corners reaches on the floor, held at a cap of ten
    /// focal lengths. Where the floor gives no scene, the wall's depth at the point is used.
    /// </summary>
    /// <param name="view">The projection the plane is being drawn with.</param>
    /// <param name="feet">The contact point on the plane, in its own coordinates.</param>
    /// <param name="z">How far the plane lies from the reference depth, growing away from the eye.</param>
    /// <param name="keepSize">
    /// Whether a character keeps its size against the sheet, which is how its parts are drawn too.
    /// </param>
    /// <param name="corners">The extremes of anything drawn against the plane, in sheet pixels.</param>
    public static float FloorFarZ(in DepthView view, Vector2 feet, float z, bool keepSize,
        ReadOnlySpan<Vector2> corners)
    {
        // A focal length of 800 caps the depth at 8000.
        float cap = view.Focal * DepthPlanes.FarCapPerFocal;
        // Without a floor scene the corners are ignored and the wall depth at the feet is
        // returned.
        if (DepthPlanes.Floor(in view, feet, z, keepSize) is not { } scene)
        {
            DepthPlanes.MatrixOf(in view, DepthPlane.Wall, feet, z, keepSize, out float wallZ);
            return wallZ;
        }
        // Only the depth row is needed here; the matrix is discarded.
        Projected(in view, in scene, out Vector3 depth);

        // With no corners the result stays float.MinValue.
        float farthest = float.MinValue;
        foreach (Vector2 corner in corners)
        {
            var held = new Vector3(corner, 1f);
            float weight = Vector3.Dot(scene.Weight, held);
            // A corner whose weight is not clearly positive is read at the cap.
            float point = weight > DepthPlanes.WeightEpsilon
                ? float.Min(cap, Vector3.Dot(depth, held) / weight)
                : cap;
            farthest = float.Max(farthest, point);
        }
        return farthest;
    }

    /// <summary>
    /// A flat stage against the sheet: nothing along the plane converges, so the weight is one
    /// everywhere.
    /// </summary>
    private static Scene Wall(in DepthView view, float z, bool keepSize)
    {
        // With keepSize the wall is scaled about the reference point by its own depth, otherwise
        // it is left at one.
        float reference = keepSize ? float.Max(1f, view.Focal + z) / view.Focal : 1f;
        // Scaling by reference with this offset leaves the reference point fixed: reference·p +
        // p·(1 - reference) = p.
        float inverse = 1f - reference;
        Vector2 point = view.Reference;
        return new Scene(
            X: new Vector3(reference, 0f, point.X * inverse),
            Y: new Vector3(0f, reference, point.Y * inverse),
            Far: new Vector3(0f, 0f, z),
            Weight: Vector3.UnitZ);
    }

    /// <summary>
    /// A plane tipped towards the camera, which is how a sheet laid flat on the ground is seen.
    /// </summary>
    /// <remarks>
    /// Returns null when the contact point lies so close to the reference row that the rate the
    /// scale changes at is below <see cref="MinCameraHeight"/>.
    /// </remarks>
    private static Scene? Floor(in DepthView view, Vector2 feet, float z, bool keepSize)
    {
        // Without keepSize the scene does not depend on the rate, so this branch never returns
        // null.
        if (!keepSize)
        {
            // The plane does not fall with the distance, so there is no rate to divide by: the
            // depth grows with the sheet's y from the contact point.
            float scale = 1f / view.PixelsPerUnit;
            // Depth here is z + (feet.Y - y) / PixelsPerUnit, so it equals z on the contact row
            // and grows as y gets smaller.
            return new Scene(
                X: Vector3.UnitX,
                Y: new Vector3(0f, 0f, feet.Y),
                Far: new Vector3(0f, -scale, z + (feet.Y * scale)),
                Weight: Vector3.UnitZ);
        }

        // The factor max(1, Focal + z) / Focal is the same one Wall uses for keepSize.
        float rate = (feet.Y - view.Reference.Y) * float.Max(1f, view.Focal + z) / view.Focal;
        // Rows this close to the reference row would make the weight row too large to divide by.
        if (float.Abs(rate) < DepthPlanes.MinCameraHeight)
        {
            return null;
        }

        // The weight (y - Reference.Y) / rate is zero on the reference row and one on the row
        // Reference.Y + rate.
        Vector3 line = new(0f, 1f / rate, -view.Reference.Y / rate);
        return new Scene(
            X: (view.Reference.X * line) + new Vector3(1f, 0f, -view.Reference.X),
            Y: (view.Reference.Y + rate) * line,
            Far: view.Focal * (Vector3.UnitZ - line),
            Weight: line);
    }

    /// <summary>A plane's axes, its depth and its weight, each as a row over the sheet's x, y and one.</summary>
    private readonly record struct Scene(Vector3 X, Vector3 Y, Vector3 Far, Vector3 Weight);

    /// <summary>Turns the scene about the pivot and projects it through the camera.</summary>
    private static PlaneMatrix Projected(in DepthView view, in Scene scene, out Vector3 depth)
    {
        // Each axis in the eye's own coordinates, once the centre and the pivot depth have been
        // taken off them and the pixel scale divided out.
        Vector3 x = (scene.X - (view.Center.X * scene.Weight)) / view.PixelsPerUnit;
        // Rows are over (x, y, 1), so a constant is taken off by subtracting it times the weight
        // row.
        Vector3 y = (scene.Y - (view.Center.Y * scene.Weight)) / view.PixelsPerUnit;
        // The pivot depth comes off here so that the turns below happen about the pivot.
        Vector3 far = scene.Far - (view.PivotZ * scene.Weight);

        // Yaw mixes the horizontal axis with depth, and pitch then mixes the vertical axis with
        // the result.
        var (turn, lean) = float.SinCos(view.Yaw * float.Pi / 180f);
        Vector3 right = (x * lean) + (far * turn);
        Vector3 deep = (far * lean) - (x * turn);

        var (raised, sunk) = float.SinCos(view.Pitch * float.Pi / 180f);
        Vector3 up = (y * sunk) - (deep * raised);

        // The pivot depth is added back, again scaled by the weight row.
        depth = (y * raised) + (deep * sunk) + (view.PivotZ * scene.Weight);

        // This equals weight · (Focal + depth - CameraZ) / Focal; a wall at CameraZ with no orbit
        // gives (0, 0, 1), which means no scaling.
        Vector3 perspective = scene.Weight + ((depth - (view.CameraZ * scene.Weight)) / view.Focal);
        // Centre times perspective means that dividing by perspective leaves the centre plus the
        // scaled offset.
        Vector3 horizontal = view.Center.X * perspective + right * view.PixelsPerUnit;
        Vector3 vertical = view.Center.Y * perspective + up * view.PixelsPerUnit;
        return new PlaneMatrix(new Matrix3x2(
            horizontal.X, vertical.X,
            horizontal.Y, vertical.Y,
            horizontal.Z, vertical.Z
        ), perspective, scene.Weight).Normalized();
    }
}
