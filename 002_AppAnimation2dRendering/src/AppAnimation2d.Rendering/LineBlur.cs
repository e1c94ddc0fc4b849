using AppAnimation2d.Core.Nodes;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Accumulates transformed copies to approximate a line, zoom or spin blur. The scene is recorded once into an
/// enlarged picture, then redrawn at several copies and averaged in `Plus` mode.
/// </summary>
/// <remarks>
/// Every copy carries one share of the alpha, one over the copy count, and every copy is the same recording
/// drawn through a shifted matrix.
/// </remarks>
internal static class LineBlur
{
    private static readonly SKSamplingOptions Linear = new(SKFilterMode.Linear);
    /// <summary>Pixel budget of the offscreen area the blur is drawn into.</summary>
    private const float MaxPixels = 1 << 24;
    /// <summary>Upper bound on the copies of one pass; see `Passes`.</summary>
    private const int MaxCopies = 32;

    /// <summary>
    /// Draws the recorded scene through the pipeline. Returns false, leaving nothing drawn, when the scale is
    /// degenerate or the blur would move the content by less than a pixel.
    /// </summary>
    public static bool Draw(SKCanvas canvas, BlurSpec spec, SKRect sheet, bool draft, Action<SKCanvas> content)
    {
        var local = canvas.LocalClipBounds;
        if (local.IsEmpty)
        {
            return true;
        }
        using var picture = Record(content, local, spec, sheet);
        var transform = canvas.TotalMatrix;
        var scale = MathF.Sqrt(MathF.Abs((transform.ScaleX * transform.ScaleY) - (transform.SkewX * transform.SkewY))) * (draft ? 0.5f : 1);
        if (picture.CullRect.IsEmpty)
        {
            return true;
        }
        // Only the visible area, widened by half the blur's reach, is blurred.
        var farthest = Farthest(picture.CullRect, spec.CenterX, spec.CenterY);
        var apron = MathF.Min(Shift(spec, farthest) / 2, Math.Max(local.Width, local.Height));
        var area = local;
        area.Inflate(apron, apron);
        var recorded = picture.CullRect;
        recorded.Inflate(apron, apron);
        if (!area.IntersectsWith(recorded))
        {
            return true;
        }
        area.Intersect(recorded);
        // Keeps the offscreen area within the pixel budget.
        var result = area.Width * area.Height * scale * scale;
        if (result > MaxPixels)
        {
            scale *= MathF.Sqrt(MaxPixels / result);
        }
        var pixels = Shift(spec, farthest) * scale;
        if (!float.IsFinite(scale) || scale <= 0 || pixels < 1)
        {
            return false;
        }
        var type = draft ? SKColorType.Rgba8888 : SKColorType.RgbaF16;
        var info = new SKImageInfo(Math.Max(1, (int)MathF.Ceiling(area.Width * scale)), Math.Max(1, (int)MathF.Ceiling(area.Height * scale)), type, SKAlphaType.Premul);
        var place = new Placement(area, scale, sheet, spec.Edges == BlurEdges.Extend);
        using var source = Render(canvas, info, draw => { draw.Scale(scale); draw.Translate(-area.Left, -area.Top); draw.DrawPicture(picture); });
        using var result2 = Passes(canvas, info, source, spec, place, pixels);
        canvas.Save();
        canvas.Translate(area.Left, area.Top);
        canvas.Scale(1 / scale);
        canvas.DrawImage(result2, 0, 0, Linear);
        canvas.Restore();
        return true;
    }

    /// <summary>
    /// Several passes of a few copies each rather than one pass of many. Each pass spreads its copies over a
    /// smaller part of the span, so the passes together cover it with copies raised to the pass count.
    /// </summary>
    private static SKImage Passes(SKCanvas canvas, SKImageInfo info, SKImage source, BlurSpec spec, Placement place, float shift)
    {
        var passes = shift > 64 ? 3 : 2;
        var copies = Math.Clamp((int)MathF.Ceiling(MathF.Pow(shift, 1f / passes)), 2, MaxCopies);
        var current = source;
        var part = 1f;
        for (var pass = 0; pass < passes; pass++)
        {
            var next = Pass(canvas, info, current, spec, place, part, copies, pass == passes - 1 && spec.Clip ? source : null);
            if (!ReferenceEquals(current, source))
            {
                current.Dispose();
            }
            current = next;
            part /= copies;
        }
        return current;
    }

    private static SKPicture Record(Action<SKCanvas> content, SKRect local, BlurSpec spec, SKRect sheet)
    {
        using var recorder = new SKPictureRecorder();
        var bounds = local;
        bounds.Inflate(local.Width, local.Height);
        var canvas = recorder.BeginRecording(bounds, true);
        if (spec.Edges == BlurEdges.Extend)
        {
            canvas.ClipRect(sheet, SKClipOperation.Intersect, false);
        }
        content(canvas);
        return recorder.EndRecording();
    }

