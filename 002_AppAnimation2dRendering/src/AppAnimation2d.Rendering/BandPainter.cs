/*
 * Blurs content only inside a straight band, using a linear gradient mask that is opaque across
 * the band and fades at its edges. The mask keeps a Gaussian-blurred copy inside the band and a
 * sharp copy outside, and the two are composited in nested layers.
 */
using System.Numerics;
using AppAnimation2d.Core.Nodes;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Band blur (G3-05). Mask → outside; center core = content blurred; outer stays sharp = content.
/// </summary>
public static class BandPainter
{
    /// <summary>Three Porter-Duff layers (dart LINE_BANDSHADER). content must be momentary.</summary>
    public static void Draw(SKCanvas canvas, BlurSpec spec, SKRect sheet, Action<SKCanvas> content)
    {
        // One mask feeds both the DstIn and DstOut paints, so the blurred and sharp halves
        // complement each other.
        using var mask = Mask(spec);
        var inner = spec with { Mode = BlurMode.Gaussian };
        using var innerFilter = BlurPainter.Gaussian(inner, sheet);
        using var dstIn = new SKPaint { ImageFilter = innerFilter };
        using var maskInside = new SKPaint { Shader = mask, BlendMode = SKBlendMode.DstIn };
        using var maskOutside = new SKPaint { Shader = mask, BlendMode = SKBlendMode.DstOut };
        using var none = new SKPaint { BlendMode = SKBlendMode.SrcOver };

        canvas.SaveLayer(); // layer 1 (Porter-Duff: must open a real layer)
        canvas.SaveLayer(); // layer 2
        canvas.SaveLayer(dstIn);
        content(canvas);
        canvas.Restore();
        // DstIn keeps the blurred copy only where the mask is opaque.
        canvas.DrawPaint(maskInside);

        canvas.Restore();
        canvas.SaveLayer(none);
        content(canvas);
        // DstOut erases the sharp copy where the mask is opaque, so it survives only outside the
        // band.
        canvas.DrawPaint(maskOutside);
        canvas.Restore();
        canvas.Restore();
    }

    private static SKShader Mask(BlurSpec spec)
    {
        float angle = spec.Angle * MathF.PI / 180f;
        // Angle 0 gives the normal (0,1), so the band runs horizontally.
        var normal = new SKPoint(-MathF.Sin(angle), MathF.Cos(angle));
        float half = MathF.Max(spec.BandWidth + spec.Feather, 0.5f);
        var from = new SKPoint(spec.CenterX - normal.X * half, spec.CenterY - normal.Y * half);
        var to = new SKPoint(spec.CenterX + normal.X * half, spec.CenterY + normal.Y * half);
        // With BandWidth 10 and Feather 4, half is 14 and f is 4/28≈0.14. Each edge then fades
        // over 4 units of the 28-unit gradient.
        float f = spec.Feather / (2 * half);
        return SKShader.CreateLinearGradient(from, to, Inside,
            new[] { 0f, f, 1 - f, 1 }, SKShaderTileMode.Clamp);
    }
    private static readonly SKColor[] Inside =
        { SKColors.Transparent, SKColors.Black, SKColors.Black, SKColors.Transparent };
}
