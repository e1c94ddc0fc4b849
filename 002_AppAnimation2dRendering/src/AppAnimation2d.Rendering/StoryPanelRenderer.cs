using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// A panel's sketch: strokes only. Transform and motion belong to the scene, camera and clip to the
/// render settings — read it here and they would redraw while the panel stays still, and travel with
/// the render the panel is meant to stand for.
/// </summary>
public static class StoryPanelRenderer
{
    private static readonly SKColor Paper = SKColors.White;

    /// <summary>Known without rendering, so a grid decides its split before it measures any cell.</summary>
    public static bool HasSketch(AnimationProject project, int index)
        => index >= 0 && index < project.Storyboard.Count && (project.Storyboard.PeekDrawing(project.Storyboard.Panels[index].Id)?.Strokes?.Count ?? 0) > 0;

    /// <summary>
    /// One panel at <paramref name="width"/>×<paramref name="height"/> on paper, its sketch fit into it.
    /// </summary>
    public static SKBitmap Render(AnimationProject project, int index, int width, int height)
    {
        // Not disposed here; the caller owns the returned bitmap.
        SKBitmap bitmap = new(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using SKCanvas canvas = new(bitmap);
        canvas.Clear(Paper);
        using StrokeRenderer renderer = new();
        Draw(canvas, renderer, project, project.Storyboard.Panels[index].Id,
            SKRect.Create(width, height));
        return bitmap;
    }

    /// <summary>Fit into <paramref name="box"/>'s top-left corner over the sheet's paper; returns the
    /// drawn rect, which keeps the canvas's aspect whatever the box is.</summary>
    public static SKRect Draw(SKCanvas canvas, StrokeRenderer renderer, AnimationProject project, Guid id, SKRect box)
    {
        CanvasSettings settings = project.Canvas;
        // The smaller ratio fits the whole canvas. 1920×1080 into a 400×400 box scales by about
        // 0.208, giving 400×225 at the box's top-left.
        float scale = Math.Min(box.Width / settings.Width, box.Height / settings.Height);
        SKRect target = SKRect.Create(box.Left, box.Top, settings.Width * scale, settings.Height * scale);
        using (SKPaint paper = new() { Color = Paper })
            canvas.DrawRect(target, paper);

        DrawingDocument? document = project.Storyboard.PeekDrawing(id);
        if (document?.Strokes is not { Count: > 0 } strokes) return target;
        canvas.Save();
        // Clipped to the paper so strokes beyond the canvas stay inside the panel.
        canvas.ClipRect(target);
        canvas.Translate(target.Left, target.Top);
        canvas.Scale(scale);
        renderer.Draw(canvas, document.Snapshot());
        canvas.Restore();
        return target;
    }
}
