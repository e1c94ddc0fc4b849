/*
 * Paints page chrome on a SkiaSharp canvas: a paper background, a dimmed ghost of a recorded
 * picture, and a frame with ruler ticks. Sizes are divided by zoom, and the scaled checker shader
 * and the ghost color filter are cached in static fields and rebuilt only when zoom or opacity
 * changes.
 */
using SkiaSharp;

namespace AppAnimation2d.App.Controls;

internal static class SheetPainter
{
    private const float Cell = 9f;
    private static readonly SKColor Light = new(166, 172, 184);
    private static readonly SKColor Dark = new(149, 156, 169);
    private static readonly SKColor Edge = new(159, 180, 232, 210);
    private static readonly SKShader Checker = CreateChecker();

    /// <summary>
    /// A 2x2 tile with Light on the diagonal and Dark off it; repeat tiling turns it into an
    /// endless checkerboard.
    /// </summary>
    private static SKShader CreateChecker()
    {
        using var bitmap = new SKBitmap(2, 2, false);
        bitmap.SetPixel(0, 0, Light);
        bitmap.SetPixel(1, 1, Light);
        bitmap.SetPixel(1, 0, Dark);
        bitmap.SetPixel(0, 1, Dark);
        return SKShader.CreateBitmap(bitmap, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat);
    }

    public static void Paper(SKCanvas canvas, SKRect page, SKColor background, float zoom)
    {
        // A fully transparent background is shown as the checkerboard instead of being filled.
        if (background.Alpha == 0)
        {
            // The shader is rebuilt only when zoom changes, and the previous one is disposed
            // first. Scaling by Cell/zoom makes each square Cell/zoom units wide, e.g. 4.5 at zoom
            // 2.
            if (_scaled is null || Math.Abs(_scaledZoom - zoom) > 1e-6f)
            {
                _scaled?.Dispose();
                _scaled = Checker.WithLocalMatrix(SKMatrix.CreateScale(Cell / zoom, Cell / zoom));
                _scaledZoom = zoom;
            }
            using var stroke = new SKPaint { Shader = _scaled, IsAntialias = false };
            canvas.DrawRect(page, stroke);
            return;
        }
        using var fill = new SKPaint { Color = background };
        canvas.DrawRect(page, fill);
    }

    private static SKShader? _scaled;
    private static float _scaledZoom = -1f;
    private static (float Value, SKColorFilter Filter)? _ghostFilter;

    private static SKColorFilter GhostFilter(float opacity)
    {
        // The last filter is reused only for exactly the same opacity; any other value replaces
        // the cache.
        if (_ghostFilter is var (value, filter) && value == opacity) return filter;
        // Each color output is the same weighted sum of input RGB plus its own offset, and alpha
        // becomes input alpha times 0.55 × opacity.
        var matrix = new[]
        {
            0.13f, 0.26f, 0.05f, 0f, 0.42f,
            0.13f, 0.26f, 0.05f, 0f, 0.45f,
            0.13f, 0.26f, 0.05f, 0f, 0.52f,
            0f, 0f, 0f, 0.55f * opacity, 0f,
        };
        var result = SKColorFilter.CreateColorMatrix(matrix);
        _ghostFilter = (opacity, result);
        return result;
    }

    public static void Ghost(SKCanvas canvas, SKPicture picture, SKRect page, float opacity = 1f)
    {
        // Save and Restore keep the page clip from affecting later drawing.
        canvas.Save();
        canvas.ClipRect(page);
        using var paint = new SKPaint { ColorFilter = GhostFilter(opacity) };
        canvas.DrawPicture(picture, paint);
        canvas.Restore();
    }

    public static void Frame(SKCanvas canvas, SKRect page, float zoom)
    {
        var thin = 1.5f / zoom;
        using var stroke = new SKPaint { Color = Edge, Style = SKPaintStyle.Stroke, StrokeWidth = thin, IsAntialias = true };
        canvas.DrawRect(page, stroke);
        var tick = 7f / zoom;
        // Nine ticks per edge, one at each tenth, are drawn outward from the page. The middle one
        // is 1.8 times longer, e.g. 3.5 and 6.3 units at zoom 2.
        for (var step = 1; step < 10; step++)
        {
            var px = page.Left + page.Width * step / 10f;
            var py = page.Top + page.Height * step / 10f;
            var mark = step == 5 ? tick * 1.8f : tick;
            canvas.DrawLine(px, page.Top - mark, px, page.Top, stroke);
            canvas.DrawLine(px, page.Bottom, px, page.Bottom + mark, stroke);
            canvas.DrawLine(page.Left - mark, py, page.Left, py, stroke);
            canvas.DrawLine(page.Right, py, page.Right + mark, py, stroke);
        }
    }
}
