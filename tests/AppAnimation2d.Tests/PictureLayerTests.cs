/*
 * Checks that pictures reach the rendered frame. A two-colour PNG made in memory is imported as an
 * image layer or decoded onto a raster layer, then FrameExporter.Render draws the project and
 * single pixels are sampled on each half. A third test runs strokes straight through
 * StrokeRenderer.
 */
using AppAnimation2d.Core;
using AppAnimation2d.Rendering;
using SkiaSharp;

namespace AppAnimation2d.Tests;

// Jobs: an imported picture (MainViewModel's image import: ReferenceImages.Import, AddImageLayer) and a bitmap
// painted on a raster layer (BitmapImport, RasterImport) show in the rendered frame.
public class PictureLayerTests
{
    /// <summary>A PNG, left half blue, right half green.</summary>
    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            // Green fills the whole bitmap and blue then covers x from 0 to width/2, so in a
            // 400-wide picture columns 0–199 are blue and 200–399 green.
            canvas.Clear(SKColors.Green);
            using var blue = new SKPaint { Color = SKColors.Blue };
            canvas.DrawRect(0, 0, width / 2f, height, blue);
        }
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    [Fact]
    public void ImportedPicture_FitsTheSheet_AndExports()
    {
        var project = new AnimationProject();
        var sheet = project.Canvas;
        var image = ReferenceImages.Import(Png(400, 100), "pic", sheet.Width, sheet.Height);

        Assert.NotNull(image);
        Assert.Equal((400, 100), (image.Width, image.Height));
        Assert.Equal(sheet.Width / 400f, image.Scale, 3);   // as wide as the sheet, centred
        project.AddImageLayer("pic", image, 1f, export: true);

        // Frame 0 is rendered at a quarter of the sheet size, so the picture's halves centre at a
        // quarter and three quarters of that width: sheet.Width/16 and 3·sheet.Width/16, sampled
        // at half the frame's height.
        using var frame = FrameExporter.Render(project, 0, sheet.Width / 4, sheet.Height / 4);
        var middle = sheet.Height / 8;
        Assert.Equal(SKColors.Blue, frame.GetPixel(sheet.Width / 16, middle));
        Assert.Equal(SKColors.Green, frame.GetPixel(sheet.Width * 3 / 16, middle));
        // Bytes that do not decode give null, not an exception.
        Assert.Null(ReferenceImages.Import([1, 2, 3], "not an image", sheet.Width, sheet.Height));
    }

    [Fact]
    public void BitmapOnARasterLayer_IsCentred_AndExports()
    {
        var project = new AnimationProject();
        var sheet = project.Canvas;
        var bitmap = RasterImport.Decode(Png(300, 200), sheet.Width, sheet.Height);

        Assert.NotNull(bitmap);
        // The offset is centred with integer division: on a 1920×1080 sheet the 300×200 bitmap
        // would land at (810, 440).
        Assert.Equal(((sheet.Width - 300) / 2, (sheet.Height - 200) / 2), (bitmap.X, bitmap.Y));
        BitmapImport.Place(project, null, "paint", 0, bitmap);

        using var frame = FrameExporter.Render(project, 0, sheet.Width, sheet.Height);
        int cx = sheet.Width / 2, cy = sheet.Height / 2;
        // The bitmap spans cx−150 to cx+150 with blue on its left half, so cx−100 is blue, cx+100
        // green, and cx−200 lies outside it.
        Assert.Equal(SKColors.Blue, frame.GetPixel(cx - 100, cy));
        Assert.Equal(SKColors.Green, frame.GetPixel(cx + 100, cy));
        Assert.NotEqual(SKColors.Blue, frame.GetPixel(cx - 200, cy));
    }

    [Fact]
    public void Tone_AfterALeadingEraser_IsStillDrawn()
    {
        StrokePoint[] line = [new(10, 32), new(54, 32)];
        var paint = new StrokeSnapshot(0xFFFF0000, 20, false, line, Art: ArtLayer.Color);
        var eraser = new StrokeSnapshot(0xFF000000, 8, true, line, Art: ArtLayer.Tone);
        var hatch = new StrokeSnapshot(0xFF000000, 8, false, line, Art: ArtLayer.Tone);
        using var bitmap = new SKBitmap(64, 64);
        using (var canvas = new SKCanvas(bitmap))
        using (var renderer = new StrokeRenderer())
        {
            canvas.Clear(SKColors.Transparent);
            renderer.Draw(canvas, [paint, eraser, hatch]);
        }
        // (32, 32) lies on all three strokes; black there means the tone hatch was drawn over the
        // red paint even though a tone eraser comes before it in the list.
        Assert.Equal(SKColors.Black, bitmap.GetPixel(32, 32));
    }
}
