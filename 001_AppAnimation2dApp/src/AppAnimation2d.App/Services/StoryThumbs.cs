using System;
using System.IO;
using Avalonia.Media.Imaging;
using AppAnimation2d.Core;
using AppAnimation2d.Rendering;
using SkiaSharp;

namespace AppAnimation2d.App.Services;

// Poster frames for the story tray. Frame caches on disk hold a single frame
// until the timeline is opened after a launch, so cells would stay blank;
// rendering one on demand keeps the tray usable straight away.
public static class StoryThumbs
{
    // The tray variant's cell, at double resolution.
    public const double BoxWidth = 192;
    public const double BoxHeight = 120;
    private const int Scale = 2;

    private const uint Paper = 0xFFF7F5F0;

    public static Bitmap Render(StrokeSnapshot[] strokes, int sheetWidth, int sheetHeight)
    {
        // Fit inside the cell keeping the aspect ratio: a 1920×1080 sheet gives min(0.1, 0.111) =
        // 0.1, so 192×108, and a 384×216 surface at Scale 2.
        var fit = Math.Min(BoxWidth / sheetWidth, BoxHeight / sheetHeight);
        // Clamped to 1 so a very thin sheet still yields a valid surface.
        var width = Math.Max(1, (int)Math.Round(sheetWidth * fit));
        var height = Math.Max(1, (int)Math.Round(sheetHeight * fit));

        using var surface = SKSurface.Create(new SKImageInfo(width * Scale, height * Scale));
        var canvas = surface.Canvas;
        canvas.Clear(new SKColor(Paper));
        // One transform maps sheet coordinates to surface pixels, so strokes are drawn in their
        // own units.
        canvas.Scale((float)(fit * Scale));

        using (var renderer = new StrokeRenderer())
            renderer.Draw(canvas, strokes);

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());
        return new Bitmap(stream);
    }
}
