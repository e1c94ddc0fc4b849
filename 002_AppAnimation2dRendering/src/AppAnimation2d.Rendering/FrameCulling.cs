/*
 * Culls a draw item when the union of its image, raster and stroke bounds, in item-local space, is
 * rejected by the canvas's current matrix and clip.
 */
namespace AppAnimation2d.Rendering;

/// <summary>Whole-item screen bounds. No pixel snapping, color sampling, or alpha threshold.</summary>
internal static partial class FrameCulling
{
    public static bool IsOutside(SkiaSharp.SKCanvas canvas, AppAnimation2d.Core.Nodes.DrawItem item)
    {
        // A card colour paints the whole canvas, so such an item is never culled.
        if (item.Card != 0)
            return false;
        var local = SkiaSharp.SKRect.Empty;
        if (item.Image is { } image)
            local = Union(local, ImageBounds(image));
        if (item.Pixels?.Bounds() is (var left, var top, var right, var bottom))
            local = Union(local, new SkiaSharp.SKRect(left, top, right, bottom));
        if (item.Strokes.Length != 0)
            local = Union(local, StrokeBounds(item.Strokes));
        // An item with no bounds draws nothing and counts as outside.
        return local.IsEmpty || canvas.QuickReject(local);
    }

    /// <summary>
    /// An empty side is skipped, so an empty rect at the origin cannot stretch the union.
    /// </summary>
    private static SkiaSharp.SKRect Union(SkiaSharp.SKRect a, SkiaSharp.SKRect b)
        => a.IsEmpty ? b : b.IsEmpty ? a : SkiaSharp.SKRect.Union(a, b);

    private static SkiaSharp.SKRect ImageBounds(AppAnimation2d.Core.ReferenceImage image)
        => SkiaSharp.SKMatrix.CreateRotationDegrees(image.Rotation, image.X, image.Y).MapRect(ReferenceImages.Bounds(image));
}
