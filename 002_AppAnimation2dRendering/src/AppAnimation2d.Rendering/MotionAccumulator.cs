using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Resolves shutter samples into one frame. Each sample is a complete instant at a fractional time, prepared
/// with the shutter forced to zero.
/// </summary>
public static class MotionAccumulator
{
    /// <summary>Shutter samples taken per frame.</summary>
    public const int Samples = 12;

    /// <summary>The shutter angle used when none was chosen: half of the frame's span.</summary>
    public const float DefaultShutter = 180f;

    /// <summary>
    /// Prepares the instants spread evenly across the shutter span around the given time, clamped to the
    /// project's frames.
    /// </summary>
    public static FrameScene[] Instants(AnimationProject project, int frame, float subFrame, FrameRenderOptions options)
    {
        var fraction = options.Shutter / 360f;
        // With the shutter forced to zero, each prepared instant is a single moment rather than
        // being sampled again.
        var forced = options with { Shutter = 0 };
        var last = project.FrameCount - 1;
        var scenes = new FrameScene[Samples];
        for (var index = 0; index < scenes.Length; index++)
        {
            // Offsets are centred on the time. With shutter 180 (fraction 0.5), index 0 sits at
            // -0.229 frames and index 11 at +0.229.
            var clamped = Math.Clamp(frame + subFrame + (fraction * ((index + 0.5f) / scenes.Length - 0.5f)), 0, last);
            var whole = Math.Min((int)MathF.Floor(clamped), last);
            scenes[index] = FrameExporter.Prepare(project, whole, clamped - whole, forced);
        }
        return scenes;
    }

    /// <summary>
    /// Averages the renders of the scene's samples on a half-float surface and returns the result as an
    /// 8-bit bitmap.
    /// </summary>
    public static SKBitmap Render(FrameScene scene, int width, int height, StrokeRenderer renderer, FrameRenderOptions options)
    {
        var forced = options with { Shutter = 0 };
        // Half-float keeps the twelve 1/12-weighted sums from being rounded away, as they would be
        // on 8-bit.
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.RgbaF16, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Transparent);
        // Plus with alpha 1/n adds each sample at one n-th, so the sum is the mean.
        using (var paint = new SKPaint { BlendMode = SKBlendMode.Plus, ColorF = new SKColorF(1, 1, 1, 1f / scene.Samples.Length) })
        {
            foreach (var sample in scene.Samples)
            {
                using var instant = FrameExporter.Render(sample, width, height, renderer, forced);
                surface.Canvas.DrawBitmap(instant, 0, 0, paint);
            }
        }
        var averaged = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var snapshot = surface.Snapshot())
        {
            // Reading into the Bgra8888 bitmap converts the half-float pixels down to 8-bit.
            snapshot.ReadPixels(averaged.Info, averaged.GetPixels(), averaged.RowBytes, 0, 0);
        }
        return averaged;
    }
}
