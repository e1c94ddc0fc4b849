namespace AppAnimation2d.Core.Story;

/// <summary>Una viñeta del guion gráfico: su duración en fotogramas y las notas de cada
/// «A» (acción), «D» (diálogo) y la nota libre del director.</summary>
/// <remarks>
/// <para>El boceto no vive aquí: cada viñeta lo guarda en su propia capa interna de
/// dibujo (ver <see cref="Storyboard.SketchLayer"/>), así que dos viñetas distintas no
/// mezclan sus trazos entre sí.</para>
/// </remarks>
public sealed record StoryPanel(
    Guid Id,
    int DurationFrames,
    string? Action = "",
    string? Dialogue = "",
    string? Notes = "")
{
    public const int MinDuration = 1;

    public const int MaxDuration = 100_000;

    // El techo de texto acota memoria y diff.
    public const int MaxText = 4000;

    /// <summary>
    /// Null text becomes "", so a null field and an empty one compare equal after normalizing. For
    /// example, a duration of 0 becomes 1.
    /// </summary>
    public StoryPanel Normalized() => this with
    {
        DurationFrames = Math.Clamp(DurationFrames, MinDuration, MaxDuration),
        Action = Bounded(Action),
        Dialogue = Bounded(Dialogue),
        Notes = Bounded(Notes),
    };

    /// <summary>
    /// Text longer than the limit keeps only its first 4000 chars.
    /// </summary>
    private static string Bounded(string? text) =>
        text is null ? "" : text.Length <= MaxText ? text : text[..MaxText];
}
