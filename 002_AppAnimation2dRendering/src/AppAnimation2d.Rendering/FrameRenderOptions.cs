namespace AppAnimation2d.Rendering;

/// <summary>
/// Opciones que gobiernan cómo <see cref="FrameExporter"/> rasteriza un fotograma.
/// </summary>
public readonly record struct FrameRenderOptions(
    bool Transparent = false,
    bool Fit = false,
    bool Opaque = false,
    bool Fill = false,
    float Shutter = 0)
{
    /// <summary>Fotograma opaco, sin canal alfa.</summary>
    public static FrameRenderOptions NoAlpha => new(Opaque: true);
}
