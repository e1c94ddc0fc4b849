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

    /// <summary>Puts the edited pixels in the cel, as one undo step; false (and nothing recorded) when
    /// the edit wrote no pixel.</summary>
    public bool Commit()
    {
        if (!_written) return false;
        _cel?.ReplaceWith(_work);
        _written = false;
        return true;
    }

    /// <summary>The stroke's shading started on an empty pixel — nothing under it to darken or light,
    /// so the stroke lays nothing.</summary>
    public bool ShadeMissed { get; private set; }

    private bool _written;
    private RasterBrush _brush;
    private RasterShade? _shade;
    private bool _stroking;
    private float _lastX, _lastY, _lastPressure;
    /// <summary>The colour the shade keeps to (<see cref="RasterShade.OneColor"/>), read where the stroke starts.</summary>
    private uint _shadeBase;
    /// <summary>Pixels the stroke already laid, so overlapping dabs do not build up past the brush's opacity.</summary>
    private readonly System.Collections.Generic.Dictionary<long, float> _covered = [];
    /// <summary>Each pixel as it was before the stroke, what the coverage is laid over.</summary>
    private readonly System.Collections.Generic.Dictionary<long, uint> _before = [];

    /// <summary>Starts a brush stroke at (x, y): one dab there, then <see cref="StrokeTo"/> carries it on.</summary>
    public void BeginStroke(RasterBrush brush, float x, float y, float pressure, RasterShade? shade = null)
    {
        _brush = brush;
        _shade = shade is { Mode: not ShadeMode.Normal } ? shade : null;
        _covered.Clear();
        _before.Clear();
        ShadeMissed = false;
        if (_shade is not null)
        {
            int px = (int)MathF.Floor(x), py = (int)MathF.Floor(y);
            _shadeBase = Inside(px, py) ? _work.PixelAt(px, py) : 0;
            ShadeMissed = _shadeBase >> 24 == 0;
        }
        _stroking = !ShadeMissed;
        _lastX = x; _lastY = y; _lastPressure = pressure;
        if (_stroking) Dab(x, y, pressure);
    }

    /// <summary>Carries the stroke on to (x, y), dabs spaced a quarter of the brush apart along the way.</summary>
    public void StrokeTo(float x, float y, float pressure)
    {
        if (!_stroking) return;
        float dx = x - _lastX, dy = y - _lastY;
        float length = MathF.Sqrt((dx * dx) + (dy * dy));
        float step = MathF.Max(0.5f, _brush.RadiusAt(MathF.Min(pressure, _lastPressure)) / 2f);
        int steps = Math.Max(1, (int)MathF.Ceiling(length / step));
        for (int i = 1; i <= steps; i++)
        {
            float t = (float)i / steps;
            Dab(_lastX + (dx * t), _lastY + (dy * t), _lastPressure + ((pressure - _lastPressure) * t));
        }
        _lastX = x; _lastY = y; _lastPressure = pressure;
    }

    /// <summary>Ends the stroke; the pixels wait for <see cref="Commit"/>.</summary>
    public void EndStroke()
    {
        _stroking = false;
        _covered.Clear();
        _before.Clear();
    }

    /// <summary>
    /// Flood-fills from (x, y) with <paramref name="argb"/>: every pixel joined to it (four ways)
    /// whose colour is within <paramref name="tolerance"/> (0..1 of the range) of the seed's.
    /// </summary>
    public void Fill(int x, int y, uint argb, float tolerance)
    {
        if (!Inside(x, y)) return;
        uint seed = _work.PixelAt(x, y);
        if (seed == argb) return;
        int limit = (int)MathF.Round(Math.Clamp(tolerance, 0f, 1f) * 255f);
        var seen = new bool[_width * _height];
        var stack = new System.Collections.Generic.Stack<(int X, int Y)>();
        stack.Push((x, y));
        seen[(y * _width) + x] = true;
        byte r = (byte)(argb >> 16), g = (byte)(argb >> 8), b = (byte)argb, a = (byte)(argb >> 24);
        while (stack.Count > 0)
        {
            var (px, py) = stack.Pop();
            Write(px, py, r, g, b, a);
            _written = true;
            Visit(px - 1, py); Visit(px + 1, py); Visit(px, py - 1); Visit(px, py + 1);
        }

        void Visit(int px, int py)
        {
            if (!Inside(px, py) || seen[(py * _width) + px]) return;
            seen[(py * _width) + px] = true;
            if (Near(_work.PixelAt(px, py), seed, limit)) stack.Push((px, py));
        }
    }

    private bool Inside(int x, int y) => x >= 0 && y >= 0 && x < _width && y < _height;

    private static bool Near(uint a, uint b, int limit)
    {
        for (int shift = 0; shift < 32; shift += 8)
            if (Math.Abs((int)((a >> shift) & 0xFF) - (int)((b >> shift) & 0xFF)) > limit) return false;
        return true;
    }

    /// <summary>One round dab of the brush: full inside its hard core, fading to nothing at its rim.</summary>
    private void Dab(float cx, float cy, float pressure)
    {
        float radius = _brush.RadiusAt(pressure);
        float core = radius * Math.Clamp(_brush.Hardness, 0f, 1f);
        int left = Math.Max(0, (int)MathF.Floor(cx - radius)), right = Math.Min(_width - 1, (int)MathF.Ceiling(cx + radius));
        int top = Math.Max(0, (int)MathF.Floor(cy - radius)), bottom = Math.Min(_height - 1, (int)MathF.Ceiling(cy + radius));
        float opacity = Math.Clamp(_brush.Opacity, 0f, 1f);
        for (int y = top; y <= bottom; y++)
            for (int x = left; x <= right; x++)
            {
                float d = MathF.Sqrt(((x + 0.5f - cx) * (x + 0.5f - cx)) + ((y + 0.5f - cy) * (y + 0.5f - cy)));
                if (d > radius) continue;
                float falloff = d <= core || radius <= core ? 1f : 1f - ((d - core) / (radius - core));
                float cover = falloff * opacity;
                long key = ((long)y << 32) | (uint)x;
                float had = _covered.GetValueOrDefault(key);
                if (cover <= had) continue;
                _covered[key] = cover;
                if (!_before.TryGetValue(key, out uint under))
                    _before[key] = under = _work.PixelAt(x, y);
                Lay(x, y, under, cover);
            }
    }

    /// <summary>Lays <paramref name="cover"/> of the brush over what the pixel held before the stroke.</summary>
    private void Lay(int x, int y, uint under, float cover)
    {
        float ua = (under >> 24) / 255f;
        if (_brush.Erase || _shade is { Mode: ShadeMode.Cut })
        {
            if (ua == 0) return;
            WriteArgb(x, y, (under & 0x00FFFFFF) | ((uint)MathF.Round(ua * (1 - cover) * 255f) << 24));
            return;
        }
        if (_shade is { } shade)
        {
            // Shading darkens or lights only what is painted, and with OneColor only its own colour.
            if (ua == 0 || (shade.OneColor && !Near(under, _shadeBase, (int)MathF.Round(shade.Tolerance * 255f)))) return;
            float toward = shade.Mode == ShadeMode.Light ? 255f : 0f;
            float k = cover * 0.5f;
            byte Shade(uint c) => (byte)MathF.Round((c & 0xFF) + ((toward - (c & 0xFF)) * k));
            WriteArgb(x, y, (under & 0xFF000000) | ((uint)Shade(under >> 16) << 16) | ((uint)Shade(under >> 8) << 8) | Shade(under));
            return;
        }
        uint color = _brush.Argb;
        float sa = ((color >> 24) / 255f) * cover, keep = ua * (1 - sa), outA = sa + keep;
        if (outA <= 0) return;
        byte Mix(uint s, uint u) => (byte)MathF.Round((((s & 0xFF) * sa) + ((u & 0xFF) * keep)) / outA);
        WriteArgb(x, y, ((uint)MathF.Round(outA * 255f) << 24) | ((uint)Mix(color >> 16, under >> 16) << 16)
            | ((uint)Mix(color >> 8, under >> 8) << 8) | Mix(color, under));
    }

    private void WriteArgb(int x, int y, uint argb)
    {
        Write(x, y, (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
        _written = true;
    }

    private void Write(int x, int y, byte r, byte g, byte b, byte a)
    {
        var tile = _work.Writable(RasterCel.KeyOf(x / RasterTile.Size, y / RasterTile.Size));
        int o = (((y % RasterTile.Size) * RasterTile.Size) + (x % RasterTile.Size)) * 4;
        tile.Pixels[o] = r; tile.Pixels[o + 1] = g; tile.Pixels[o + 2] = b; tile.Pixels[o + 3] = a;
        _written = true;
    }
}
