namespace AppAnimation2d.App.Services;

using System;
using System.IO;
using Avalonia.Media.Imaging;
using AppAnimation2d.Core;
using AppAnimation2d.Rendering;
using SkiaSharp;

/// <summary>
/// Miniaturas de dibujos: los trazos se centran y se ajustan a la cartela; los borradores no cuentan para el encuadre.
/// </summary>
public static class DrawingThumbs
{
    /// <summary>Ancho de la cartela en píxeles independientes del dispositivo.</summary>
    public const double BoxWidth = 104;

    /// <summary>Alto de la cartela en píxeles independientes del dispositivo.</summary>
    public const double BoxHeight = 78;

    private const int Scale = 2;
    private const float Margin = 0.12f;
    private const uint Paper = 0xFFF7F5F0;

    /// <summary>Caja que envuelve los trazos visibles, o nada si no hay puntos.</summary>
    public static Box? BoundsOf(StrokeSnapshot[] strokes)
    {
        // Extreme starting values are replaced by the first point. An empty array or eraser-only
        // strokes give null.
        float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
        bool any = false;
        foreach (StrokeSnapshot stroke in strokes)
        {
            // Erasers are left out of the framing, but Render still draws them.
            if (stroke.IsEraser) { continue; }
            foreach (StrokePoint point in stroke.Points)
            {
                any = true;
                left = Math.Min(left, point.X);
                right = Math.Max(right, point.X);
                top = Math.Min(top, point.Y);
                bottom = Math.Max(bottom, point.Y);
            }
        }
        return any ? new Box(left, top, right, bottom) : null;
    }

    /// <summary>Genera el bitmap de la cartela a doble resolución.</summary>
    public static Bitmap Render(StrokeSnapshot[] strokes, Box bounds)
    {
        // A floor of 1 keeps a single point or a straight line from dividing by zero.
        float spanWidth = Math.Max(1, bounds.Right - bounds.Left);
        float spanHeight = Math.Max(1, bounds.Bottom - bounds.Top);
        // Example: for 200×100 bounds, pad = 24 and scale = min(104/248, 78/148) ≈ 0.419, so width
        // limits the fit.
        float pad = Math.Max(spanWidth, spanHeight) * Margin;
        float scale = (float)Math.Min(BoxWidth / (spanWidth + 2 * pad), BoxHeight / (spanHeight + 2 * pad));
        using SKSurface surface = SKSurface.Create(new SKImageInfo((int)(BoxWidth * Scale), (int)(BoxHeight * Scale)));
        SKCanvas canvas = surface.Canvas;
        canvas.Clear(new SKColor(Paper));
        // Scaling by Scale as well maps the 104×78 box onto the 208×156 pixel surface.
        canvas.Scale(scale * Scale);
        // The translation is in stroke units after scaling, and centers the span in the box on
        // both axes.
        canvas.Translate((float)(BoxWidth / scale - spanWidth) / 2f - bounds.Left,
            (float)(BoxHeight / scale - spanHeight) / 2f - bounds.Top);
        using (StrokeRenderer renderer = new())
        { renderer.Draw(canvas, strokes); }
        using SKImage image = surface.Snapshot();
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        using MemoryStream bytes = new(data.ToArray());
        return new Bitmap(bytes);
    }
}
