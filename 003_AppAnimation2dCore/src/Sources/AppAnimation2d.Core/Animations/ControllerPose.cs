using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Affine pose of a movable controller (point, segment, shape, rig joint): scale and angle
/// around its pivot, then translation.
/// </summary>
/// <param name="X">Translation horizontal.</param>
/// <param name="Y">Translation vertical.</param>
/// <param name="Angle">Angle (degrees) around the pivot.</param>
/// <param name="ScaleX">Scale around the pivot.</param>
/// <param name="ScaleY">Scale around the pivot.</param>
public readonly record struct ControllerPose(
    float X, float Y, float Angle = 0f, float ScaleX = 1f, float ScaleY = 1f)
{
    /// <remarks>The pose that leaves points unchanged.</remarks>
    public static ControllerPose Rest => new(0f, 0f);

    /// <remarks>True when it only translates — the common case, and the cheapest to draw.</remarks>
    public bool OnlyMoves => Angle == 0f && ScaleX == 1f && ScaleY == 1f;

    /// <remarks>The pose carried by a keyframe: its translation, angle and scale.</remarks>
    public static ControllerPose Of(MotionKey key) =>
        new(key.X, key.Y, key.Angle, key.ScaleX, key.ScaleY);

    /// <remarks>
    /// Transform that takes points from the controller's local space to its place in the
    /// canvas: first scale and angle around the pivot, then translation.
    /// </remarks>
    public Matrix3x2 ToMatrix(Vector2 pivot)
    {
        // Built first because both branches end with it: the translation always comes last, after
        // the pivot work.
        var translation = Matrix3x2.CreateTranslation(X, Y);
        // With angle 0 and scale 1 the pivot steps cancel out, so the plain translation gives the
        // same result without the four-matrix product.
        if (OnlyMoves) return translation;

        // Matrix3x2 works on row vectors, so this product applies left to right: pivot to origin,
        // scale, rotate, back to the pivot, then translate. For example, pivot (10,0), ScaleX 2
        // and point (20,0) give (10,0), then (20,0), then (30,0), plus (X,Y). CreateRotation takes
        // radians, so 90 degrees becomes π/2.
        return Matrix3x2.CreateTranslation(-pivot)
             * Matrix3x2.CreateScale(ScaleX, ScaleY)
             * Matrix3x2.CreateRotation(Angle * MathF.PI / 180f)
             * Matrix3x2.CreateTranslation(pivot)
             * translation;
    }

    /// <remarks>
    /// Combines two poses componentwise. Translation and angle add, scale multiplies —
    /// a parent scaled ×2 and a child scaled ×2 give ×4, not ×3.
    /// </remarks>
    public ControllerPose Plus(ControllerPose other) => new(
        X + other.X, Y + other.Y,
        Angle + other.Angle,
        ScaleX * other.ScaleX, ScaleY * other.ScaleY);

    /// <remarks>The inverse of <see cref="Plus"/>, for reading a pose relative to another.</remarks>
    public ControllerPose Minus(ControllerPose from) => new(
        X - from.X, Y - from.Y,
        Angle - from.Angle,
        from.ScaleX == 0f ? 1f : ScaleX / from.ScaleX,
        from.ScaleY == 0f ? 1f : ScaleY / from.ScaleY);

    /// <remarks>Interpolation between two poses with the same factor on everything.</remarks>
    public static ControllerPose Lerp(ControllerPose a, ControllerPose b, float x, float y, float t)
        => Lerp(a, b, x, y, t, t);

    /// <remarks>
    /// Interpolation with the translation given directly by <paramref name="x"/> and
    /// <paramref name="y"/>, while angle and scale follow <paramref name="tAngle"/> and
    /// <paramref name="tScale"/>.
    /// </remarks>
    public static ControllerPose Lerp(
        ControllerPose a, ControllerPose b, float x, float y, float tAngle, float tScale) => new(
            x, y,
            a.Angle + (b.Angle - a.Angle) * tAngle,
            a.ScaleX + (b.ScaleX - a.ScaleX) * tScale,
            a.ScaleY + (b.ScaleY - a.ScaleY) * tScale);
}
