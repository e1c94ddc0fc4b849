using System;
using System.Numerics;

namespace AppAnimation2d.Core.Raster;

// Moves a cel's pixels through a matrix: every pixel of the result is read back from the source
// with bilinear sampling, colour weighted by alpha so edges do not darken.
public static class RasterTransform
{
    public static RasterCel Transformed(RasterCel raster, Matrix3x2 matrix)
    {
        if (matrix.IsIdentity) return raster.Share();
        var moved = new RasterCel();
        if (raster.Bounds() is not { } bounds || !Matrix3x2.Invert(matrix, out var back)) return moved;

        // The destination box: the source box's corners carried through the matrix.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var corner in new[]
                 {
                     new Vector2(bounds.Left, bounds.Top), new Vector2(bounds.Right, bounds.Top),
                     new Vector2(bounds.Left, bounds.Bottom), new Vector2(bounds.Right, bounds.Bottom),
                 })
        {
            var at = Vector2.Transform(corner, matrix);
            minX = MathF.Min(minX, at.X); minY = MathF.Min(minY, at.Y);
            maxX = MathF.Max(maxX, at.X); maxY = MathF.Max(maxY, at.Y);
        }
        // Pixels live at non-negative coordinates only.
        int left = Math.Max(0, (int)MathF.Floor(minX)), top = Math.Max(0, (int)MathF.Floor(minY));
        int right = (int)MathF.Ceiling(maxX), bottom = (int)MathF.Ceiling(maxY);

        for (int y = top; y < bottom; y++)
            for (int x = left; x < right; x++)
            {
                var from = Vector2.Transform(new Vector2(x + 0.5f, y + 0.5f), back) - new Vector2(0.5f);
                var (r, g, b, a) = Sample(raster, from.X, from.Y);
                if (a == 0) continue;
                var tile = moved.Writable(RasterCel.KeyOf(x / RasterTile.Size, y / RasterTile.Size));
                int o = (((y % RasterTile.Size) * RasterTile.Size) + (x % RasterTile.Size)) * 4;
                tile.Pixels[o] = r; tile.Pixels[o + 1] = g; tile.Pixels[o + 2] = b; tile.Pixels[o + 3] = a;
            }
        moved.Bump();
        return moved;
    }

    // Bilinear read of the four pixels around (x, y); colour is averaged with alpha as weight.
    private static (byte R, byte G, byte B, byte A) Sample(RasterCel cel, float x, float y)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        float r = 0, g = 0, b = 0, a = 0;
        Add(cel.PixelAt(x0, y0), (1 - fx) * (1 - fy));
        Add(cel.PixelAt(x0 + 1, y0), fx * (1 - fy));
        Add(cel.PixelAt(x0, y0 + 1), (1 - fx) * fy);
        Add(cel.PixelAt(x0 + 1, y0 + 1), fx * fy);
        if (a <= 0) return default;
        byte Channel(float sum) => (byte)Math.Clamp((int)MathF.Round(sum / a), 0, 255);
        return (Channel(r), Channel(g), Channel(b), (byte)Math.Clamp((int)MathF.Round(a * 255f), 0, 255));

        void Add(uint argb, float weight)
        {
            float alpha = (argb >> 24) / 255f * weight;
            if (alpha <= 0) return;
            r += ((argb >> 16) & 0xFF) * alpha;
            g += ((argb >> 8) & 0xFF) * alpha;
            b += (argb & 0xFF) * alpha;
            a += alpha;
        }
    }
}
