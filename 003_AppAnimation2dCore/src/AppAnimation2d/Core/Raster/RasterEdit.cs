using System;

namespace AppAnimation2d.Core.Raster;

/// <summary>
/// An edit of one frame's raster, clipped to the sheet. It writes into a copy that shares the cel's tiles,
/// so nothing shows until <see cref="Commit"/>, which puts the copy in place as one undo step.
/// </summary>
public sealed class RasterEdit
{
    private readonly RasterCel? _cel;
    private readonly RasterCel _work;
    private readonly int _width, _height;

    public RasterEdit(RasterCel? cel, int canvasWidth, int canvasHeight)
    {
        _cel = cel;
        _work = cel?.Share() ?? new RasterCel();
        _width = canvasWidth;
        _height = canvasHeight;
    }

    /// <summary>The pixels of the region that hold something, bounded to them; null when none does.</summary>
    public RasterPixels? ExtractRegion(RasterRegion region)
    {
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        for (int y = 0; y < Math.Min(region.Height, _height); y++)
            for (int x = 0; x < Math.Min(region.Width, _width); x++)
            {
                if (!region[x, y] || _work.PixelAt(x, y) >> 24 == 0) continue;
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
            }
        if (right < 0) return null;
        int w = right - left + 1, h = bottom - top + 1;
        var rgba = new byte[w * h * 4];
        for (int y = top; y <= bottom; y++)
            for (int x = left; x <= right; x++)
            {
                if (!region[x, y]) continue;
                uint argb = _work.PixelAt(x, y);
                int o = (((y - top) * w) + (x - left)) * 4;
                rgba[o] = (byte)(argb >> 16); rgba[o + 1] = (byte)(argb >> 8); rgba[o + 2] = (byte)argb; rgba[o + 3] = (byte)(argb >> 24);
            }
        return new RasterPixels(left, top, w, h, rgba);
    }

    /// <summary>Clears the region's pixels.</summary>
    public void EraseRegion(RasterRegion region)
    {
        for (int y = 0; y < Math.Min(region.Height, _height); y++)
            for (int x = 0; x < Math.Min(region.Width, _width); x++)
                if (region[x, y] && _work.PixelAt(x, y) != 0) Write(x, y, 0, 0, 0, 0);
    }

    /// <summary>Paints RGBA pixels (row by row, <paramref name="width"/> wide) over the raster at (x, y).</summary>
    public void DrawPixels(int x, int y, int width, int height, ReadOnlySpan<byte> rgba)
    {
        for (int row = Math.Max(0, -y); row < height && y + row < _height; row++)
            for (int col = Math.Max(0, -x); col < width && x + col < _width; col++)
            {
                int o = ((row * width) + col) * 4;
                byte a = rgba[o + 3];
                if (a == 0) continue;
                int px = x + col, py = y + row;
                if (a == 255) { Write(px, py, rgba[o], rgba[o + 1], rgba[o + 2], 255); continue; }
                // Source over: what was there shows through in proportion.
                uint under = _work.PixelAt(px, py);
                float sa = a / 255f, ua = (under >> 24) / 255f * (1 - sa), outA = sa + ua;
                byte Mix(byte s, uint u) => (byte)MathF.Round(((s * sa) + ((u & 0xFF) * ua)) / outA);
                Write(px, py, Mix(rgba[o], under >> 16), Mix(rgba[o + 1], under >> 8), Mix(rgba[o + 2], under), (byte)MathF.Round(outA * 255));
            }
    }

    /// <summary>Puts the edited pixels in the cel, as one undo step.</summary>
    public void Commit() => _cel?.ReplaceWith(_work);

    private void Write(int x, int y, byte r, byte g, byte b, byte a)
    {
        var tile = _work.Writable(RasterCel.KeyOf(x / RasterTile.Size, y / RasterTile.Size));
        int o = (((y % RasterTile.Size) * RasterTile.Size) + (x % RasterTile.Size)) * 4;
        tile.Pixels[o] = r; tile.Pixels[o + 1] = g; tile.Pixels[o + 2] = b; tile.Pixels[o + 3] = a;
    }
}
