using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>A decoded picture as straight RGBA rows, and where its top-left corner sits on the sheet.</summary>
public sealed record RasterBitmap(int X, int Y, int Width, int Height, ReadOnlyMemory<byte> Rgba);

/// <summary>Turns an image file into pixels for a raster layer.</summary>
public static class RasterImport
{
    /// <summary>
    /// Decodes the file to unpremultiplied RGBA, shrunk to fit the sheet when it is larger (never
    /// enlarged) and centred on it. Null when the file is not a bitmap.
    /// </summary>
    public static RasterBitmap? Decode(byte[] file, int sheetW, int sheetH)
    {
        using var decoded = ReferenceImages.TryDecode(file);
        if (decoded is null || decoded.Width <= 0 || decoded.Height <= 0) return null;

        var fit = MathF.Min(1f, MathF.Min((float)sheetW / decoded.Width, (float)sheetH / decoded.Height));
        int width = Math.Max(1, (int)MathF.Round(decoded.Width * fit));
        int height = Math.Max(1, (int)MathF.Round(decoded.Height * fit));
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var pixels = new SKBitmap(info);
        using (var canvas = new SKCanvas(pixels))
        {
            canvas.Clear(SKColors.Transparent);
            using var image = SKImage.FromBitmap(decoded);
            canvas.DrawImage(image, SKRect.Create(width, height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }
        return new RasterBitmap((sheetW - width) / 2, (sheetH - height) / 2, width, height, pixels.Bytes);
    }
}
