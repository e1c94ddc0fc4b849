using AppAnimation2d.Core.Nodes;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>Paints drawn content through an effect stack onto an open SkCanvas.
/// Callers establish the math canvas CTM first; blur and shading go through
/// their own painters.</summary>
public static class EffectPainter
{
    /// <summary>
    /// Rec. 709 luma weights; they sum to 1, so a gray pixel keeps its value when saturation
    /// changes.
    /// </summary>
    const float LumaR = 0.2126f, LumaG = 0.7152f, LumaB = 0.0722f;

    public static void Draw(SKCanvas canvas, EffectSettings? settings, SKRect sheet, Action<SKCanvas> content, bool playing = false)
    {
        // Null or do-nothing settings draw straight onto the canvas, with no layer and no
        // recording.
        if (settings is null || IsIdentity(settings)) { content(canvas); return; }
        if (settings.Kind == EffectKind.Blur)
        {
            var draft = IsDraft(settings, playing);
            BlurPainter.Draw(canvas, BlurOf(settings, sheet), sheet, draft, content);
            return;
        }
        if (settings.Kind == EffectKind.Shade) { ShadePainter.Draw(canvas, settings, content); return; }
        // Recording first gives the drawn bounds; an empty cull rect means nothing was drawn, so
        // no layer is opened.
        using var recorded = BlurPainter.Recorded(canvas, content);
        if (recorded.CullRect.IsEmpty) return;
        using var paint = PaintFor(settings);
        // The layer bounds come from Reach so that glow and shadow are not clipped at the drawn
        // edge.
        canvas.SaveLayer(Reach(settings, recorded.CullRect), paint);
        canvas.DrawPicture(recorded);
        canvas.Restore();
    }

    /// <summary>Outer glow and shadow paint past the drawn pixels; every other
    /// filter stays within the drawn bounds.</summary>
    static SKRect Reach(EffectSettings s, SKRect drawn)
    {
        if (s.Kind is not (EffectKind.Glow or EffectKind.Shadow)) return drawn;
        // Sigma is half the radius, so 1.5 × radius is three sigmas plus 2 px; radius 10 pads 17
        // px on each side.
        var reach = drawn; reach.Inflate(s.Radius * 1.5f + 2, s.Radius * 1.5f + 2);
        // The shadow falls at an offset, so the padded rect is joined with its shifted copy.
        if (s.Kind == EffectKind.Shadow) reach.Union(new SKRect(reach.Left + s.OffsetX, reach.Top + s.OffsetY, reach.Right + s.OffsetX, reach.Bottom + s.OffsetY));
        return reach;
    }

    /// <summary>
    /// Auto switches to draft only while playing; a still frame renders at full quality.
    /// </summary>
    public static bool IsDraft(EffectSettings s, bool playing) => s.Quality == BlurQuality.Draft || (s.Quality == BlurQuality.Auto && playing);

    /// <summary>Radius zero disables a blur; sliders at zero disable the rest.</summary>
    public static bool IsIdentity(EffectSettings s) => s.Kind switch
    {
        EffectKind.Blur => BlurOf(s, SKRect.Empty).IsIdentity,
        EffectKind.Adjust => s.Brightness == 0 && s.Contrast == 0 && s.Saturation == 0,
        EffectKind.Opacity => s.Opacity >= 1,
        EffectKind.Shade => (s.Strength <= 0 && s.Light <= 0) || s.Distance <= 0,
        _ => false,
    };

    /// <summary>Centers are fractions of the sheet; the blur works in pixels.</summary>
    public static BlurSpec BlurOf(EffectSettings s, SKRect sheet) => new(s.Mode, s.Radius, s.Angle, sheet.Left + s.CenterX * sheet.Width, sheet.Top + s.CenterY * sheet.Height, s.Amount, s.Edges, s.Clip, s.BandWidth, s.Feather);

    static SKPaint PaintFor(EffectSettings s)
    {
        // The 0.01 floor keeps sigma positive, so radius 0 still builds a valid filter.
        var sigma = Math.Max(s.Radius / 2f, 0.01f);
        return s.Kind switch
        {
            EffectKind.Glow => new() { ImageFilter = Glow(s, sigma) },
            EffectKind.Shadow => new() { ImageFilter = SKImageFilter.CreateDropShadow(s.OffsetX, s.OffsetY, sigma, sigma, Tinted(s.Color, s.Strength)) },
            EffectKind.Adjust => new() { ColorFilter = SKColorFilter.CreateColorMatrix(ColorMatrix(s)) },
            _ => new() { Color = new SKColor(255, 255, 255, (byte)Math.Round(Math.Clamp(s.Opacity, 0, 1) * 255)) },
        };
    }

    /// <summary>Tinted blur with strength above 1 stacks the blur again — brighter
    /// and softer, still one node.</summary>
    static SKImageFilter Glow(EffectSettings s, float sigma)
    {
        var glow = SKImageFilter.CreateDropShadow(0, 0, sigma, sigma, Tinted(s.Color, Math.Min(s.Strength, 1)));
        // Strength 1.6 draws one full-alpha pass, then a 0.6-alpha pass that takes the first as
        // its input.
        return s.Strength > 1 ? SKImageFilter.CreateDropShadow(0, 0, sigma, sigma, Tinted(s.Color, s.Strength - 1), glow) : glow;
    }

    static SKColor Tinted(uint argb, float strength)
    {
        var color = new SKColor(argb);
        // Scales the color's own alpha: alpha 200 at strength 0.5 gives 100. Results clamp to
        // 0–255.
        return color.WithAlpha((byte)Math.Round(Math.Clamp(color.Alpha * strength, 0, 255)));
    }

    /// <summary>Row-major 4x5 over RGBA with a 0-1 offset: saturation mixes toward
    /// the rec-709 gray, contrast scales about middle gray, brightness adds a shift.</summary>
    public static float[] ColorMatrix(EffectSettings s)
    {
        // Example: saturation -1 makes sat 0, so every row is k × luma, which is gray. Contrast
        // 0.2 makes k 1.2 and shifts by -0.1 plus brightness.
        var sat = 1 + s.Saturation; var k = 1 + s.Contrast;
        float R(float luma, bool own) => k * (luma * (1 - sat) + (own ? sat : 0));
        var b = (1 - k) / 2 + s.Brightness;
        return [R(LumaR, true), R(LumaG, false), R(LumaB, false), 0, b,
                R(LumaR, false), R(LumaG, true), R(LumaB, false), 0, b,
                R(LumaR, false), R(LumaG, false), R(LumaB, true), 0, b,
                0, 0, 0, 1, 0];
    }
}
