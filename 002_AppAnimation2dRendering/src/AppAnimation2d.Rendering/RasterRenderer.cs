using AppAnimation2d.Core.Raster;
using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Draws a raster cel: each 128×128 RGBA tile as one image at its place on the sheet. The tile
/// images are cached per tile and remade when the tile's <see cref="RasterTile.Version"/> moves on;
/// the cache holds at most a budget of tiles, the oldest dropped first.
/// </summary>
public static class RasterRenderer
{
    /// <summary>Tiles kept outside an export: 64 MB of pixels.</summary>
    private const long DefaultBudget = 1024;

    private static readonly object Gate = new();
    private static readonly Dictionary<RasterTile, (int Version, SKImage Image)> Cache = new(ReferenceEqualityComparer.Instance);
    private static readonly Queue<RasterTile> Order = new();
    private static long _budget = DefaultBudget;
    private static readonly SKImageInfo TileInfo = new(RasterTile.Size, RasterTile.Size, SKColorType.Rgba8888, SKAlphaType.Unpremul);

    /// <summary>While an export runs the cache may hold what the free memory allows.</summary>
    public static void ReserveForExport(ExportResources resources)
    {
        lock (Gate)
            _budget = Math.Max(DefaultBudget, resources.TileImageBudget(RasterTile.Bytes));
    }

    /// <summary>Back to the interactive budget once the export is over.</summary>
    public static void EndExport()
    {
        lock (Gate)
        {
            _budget = DefaultBudget;
            Trim();
        }
    }

    /// <param name="tint">When set, every pixel drawn takes this colour, keeping its alpha (onion skin).</param>
    public static void Draw(SKCanvas canvas, RasterCel cel, SKColor? tint = null)
    {
        if (!cel.HasPixels) return;
        SKPaint? tinted = null;
        if (tint is { } t)
        {
            tinted = new SKPaint { ColorFilter = SKColorFilter.CreateBlendMode(t, SKBlendMode.SrcIn) };
            canvas.SaveLayer(tinted);
        }
        foreach (var (key, tile) in cel.Tiles)
        {
            var (x, y) = RasterCel.TileOf(key);
            canvas.DrawImage(ImageOf(tile), x * RasterTile.Size, y * RasterTile.Size);
        }
        if (tinted is null) return;
        canvas.Restore();
        tinted.Dispose();
    }

    private static SKImage ImageOf(RasterTile tile)
    {
        lock (Gate)
        {
            if (Cache.TryGetValue(tile, out var entry) && entry.Version == tile.Version) return entry.Image;
            // A dropped image is left to the collector: another thread may still be drawing it.
            var image = SKImage.FromPixelCopy(TileInfo, tile.Pixels, TileInfo.RowBytes);
            if (!Cache.ContainsKey(tile)) Order.Enqueue(tile);
            Cache[tile] = (tile.Version, image);
            Trim();
            return image;
        }
    }

    private static void Trim()
    {
        while (Cache.Count > _budget && Order.TryDequeue(out var oldest))
            Cache.Remove(oldest);
    }
}
