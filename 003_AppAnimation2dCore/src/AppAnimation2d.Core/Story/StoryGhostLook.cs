using System.Collections.ObjectModel;

namespace AppAnimation2d.Core.Story;

/// <summary>El boceto superpuesto del modo Calcar: tinta que se lee por encima de la
/// animación. Colores en el espacio <c>0xAARRGGBB</c>.</summary>
public sealed record StoryGhostLook(
    double Opacity = StoryGhostLook.DefaultOpacity,
    uint Color = StoryGhostLook.Blue)
{
    public const uint Blue = 0xFF3D7BFF;
    public const uint Gray = 0xFF8A96B8;
    public const uint Violet = 0xFF8B6CFF;

    /// <summary>
    /// This default gives an alpha of 89 (0.35 × 255 = 89.25, rounded).
    /// </summary>
    public const double DefaultOpacity = 0.35;

    /// <summary>
    /// As the lower clamp bound, this keeps a normalized ghost from ever becoming fully invisible.
    /// </summary>
    public const double MinOpacity = 0.05;

    /// <summary>Los colores discretos del ghost (<c>0xAARRGGBB</c>). Al pintar, siempre
    /// forzados a alfa completo; la transparencia la da <see cref="Opacity"/>.</summary>
    public static IReadOnlyList<uint> Colors { get; } =
        new ReadOnlyCollection<uint>([Blue, Gray, Violet]);

    /// <summary><see cref="Opacity"/> como alfa de <c>0–255</c>.</summary>
    public byte Alpha => (byte)Math.Round(Opacity * 255d);

    /// <summary>
    /// Math.Clamp would let NaN through unchanged, so NaN and infinite opacity reset to the default
    /// instead. OR-ing 0xFF000000 forces full alpha and keeps the RGB bits.
    /// </summary>
    public StoryGhostLook Normalized() => this with
    {
        Opacity = double.IsFinite(Opacity) ? Math.Clamp(Opacity, MinOpacity, 1d) : DefaultOpacity,
        Color = Color | 0xFF000000,
    };
}
