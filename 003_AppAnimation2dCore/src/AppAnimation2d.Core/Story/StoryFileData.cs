namespace AppAnimation2d.Core.Story;

/// <summary>Disco de una viñeta: sus datos y, en <see cref="Strokes"/>, los trazos de su
/// boceto.</summary>
public sealed record StoryPanelData(
    Guid Id,
    int DurationFrames,
    string? Action = null,
    string? Dialogue = null,
    string? Notes = null,
    string? Strokes = null);

/// <summary>El guion gráfico en el contenedor. El orden de los paneles es el de las
/// viñetas, que además define los fotogramas.</summary>
public sealed record StoryFileData(StoryPanelData[]? Panels);
