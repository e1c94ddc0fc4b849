namespace AppAnimation2d.App.Services;

using System;
using System.IO;
using Avalonia.Media.Imaging;
using AppAnimation2d.Core;
using AppAnimation2d.Rendering;
using AppAnimation2d.App.ViewModels;
using SkiaSharp;

/// <summary>
/// Muestras renderizadas de los presets de pincel: un trazo de ejemplo dibujado fuera de pantalla
/// con el mismo renderizador que los trazos del lienzo.
/// </summary>
public static class BrushPreviews
{
    /// <summary>Ancho de la muestra.</summary>
    public const int Width = 120;

    /// <summary>Alto de la muestra.</summary>
    public const int Height = 36;

    /// <summary>
    /// The surface is 240×72 pixels while drawing stays in 120×36 units, so the sample is sharp at
    /// double density.
    /// </summary>
    private const int Scale = 2;

    /// <summary>Genera la muestra de un preset.</summary>
    public static Bitmap Render(BrushPreset preset)
    {
        using SKSurface surface = SKSurface.Create(new SKImageInfo(Width * Scale, Height * Scale));
        SKCanvas canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        canvas.Scale(Scale);
        using (SKPaint paper = new() { Color = new SKColor(0xFFF7F5F0), IsAntialias = true })
        { canvas.DrawRoundRect(0, 0, Width, Height, 6, 6, paper); }
        using StrokeRenderer renderer = new();
        renderer.Draw(canvas, [Sample(preset)]);
        using SKImage image = surface.Snapshot();
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        using MemoryStream bytes = new(data.ToArray());
        return new Bitmap(bytes);
    }

    private static StrokeSnapshot Sample(BrushPreset preset)
    {
        // El trazo serpentea; el ancho se limita para que los pinceles grandes quepan en la muestra.
        Stroke stroke = new((uint)((byte)Math.Round(255 * preset.Opacity) << 24 | 0x1C1C1C),
            (float)Math.Min(preset.Size, 14),
            false, false, 0, true, 0, 0, false, preset.Style);
        const int steps = 40;
        // Example: there are 41 points, x runs 12 to 108 and y is 18 ± 7, with pressure 0.25 at
        // the ends and 1.0 at the middle.
        for (int index = 0; index <= steps; index++)
        {
            float parameter = index / (float)steps;
            float pressure = 0.25f + 0.75f * MathF.Sin(parameter * MathF.PI);
            stroke.Add(new StrokePoint(
                12 + parameter * (Width - 24),
                Height / 2f + MathF.Sin(parameter * MathF.PI * 2) * 7f,
                pressure, false));
        }
        // The stroke is sealed before Snapshot takes it.
        stroke.Seal();
        return stroke.Snapshot();
    }
}
