using AppAnimation2d.Core.Nodes;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Approximates motion blur by superposing transformed copies. Every copy below wears an equal share of the
/// opacity and the group accumulates in <c>Plus</c> mode, so the copies of what moves along the motion path
/// average into a smear instead of faint ghosts; where nothing moves every copy covers the same pixels and
/// the image is unchanged.
/// </summary>
public static class MotionPainter
{
    public static void Draw(SKCanvas canvas, EffectMotion motion, int count, bool draft, Action<SKCanvas, int> drawItem)
    {
        // Draft halves the copies from four samples up, each copy then taking a larger share.
        var stride = draft && motion.Samples >= 4 ? 2 : 1;
        // Ceiling division: 5 samples with stride 2 give 3 copies (samples 0, 2, 4).
        var copies = (motion.Samples + stride - 1) / stride;
        var opacity = 255f / copies;
        using var paint = new SKPaint { BlendMode = SKBlendMode.Plus };
        // The outer layer lets the copies sum among themselves before the group composites
        // normally.
        canvas.SaveLayer();
        for (var sample = 0; sample < motion.Samples; sample += stride)
        {
            // Rounding each running total against the last one keeps the shares summing to the whole
            // opacity.
            paint.Color = SKColors.White.WithAlpha((byte)(MathF.Floor(opacity * ((sample / stride) + 1)) - MathF.Floor(opacity * (sample / stride))));
            canvas.SaveLayer(paint);
            for (var i = 0; i < count; i++)
            {
                canvas.Save();
                // Deltas are item-major: each item holds motion.Samples consecutive entries.
                SkiaMatrix.Apply(canvas, motion.Deltas[(i * motion.Samples) + sample]);
                drawItem(canvas, i);
                canvas.Restore();
            }
            canvas.Restore();
        }
        canvas.Restore();
    }
}
