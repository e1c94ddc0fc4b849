using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Renders a frame of a project to a small PNG thumbnail. Pure SkiaSharp, with no UI types.
/// </summary>
public static class ThumbnailRenderer
{
    /// <summary>Encoder quality passed along with the PNG format.</summary>
    private const int PngQuality = 100;

    /// <summary>
    /// Draws frame <paramref name="frame"/> of <paramref name="project"/> into a 256x144
    /// letterboxed PNG. The frame index is clamped to the project's frames, and the background
    /// is the project's. Callers guarantee the project has at least one frame.
    /// </summary>
    public static byte[] RenderPng(AnimationProject project, int frame)
    {
        var (w, h) = project.OutputSize;
        // Fit inside 256 × 144. A 1920 × 1080 project scales by 0.1333 to 256 × 144. A square 1080
        // project becomes 144 × 144, centred 56 in from each side.
        var scale = MathF.Min(256f / w, 144f / h);
        // At least one pixel on each side, even for extreme aspect ratios.
        var drawW = Math.Clamp((int)MathF.Round(w * scale), 1, 256);
        var drawH = Math.Clamp((int)MathF.Round(h * scale), 1, 144);

        using var surface = SKSurface.Create(new SKImageInfo(256, 144, SKColorType.Rgba8888, SKAlphaType.Premul));
        surface.Canvas.Clear(new SKColor(project.Canvas.Background));
        // With zero frames the upper bound falls below the lower one and Math.Clamp throws.
        using (var frameBitmap = FrameExporter.Render(project, Math.Clamp(frame, 0, project.FrameCount - 1), drawW, drawH))
        {
            surface.Canvas.DrawBitmap(
                frameBitmap, (256 - drawW) / 2f, (144 - drawH) / 2f);
        }

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, PngQuality);
        return data.ToArray();
    }
}
