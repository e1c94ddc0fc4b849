using System;
using System.Collections;

namespace AppAnimation2d.Core.Raster;

/// <summary>A set of pixels of a sheet-sized raster: the pixels a piece owns, or the ones to erase.</summary>
public sealed class RasterRegion(int width, int height)
{
    private readonly BitArray _pixels = new(width * height);

    public int Width { get; } = width;
    public int Height { get; } = height;

    /// <summary>Whether the pixel is in the region; outside the sheet nothing is.</summary>
    public bool this[int x, int y]
    {
        get => (uint)x < (uint)Width && (uint)y < (uint)Height && _pixels[(y * Width) + x];
        set { if ((uint)x < (uint)Width && (uint)y < (uint)Height) _pixels[(y * Width) + x] = value; }
    }

    public bool IsEmpty => !_pixels.HasAnySet();

    /// <summary>Adds another region of the same size.</summary>
    public void Union(RasterRegion other)
    {
        if (other.Width != Width || other.Height != Height) throw new ArgumentException("Regions of different sizes.", nameof(other));
        _pixels.Or(other._pixels);
    }
}

/// <summary>Pixels cut out of a raster: where they were (left, top), their size, and RGBA bytes row by row.</summary>
public sealed record RasterPixels(int Left, int Top, int Width, int Height, byte[] Rgba);