    private static float Shift(BlurSpec spec, float farthest) => spec.Mode switch
    {
        BlurMode.Directional => spec.Radius,
        BlurMode.Radial => spec.Amount * farthest,
        _ => MathF.Abs(spec.Angle) * MathF.PI / 180 * farthest,
    };

    private static float Farthest(SKRect rect, float centerX, float centerY)
    {
        var dx = Math.Max(MathF.Abs(rect.Left - centerX), MathF.Abs(rect.Right - centerX));
        var dy = Math.Max(MathF.Abs(rect.Top - centerY), MathF.Abs(rect.Bottom - centerY));
        return MathF.Sqrt((dx * dx) + (dy * dy));
    }

    private static SKImage Render(SKCanvas target, SKImageInfo info, Action<SKCanvas> draw)
    {
        using var surface = Surface(target, info);
        surface.Canvas.Clear(SKColors.Transparent);
        draw(surface.Canvas);
        return surface.Snapshot();
    }

    private static SKSurface Surface(SKCanvas target, SKImageInfo info)
    {
        var context = target.Context;
        var surface = context is not null ? SKSurface.Create(context, false, info) : null;
        return surface ?? SKSurface.Create(info);
    }

    /// <summary>
    /// Draws <paramref name="input"/> <paramref name="copies"/> times at shifted matrices and averages. With a
    /// <paramref name="clip"/> the result is masked by that image's alpha.
    /// </summary>
    private static SKImage Pass(SKCanvas target, SKImageInfo info, SKImage input, BlurSpec spec, Placement place, float part, int copies, SKImage? clip)
    {
        // With extended edges only the sheet's pixels are sampled and clamped outward; otherwise the image
        // turns transparent past its bounds.
        var sheetPixels = place.Extend && place.SheetPixels(info) is { IsEmpty: false } sheet ? sheet : (SKRectI?)null;
        var cropped = sheetPixels is { } rect ? input.Subset(rect) : null;
        try
        {
            var mode = cropped is null ? SKShaderTileMode.Decal : SKShaderTileMode.Clamp;
            var shader = (cropped ?? input).ToShader(mode, mode, Linear,
                sheetPixels is { } offset ? SKMatrix.CreateTranslation(offset.Left, offset.Top) : SKMatrix.Identity);
            try
            {
                using var paint = new SKPaint { Shader = shader, BlendMode = SKBlendMode.Plus, ColorF = new SKColorF(1, 1, 1, 1f / copies) };
                var center = place.ToPixels(spec.CenterX, spec.CenterY);
                var radians = spec.Angle * MathF.PI / 180;
                var whole = new SKRect(0, 0, info.Width, info.Height);
                return Render(target, info, draw =>
                {
                    for (var copy = 0; copy < copies; copy++)
                    {
                        // Offsets spread evenly across the part, centred on zero.
                        var t = ((copy + 0.5f) / copies - 0.5f) * part;
                        var matrix = Copy(spec, t, center, radians, place.Scale);
                        draw.SetMatrix(in matrix);
                        if (cropped is null)
                        {
                            draw.DrawRect(whole, paint);
                        }
                        else
                        {
                            draw.DrawPaint(paint);
                        }
                    }
                    if (clip is null)
                    {
                        return;
                    }
                    draw.ResetMatrix();
                    using var mask = new SKPaint { BlendMode = SKBlendMode.DstIn };
                    draw.DrawImage(clip, 0, 0, mask);
                });
            }
            finally
            {
                shader?.Dispose();
            }
        }
        finally
        {
            cropped?.Dispose();
        }
    }

    private static SKMatrix Copy(BlurSpec spec, float t, SKPoint center, float radians, float scale) => spec.Mode switch
    {
        BlurMode.Directional => SKMatrix.CreateTranslation(MathF.Cos(radians) * spec.Radius * scale * t, MathF.Sin(radians) * spec.Radius * scale * t),
        BlurMode.Radial => SKMatrix.CreateScale(1 + (spec.Amount * t), 1 + (spec.Amount * t), center.X, center.Y),
        _ => SKMatrix.CreateRotation(radians * t, center.X, center.Y),
    };

    private readonly record struct Placement(SKRect Area, float Scale, SKRect Sheet, bool Extend)
    {
        public SKPoint ToPixels(float x, float y) => new((x - Area.Left) * Scale, (y - Area.Top) * Scale);

        public SKRectI SheetPixels(SKImageInfo info)
        {
            var topLeft = ToPixels(Sheet.Left, Sheet.Top);
            var bottomRight = ToPixels(Sheet.Right, Sheet.Bottom);
            return SKRectI.Intersect(
                new SKRectI((int)MathF.Ceiling(topLeft.X), (int)MathF.Ceiling(topLeft.Y), (int)MathF.Floor(bottomRight.X), (int)MathF.Floor(bottomRight.Y)),
                info.Rect);
        }
    }
}
