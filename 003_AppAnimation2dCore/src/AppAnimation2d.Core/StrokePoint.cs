namespace AppAnimation2d.Core;

/// <summary>
/// One control point on a <see cref="Stroke"/>'s cubic-Bézier spine:
/// the anchor position, plus optional in/out handle offsets that shape
/// the curve through this point (the same model as a pen-tool dot's
/// handles, independent of any UI).
/// </summary>
/// <param name="X">Anchor X.</param>
/// <param name="Y">Anchor Y.</param>
/// <param name="Handles">Incoming/outgoing handle offsets, or <see langword="null"/> when the point has none.</param>
public readonly record struct StrokePoint(float X, float Y, AnchorHandles? Handles);

/// <summary>Geometry helpers for <see cref="StrokePoint"/> that don't need a selection model (editor or otherwise).</summary>
public static class StrokePointExtensions
{
    /// <summary>
    /// The same path in reverse travel direction, swapping each point's incoming/outgoing
    /// handles (pure path reversal; consumers that also keep per-point data gathered in
    /// travel order must reverse that correspondence separately).
    /// </summary>
    public static StrokePoint[] ReversedPath(this StrokePoint[] points)
    {
        var reversed = new StrokePoint[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            var p = points[points.Length - 1 - i];
            reversed[i] = p with { Handles = p.Handles?.Reversed() };
        }
        return reversed;
    }

    /// <summary>
    /// The point moved by the affine <paramref name="matrix"/>, handles linearly
    /// transformed (translation ignored, per <see cref="System.Numerics.Vector2.TransformNormal(System.Numerics.Vector2,System.Numerics.Matrix3x2)"/>).
    /// </summary>
    public static StrokePoint Transformed(this StrokePoint p, System.Numerics.Matrix3x2 matrix)
    {
        var moved = System.Numerics.Vector2.Transform(new System.Numerics.Vector2(p.X, p.Y), matrix);
        return p with
        {
            X = moved.X,
            Y = moved.Y,
            Handles = p.Handles?.Transformed(matrix)
        };
    }
}
