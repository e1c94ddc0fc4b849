using AppAnimation2d.Core.Nodes;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Paints a node's cast and light shading over the node itself. The node renders into a recording,
/// which draws once as it is and then as bands: the recording tinted, with a blurred and offset copy
/// of itself erased from it (<c>DstOut</c>), leaves a band along the inside of the form's edge. The
/// cast band multiplies onto the scene; the light band is overlaid from the opposite side.
/// </summary>
public static class ShadePainter
{
    /// <summary>Draws what <paramref name="content"/> renders, then its shading over it.</summary>
    public static void Draw(SKCanvas canvas, EffectSettings s, Action<SKCanvas> content)
    {
        // The blur's sigma is Radius/2, so 1.5×Radius pads three sigmas beyond the offset.
        // Distance 10 and Radius 8 give 10 + 12 + 2 = 24.
        float reach = s.Distance + (s.Radius * 1.5f) + 2;
        using var picture = Recorded(canvas, content, reach);
        // An empty cull rect returns before anything draws, including the node itself.
        if (picture.CullRect.IsEmpty) return;

        // Recorded at its on-screen size, so every length in the settings is already in canvas units.
        canvas.DrawPicture(picture);
        float radians = s.Angle * MathF.PI / 180f;
        float dx = MathF.Cos(radians) * s.Distance;
        // Negated because the angle turns counter-clockwise with y up, while the canvas's y runs
        // down. 90° gives dx 0 and dy −Distance, which is straight up on screen.
        float dy = -MathF.Sin(radians) * s.Distance;
        SKRect bounds = picture.CullRect;

        if (s.Strength > 0)
            Band(canvas, picture, bounds, dx, dy, s.Color, s.Strength, SKBlendMode.Multiply, s.Radius);
        if (s.Light > 0) // opposite the cast
            Band(canvas, picture, bounds, -dx, -dy, s.LightColor, s.Light, SKBlendMode.Overlay, s.Radius);
    }

    /// <summary>Records the node once, padded past <paramref name="reach"/>: a picture clips to its own
    /// cull rect, so a blurred image must carry its own border. The temporaries are disposed here.</summary>
    private static SKPicture Recorded(SKCanvas canvas, Action<SKCanvas> content, float reach)
    {
        SKRect bounds = canvas.LocalClipBounds;
        bounds.Inflate(reach, reach);
        using SKPictureRecorder recorder = new();
        SKCanvas into = recorder.BeginRecording(bounds, true);
        content(into);
        return recorder.EndRecording();
    }

    /// <summary>
    /// One band of shading. The picture draws twice inside a layer: once tinted to the band's colour,
    /// once blurred and offset to erase its own body from the tint. The layer then lands on the canvas
    /// in <paramref name="mode"/> at <paramref name="strength"/>.
    /// </summary>
    private static void Band(SKCanvas canvas, SKPicture picture, SKRect bounds, float dx, float dy, uint argb, float strength, SKBlendMode mode, float radius)
    {
        // Strength 0.5 becomes layer alpha 128.
        using var copy = new SKPaint { BlendMode = mode, Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(strength, 0, 1) * 255)) };
        using SKPaint tint = new() { ColorFilter = SKColorFilter.CreateBlendMode(new SKColor(argb).WithAlpha(255), SKBlendMode.SrcIn) };
        using SKImageFilter? blur = radius >= 0.5f ? SKImageFilter.CreateBlur(radius / 2, radius / 2) : null;
        using SKImageFilter offset = SKImageFilter.CreateOffset(dx, dy, blur);
        using SKPaint shift = new() { BlendMode = SKBlendMode.DstOut, ImageFilter = offset };
        canvas.SaveLayer(bounds, copy);
        canvas.DrawPicture(picture, tint);
        // This layer is nested inside the tint's layer so DstOut erases only the tint. The inner
        // Restore must come first.
        canvas.SaveLayer(bounds, shift);
        canvas.DrawPicture(picture);
        canvas.Restore();
        canvas.Restore();
    }
}
