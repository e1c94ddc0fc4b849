/*
 * Measures the box a set of strokes covers so that frame culling can compare it with what is
 * visible; curved strokes are flattened first and each point is widened by the stroke's reach.
 */
namespace AppAnimation2d.Rendering;

internal static partial class FrameCulling
{
    /// <summary>Every drawn point of the strokes, curves flattened, widened by half each stroke's
    /// size and a pixel of antialiasing.</summary>
    private static SkiaSharp.SKRect StrokeBounds(AppAnimation2d.Core.StrokeSnapshot[] strokes)
    {
        // Starts inverted, so the first point sets every edge.
        float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
        foreach (var stroke in strokes)
        {
            // A single-point stroke is used as it stands, without checking for a curve.
            ReadOnlySpan<AppAnimation2d.Core.StrokePoint> points = stroke.Points.Count > 1 && AppAnimation2d.Core.StrokeCurve.IsCurved(stroke)
                ? AppAnimation2d.Core.StrokeCurve.Flatten(stroke)
                : stroke.Points.AsSpan();
            // Example: size 4 gives a reach of 3, so a lone point at (10, 10) spans (7, 7) to (13,
            // 13).
            var reach = stroke.Size / 2f + 1f;
            foreach (var p in points)
            {
                left = MathF.Min(left, p.X - reach);
                top = MathF.Min(top, p.Y - reach);
                right = MathF.Max(right, p.X + reach);
                bottom = MathF.Max(bottom, p.Y + reach);
            }
        }
        // With no points seen, left stays above right and the result is empty.
        return left > right ? SkiaSharp.SKRect.Empty : new SkiaSharp.SKRect(left, top, right, bottom);
    }
}
