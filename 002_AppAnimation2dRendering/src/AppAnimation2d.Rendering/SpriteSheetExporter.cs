using AppAnimation2d.Core;
using AppAnimation2d.Core.Export;
using AppAnimation2d.Core.Video;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Renders every output frame into a transparent grid and writes each page as a PNG beside its JSON
/// atlas; <see cref="SpriteSheetLayout"/> plans the pages and their slots. Each frame is a
/// <see cref="FrameExporter"/> render, so it goes through the same pipeline as a single frame.
/// </summary>
public static class SpriteSheetExporter
{
    /// <summary>Writes the pages and their atlases under the request's directory; returns it.</summary>
    public static string Export(AnimationProject project, ExportRequest request, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        Directory.CreateDirectory(request.Path);
        int frames = request.OutputFrames(project.AuthorFps);
        SpriteSheetPage[] pages = SpriteSheetLayout.Plan(frames, request.Width, request.Height, 4096);
        int[] durations = SpriteSheetLayout.Durations(frames, request.Rate);
        using StrokeRenderer renderer = new();
        for (int p = 0; p < pages.Length; p++)
        {
            // A single page keeps the bare base name. Several pages are numbered from 1: base-1,
            // base-2.
            string name = pages.Length == 1 ? request.BaseName : $"{request.BaseName}-{p + 1}";
            WritePage(project, request, pages[p], renderer, name, progress, frames, cancellationToken);
            using FileStream json = File.Create(Path.Combine(request.Path, name + ".json"));
            // Every page's atlas carries the full duration list and the shared base name.
            SpriteSheetJson.Write(json, pages[p], $"{name}.png", request.BaseName, request.Width, request.Height, durations);
        }

        progress?.Report(1);
        return request.Path;
    }

    /// <summary>Draws the page's frames into their slots and writes the page as PNG.</summary>
    private static void WritePage(AnimationProject project, ExportRequest request, SpriteSheetPage page, StrokeRenderer renderer, string name, IProgress<double>? progress, int total, CancellationToken cancellationToken)
    {
        using SKBitmap sheet = new(new SKImageInfo(page.Width, page.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (SKCanvas canvas = new(sheet))
        {
            canvas.Clear(SKColors.Transparent);
            for (int output = page.First; output < page.First + page.Count; output++)
            {
                // Checked once per frame. Pages already written stay on disk when it throws.
                cancellationToken.ThrowIfCancellationRequested();
                var (frame, t) = ProjectTime.At(output, project.AuthorFps, request.Rate);
                using SKBitmap cell = FrameExporter.Render(project, Math.Min(request.Last, request.First + frame), request.Width, request.Height, renderer, t, request.RenderOptions);
                var (x, y) = SpriteSheetLayout.Origin(page, output, request.Width, request.Height);
                canvas.DrawBitmap(cell, x, y);
                // This reports output/total before the frame is counted, so 1 comes only from
                // Export once every page is written.
                progress?.Report((double)output / total);
            }
        }

        using SKData data = sheet.Encode(SKEncodedImageFormat.Png, 100);
        using FileStream file = File.Create(Path.Combine(request.Path, $"{name}.png"));
        data.SaveTo(file);
    }
}
