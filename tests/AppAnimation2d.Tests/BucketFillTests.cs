using AppAnimation2d.Core;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.Tests;

// Job: the paint bucket (DrawingCanvasControl.BucketClick calls BucketFill.Apply with the click in sheet coordinates).
public class BucketFillTests
{
    private const uint Ink = 0xFF000000, Yellow = 0xFFFFDD00, Blue = 0xFF2050FF;

    /// <summary>A 200 px square outline from (100,100), with a gap of <paramref name="gap"/> px in its top side.</summary>
    private static DrawingDocument Square(float gap)
    {
        var cel = new DrawingDocument();
        var ring = new Stroke(Ink, 4f, false);
        // The outline runs clockwise from start round to end, so the gap is centred on x 200: gap
        // 10 gives start 205 and end 195. Gap 0 closes the ring.
        float start = 200 + gap / 2, end = 200 - gap / 2;
        foreach (var (x, y) in new[] { (start, 100f), (300f, 100f), (300f, 300f), (100f, 300f), (100f, 100f), (end, 100f) })
            ring.Add(new StrokePoint(x, y));
        cel.Add(ring);
        return cel;
    }

    [Theory]
    [InlineData(0f, 0f, false, BucketResult.Filled)]
    [InlineData(10f, 0f, false, BucketResult.Leaked)]   // strict: the gap lets the flood out to the sheet's edge
    [InlineData(10f, 20f, false, BucketResult.Filled)]  // a gap preset wider than the gap closes it
    [InlineData(10f, 0f, true, BucketResult.Filled)]    // flood: leaking is allowed
    public void Pour_InsideTheSquare(float gap, float bridge, bool allowLeak, BucketResult expected)
    {
        var cel = Square(gap);
        // No layer offset, a 640×480 sheet, and the click at (200,200) in the square's middle with
        // swatch id 7.
        var result = BucketFill.Apply(cel, 0, 0, 640, 480, 200, 200, Yellow, new FillOptions(bridge, false, allowLeak), 7, ArtLayer.Color, default);

        Assert.Equal(expected, result);
        // A fill adds one stroke beside the ring. Any other result leaves the ring alone.
        Assert.Equal(expected == BucketResult.Filled ? 2 : 1, cel.Strokes.Count);
        // A fill that was allowed to leak reaches past the square, so the inside and outside
        // checks below hold only for a closed fill.
        if (expected != BucketResult.Filled || allowLeak) return;
        var fill = cel.Strokes.Single(s => s.Fill).Snapshot();
        Assert.True(FillGeometry.IsBucketFill(fill));
        Assert.True(FillGeometry.Inside(fill.Points.AsSpan(), 150, 250));
        Assert.False(FillGeometry.Inside(fill.Points.AsSpan(), 350, 200));
        // Tucked under the line, not past it.
        Assert.InRange(fill.Points.ToArray().Max(p => p.X), 298f, 303f);
    }

    [Fact]
    public void Pour_OnAFill_Recolors_OnALine_DoesNothing_AndAnOffsetLayerIsHit()
    {
        var cel = Square(0);
        // The layer sits 50 px right on the sheet: the click at sheet x 250 is cel x 200.
        Assert.Equal(BucketResult.Filled, BucketFill.Apply(cel, 50, 0, 640, 480, 250, 200, Yellow, FillOptions.Default, 7, ArtLayer.Color, default));
        // A second pour on the same spot recolours the fill it hits, taking the new colour and
        // swatch id 8 and adding no stroke.
        Assert.Equal(BucketResult.Recolored, BucketFill.Apply(cel, 50, 0, 640, 480, 250, 200, Blue, FillOptions.Default, 8, ArtLayer.Color, default));
        var fill = cel.Strokes.Single(s => s.Fill);
        Assert.Equal((Blue, 8), (fill.FillColor, fill.FillSwatchId));
        // Sheet x 150 is cel x 100, on the square's left side, so the click lands on the line.
        Assert.Equal(BucketResult.NothingToFill, BucketFill.Apply(cel, 50, 0, 640, 480, 150, 200, Blue, FillOptions.Default, 8, ArtLayer.Color, default));
        Assert.Equal(2, cel.Strokes.Count);
    }
}
