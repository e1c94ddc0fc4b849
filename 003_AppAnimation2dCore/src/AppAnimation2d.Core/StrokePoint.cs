namespace AppAnimation2d.Core;

// StrokePoint itself is declared once, in AppAnimation2d/Core/Stroke.cs (with pressure and smoothness).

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
