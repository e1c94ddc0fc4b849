using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// The sheet printed on A4: each page <see cref="StorySheetRenderer"/> renders is placed as an image
/// filling one page of a PDF document.
/// </summary>
public static class StorySheetPdf
{
    /// <summary>A4 in PDF's 1/72 inch.</summary>
    private const float A4WidthPoints = 595.28f, A4HeightPoints = 841.89f;

    /// <summary>The document's raster resolution.</summary>
    private const float RasterDpi = 300f;

    public static void Write(AnimationProject project, StorySheetText text, Stream output)
    {
        using SKDocument document = SKDocument.CreatePdf(output, RasterDpi);
        int pages = StorySheetRenderer.PageCount(project);
        // Each 2480×3508 page bitmap fills A4 in points, which works out to 300 DPI: 595.28 pt is
        // 8.27 in, and 8.27 × 300 ≈ 2480 px.
        SKRect page = new(0, 0, A4WidthPoints, A4HeightPoints);
        using SKPaint paint = new() { IsAntialias = true };
        for (int p = 0; p < pages; p++)
        {
            // One page's bitmap at a time
            using SKBitmap bitmap = StorySheetRenderer.Render(project, p, text);
            using SKImage image = SKImage.FromBitmap(bitmap);
            // The image is stretched over the whole page with linear filtering. No margin is added
            // here.
            document.BeginPage(A4WidthPoints, A4HeightPoints)
                .DrawImage(image, page, new SKSamplingOptions(SKFilterMode.Linear), paint);
            document.EndPage();
        }

        document.Close();
    }
}
