namespace AppAnimation2d.Core.Video;

/// <summary>A qué se exporta la animación.</summary>
public enum ExportFormat
{
    Mp4,
    WebM,
    ProRes,
    Gif,
    PngSequence,
    SpriteSheet,
    Stems,

    Png = PngSequence,
    Sprites = SpriteSheet,
}
