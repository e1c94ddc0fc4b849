namespace AppAnimation2d.Core.Raster;

/// <summary>
/// A raster stroke laid as shading rather than paint: <see cref="Mode"/> says whether it darkens,
/// lights or cuts what is under it; with <see cref="OneColor"/> it keeps to the one colour the
/// stroke starts on, every pixel within <see cref="Tolerance"/> (0..1 of the colour range) of it.
/// </summary>
public sealed record RasterShade(ShadeMode Mode, bool OneColor, float Tolerance);
