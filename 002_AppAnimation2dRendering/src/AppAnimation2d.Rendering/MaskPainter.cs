using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Draws layer content through a mask using the universal pattern: the content is drawn into an isolated
/// layer, the mask is drawn through a paint whose blend mode decides how the two meet, and the masked
/// result is composited onto whatever was there. Alpha masking keys off the mask's own alpha; inverted
/// keeps only what the mask did not cover.
/// </summary>
public static class MaskPainter
{
    public static void Draw(SKCanvas canvas, bool inverted, Action<SKCanvas> content, Action<SKCanvas> matte)
    {
        // The outer layer isolates the content, so the mask cuts only what is drawn here and never
        // the pixels already beneath.
        canvas.SaveLayer();
        content(canvas);
        using (var paint = new SKPaint { BlendMode = inverted ? SKBlendMode.DstOut : SKBlendMode.DstIn })
        {
            // DstIn keeps content where the matte has alpha and DstOut keeps it where the matte
            // has none; the matte is drawn normally first.
            canvas.SaveLayer(paint);
            matte(canvas);
            canvas.Restore();
        }
        canvas.Restore();
    }
}
