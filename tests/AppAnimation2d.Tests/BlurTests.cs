using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Rendering;
using SkiaSharp;

namespace AppAnimation2d.Tests;

// Job: a blur effect node as the App offers it (EffectSettings.Blur(mode)) smears what it covers when a frame is drawn
// (FrameExporter -> EffectPainter -> BlurPainter/LineBlur), each mode read in Core's one meaning.
public class BlurTests
{
    [Theory]
    [InlineData(BlurMode.Gaussian)]
    [InlineData(BlurMode.Directional)]
    [InlineData(BlurMode.Radial)]   // a zoom: Amount, not Angle
    [InlineData(BlurMode.Spin)]     // a turn: Angle
    public void DefaultBlur_SpreadsPastTheShape(BlurMode mode)
    {
        // The shape is a 100×40 white rect on a 400×300 transparent sheet; any alpha outside it
        // comes from the blur.
        var sheet = new SKRect(0, 0, 400, 300);
        using var bitmap = new SKBitmap(400, 300);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            using var white = new SKPaint { Color = SKColors.White };
            EffectPainter.Draw(canvas, EffectSettings.Blur(mode), sheet, c => c.DrawRect(150, 100, 100, 40, white));
        }

        // Pixels inside the shape are left out, and alpha of 8 or less is not counted as smear.
        var square = SKRectI.Create(150, 100, 100, 40);
        var outside = 0;
        for (var y = 0; y < 300; y++)
            for (var x = 0; x < 400; x++)
                if (!square.Contains(x, y) && bitmap.GetPixel(x, y).Alpha > 8) outside++;
        // A ring only one pixel wide around the 100×40 rect is 102×42 − 100×40 = 284 pixels, so
        // 100 is a low floor.
        Assert.True(outside > 100, $"{mode}: {outside} pixels past the shape");
    }
}
