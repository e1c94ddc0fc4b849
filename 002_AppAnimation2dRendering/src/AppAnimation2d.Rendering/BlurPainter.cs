using AppAnimation2d.Core.Nodes;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Section-blur rendering: the content records once into a picture, then replays
/// inside a saveLayer carrying the image filter. Radius chosen to match the dart
/// visually (≈ gauss 7.3 → sigma 3.65); the v2 File converter owns the exact map.
/// </summary>
public static class BlurPainter
{
    /// <param name="content">Must be momentary: called once (archived value semantics).</param>
    /// <param name="draft">Gesture preview, passed on to the line blur.</param>
    public static void Draw(SKCanvas canvas, BlurSpec spec, SKRect sheet, bool draft,
        Action<SKCanvas> content)
    {
        // Identity specs draw the content unfiltered.
        if (spec.IsIdentity) { content(canvas); return; }
        // The band path draws the content twice, once blurred and once sharp.
        if (spec.Mode == BlurMode.Band) { BandPainter.Draw(canvas, spec, sheet, content); return; }
        // G3-04: dart BLURTYPE_AVERAGEBLUR's TileRule => clamp edges (no transparent
        // fringe appearing at the subject's border); G3-03: the streak mode replays
        // through a one-directional blur, the picked angle is the streak LENGTH axis.
        bool streak = spec.Mode == BlurMode.Streak && spec.Edges != BlurEdges.Extend;
        if (spec.Mode != BlurMode.Gaussian && !streak)
        {
            // When LineBlur declines, the content is still drawn, sharp.
            if (!LineBlur.Draw(canvas, spec, sheet, draft, content)) content(canvas);
            return;
        }
        using var picture = Recorded(canvas, content);

        // An empty recording draws nothing.
        if (picture.CullRect.IsEmpty) return;
        var cull = picture.CullRect;
        // The visible offscreen is the dirty rect that blur actually invalidates.
        using var filter = streak ? Streak(spec, new SKPoint(cull.MidX, cull.MidY)) : Gaussian(spec, sheet);
        using var paint = new SKPaint { ImageFilter = filter };
        // Gaussian sigma is radius/2, so 1.5 × radius covers 3 sigma; radius 10 inflates by 17 on
        // each side. Streak sigma is smaller, so this also covers it.
        cull.Inflate(spec.Radius * 1.5f + 2, spec.Radius * 1.5f + 2);
        canvas.SaveLayer(cull, paint);
        canvas.DrawPicture(picture);
        canvas.Restore();
    }

    /// <summary>The content once, recorded — momentary, so value semantics hold.</summary>
    internal static SKPicture Recorded(SKCanvas canvas, Action<SKCanvas> content)
    {
        var bounds = canvas.LocalClipBounds;
        // Grows the clip by its own size on each side (100×80 becomes 300×240), so content just
        // off-screen still bleeds in.
        bounds.Inflate(bounds.Width, bounds.Height);
        using var recorder = new SKPictureRecorder();
        // With the bounding-box hierarchy, the picture's CullRect shrinks to what was drawn;
        // Draw's empty check and layer bounds rely on that.
        content(recorder.BeginRecording(bounds, true));
        return recorder.EndRecording();
    }

    public static SKImageFilter Gaussian(BlurSpec spec, SKRect sheet)
    {
        // Radius 7.3 gives sigma 3.65; the floor keeps sigma positive.
        float sigma = MathF.Max(spec.Radius / 2f, 0.01f);
        // G3-04: dart TileRule: Decal default vs Clamp edges (no
        // transparent fringe at the subject's border).
        var blur = spec.Edges == BlurEdges.Extend
            ? SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp, null, sheet)
            : SKImageFilter.CreateBlur(sigma, sigma);
        // Clip: SrcIn keeps the blur only where the unfiltered input has alpha.
        if (!spec.Clip) return blur;
        using (blur)
            return SKImageFilter.CreateBlendMode(SKBlendMode.SrcIn, null, blur);
    }

    /// <summary>One-directional blur along <paramref name="pivot"/>'s line at the spec's angle: rotate -angle → blur(radius, 0) → rotate back.</summary>
    public static SKImageFilter Streak(BlurSpec spec, SKPoint pivot)
    {
        // A box of length L has standard deviation L/√12, so radius 12 gives sigma ≈ 3.46.
        float sigma = MathF.Max(spec.Radius / MathF.Sqrt(12f), 0.01f);
        var unrotate = SKMatrix.CreateRotationDegrees(-spec.Angle, pivot.X, pivot.Y);
        using var aligned = SKImageFilter.CreateMatrix(in unrotate, Linear, null);
        using var blurred = SKImageFilter.CreateBlur(sigma, 0, aligned);
        var reorient = SKMatrix.CreateRotationDegrees(spec.Angle, pivot.X, pivot.Y);
        var oriented = SKImageFilter.CreateMatrix(in reorient, Linear, blurred);
        if (!spec.Clip) return oriented;
        using (oriented)
            return SKImageFilter.CreateBlendMode(SKBlendMode.SrcIn, null, oriented);
    }

    private static readonly SKSamplingOptions Linear = new(SKFilterMode.Linear);
}
