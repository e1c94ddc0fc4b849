using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Texture brushes, pure: no Avalonia, no reference bitmap, deterministic.
/// </summary>
public static class BrushTextures
{
    // Grain: fractal noise drawn white, its red channel driving the alpha.
    public static SKShader Grain { get; } = SKShader.CreatePerlinNoiseFractalNoise(0.42f, 0.42f, 3, 11f)
        .WithColorFilter(SKColorFilter.CreateColorMatrix(new[]
        {
            0f, 0, 0, 0, 1,
            0, 0, 0, 0, 1,
            0, 0, 0, 0, 1,
            1.9f, 0, 0, 0, -0.25f, // thicker, more opaque streaks
        }));

    /// <summary>Bristle stamp width (the stroke width axis).</summary>
    public const int BristleWidth = 32;
    /// <summary>Bristle stamp length (the along-stroke axis).</summary>
    public const int BristleLength = 128;

    /// <summary>
    /// Stiff-brush tip along-stroke: one row per bristle with its own brightness,
    /// a two-period sine along the length (so the texture repeats without seam),
    /// faded top/bottom edges and occasional gaps. Deterministic: seeded PRNG + sine texture.
    /// </summary>
    private static SKShader CreateBristles()
    {
        // X runs along the stroke and Y across it; Unpremul stores white with a straight alpha.
        var info = new SKImageInfo(BristleLength, BristleWidth, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap(info);
        // A fixed seed gives the same texture every run; reordering the random calls changes it.
        var random = new Random(23);
        for (int y = 0; y < BristleWidth; y++)
        {
            float brightness = 0.55f + 0.45f * (float)random.NextDouble();
            float jitterPhase = (float)random.NextDouble() * MathF.PI * 2;
            // y = 0 gives 0, y = 3 gives ≈ 0.52, rows 6 through 25 stay at 1.
            float edgeFade = MathF.Min(1f, MathF.Min(y, BristleWidth - 1 - y) / 5.76f); // 18% top/bottom
            // Gap bounds; inside a gap the bristle keeps 30% of its alpha.
            var (gapStart, gapEnd) = DryRun(random);
            for (int x = 0; x < BristleLength; x++)
            {
                // Two full periods over 128 pixels make x = 128 equal x = 0, so Repeat tiling
                // shows no seam.
                float along = 0.75f + 0.25f * MathF.Sin(jitterPhase + x * MathF.PI * 2 / BristleLength * 2);
                float gapDim = x >= gapStart && x < gapEnd ? 0.3f : 1f;
                float alpha = Math.Clamp(brightness * along * gapDim * edgeFade, 0f, 1f);
                bitmap.SetPixel(x, y, new SKColor(255, 255, 255, (byte)(alpha * 255)));
            }
        }
        using var image = SKImage.FromBitmap(bitmap);
        // Repeat along the stroke and Clamp across it, so edge rows never wrap into each other.
        return image.ToShader(SKShaderTileMode.Repeat, SKShaderTileMode.Clamp,
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
    }

    /// <summary>Returns one bristle's gap bounds, or an empty gap.</summary>
    private static (int Start, int End) DryRun(Random random)
    {
        // 45% of bristles get a visible gap.
        if (random.NextDouble() > 0.45) return (0, 0);
        // The gap may run past pixel 127; it is cut at the tile edge, not wrapped.
        int start = random.Next(BristleLength);
        return (start, start + 10 + random.Next(30)); // gap width 10..39
    }

    /// <summary>The stiff-brush tip texture; shared — read-only everywhere.</summary>
    public static SKShader Bristles { get; } = CreateBristles();
}
