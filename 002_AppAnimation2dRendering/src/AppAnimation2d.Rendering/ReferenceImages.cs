using System.Runtime.CompilerServices;
using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Picture layers: decoding an imported file into a <see cref="ReferenceImage"/> placed on the
/// sheet, and drawing one. The decoded image is cached per <see cref="ReferenceImage.Data"/>, so
/// moving, scaling or turning a picture never decodes it again.
/// </summary>
public static class ReferenceImages
{
    private static readonly ConditionalWeakTable<byte[], SKImage> Decoded = new();
    private static readonly SKSamplingOptions Smooth = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    /// <summary>The file as a picture centred on the sheet, scaled to fit inside it; null when the
    /// bytes are not an image Skia can read (PNG, JPEG, WebP, GIF, BMP...).</summary>
    public static ReferenceImage? Import(byte[] data, string name, int sheetW, int sheetH)
    {
        var image = ImageOf(data);
        if (image is null) return null;
        var fit = MathF.Min((float)sheetW / image.Width, (float)sheetH / image.Height);
        return new ReferenceImage(name, data, image.Width, image.Height, 0, 0, 1f)
            .CenteredAt(sheetW / 2f, sheetH / 2f, fit);
    }

    /// <summary>The picture's own rectangle, unturned: its corner (X, Y) and its scaled size. The
    /// turning is about (X, Y).</summary>
    public static SKRect Bounds(ReferenceImage image)
        => SKRect.Create(image.X, image.Y, image.Width * image.Scale, image.Height * image.Scale);

    /// <summary>Draws the picture at its place, scale and turn. Nothing when it can't be decoded.</summary>
    public static void Draw(SKCanvas canvas, ReferenceImage image)
    {
        var decoded = ImageOf(image.Data);
        if (decoded is null) return;
        canvas.Save();
        canvas.Translate(image.X, image.Y);
        if (image.Rotation != 0) canvas.RotateDegrees(image.Rotation);
        canvas.Scale(image.Width * image.Scale / decoded.Width, image.Height * image.Scale / decoded.Height);
        canvas.DrawImage(decoded, 0, 0, Smooth);
        canvas.Restore();
    }

    /// <summary>The file decoded to a bitmap the caller owns; null when it isn't an image.</summary>
    public static SKBitmap? TryDecode(byte[] data)
    {
        if (data is not { Length: > 0 }) return null;
        try
        {
            return SKBitmap.Decode(data);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static SKImage? ImageOf(byte[] data)
    {
        if (data is not { Length: > 0 }) return null;
        if (Decoded.TryGetValue(data, out var cached)) return cached;
        using var bitmap = TryDecode(data);
        if (bitmap is null) return null;
        var image = SKImage.FromBitmap(bitmap);
        if (image is null) return null;
        return Decoded.GetValue(data, _ => image);
    }
}
