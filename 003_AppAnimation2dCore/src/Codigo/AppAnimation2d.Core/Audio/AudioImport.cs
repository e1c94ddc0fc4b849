namespace AppAnimation2d.Core.Audio;

public static class AudioImport
{
    /// <summary>
    /// Tamaño máximo de un archivo de audio importado (1 GB).
    /// </summary>
    public const long MaxBytes = 1024L * 1024 * 1024;

    public static readonly string[] Extensions =
    [
        ".wav", ".mp3", ".ogg", ".oga", ".opus", ".flac",
        ".m4a", ".aac", ".aif", ".aiff", ".wma",
        ".mp4", ".mov", ".mkv", ".webm",
    ];

    /// <summary>
    /// Matching ignores case, and a name with no extension never matches.
    /// </summary>
    public static bool IsAudioFile(string name)
        => Array.Exists(Extensions, e => e.Equals(Path.GetExtension(name), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Palabras del nombre del archivo que delatan el tipo de pista. Sin
    /// detectar nada el defecto es Diálogo.
    /// </summary>
    private static readonly (string Word, AudioTrackKind Kind)[] Hints =
    [
        ("music", AudioTrackKind.Music), ("música", AudioTrackKind.Music),
        ("musica", AudioTrackKind.Music), ("song", AudioTrackKind.Music),
        ("bgm", AudioTrackKind.Music), ("tema", AudioTrackKind.Music),
        ("sfx", AudioTrackKind.Effects), ("fx", AudioTrackKind.Effects),
        ("efecto", AudioTrackKind.Effects), ("effect", AudioTrackKind.Effects),
        ("amb", AudioTrackKind.Ambience), ("room", AudioTrackKind.Ambience),
        ("fondo", AudioTrackKind.Ambience),
    ];

    public static AudioTrackKind GuessKind(string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name).ToLowerInvariant();
        // This is a substring test on the lowercased stem, and the first entry in list order wins.
        // Short words like "fx" match inside longer words.
        foreach (var (word, kind) in Hints)
            if (stem.Contains(word, StringComparison.Ordinal)) return kind;
        return AudioTrackKind.Dialogue;
    }

    /// <summary>
    /// Crear la pista y colocar el clip en un solo paso del historial, para que se
    /// deshaga de una vez.
    /// </summary>
    public static AudioClip Place(AudioTimeline timeline, AudioAsset asset, string trackName, long start)
    {
        // The group is disposed on return, after both the track and the clip are added.
        using var group = timeline.History.Group();
        var track = timeline.AddTrack(trackName, GuessKind(asset.Name));
        // An asset with unknown length (0) still gets a one-sample clip that starts at the asset's
        // beginning.
        return timeline.AddClip(track, new AudioClip(
            asset.Id, start, 0, Math.Max(AudioClip.MinLength, asset.LengthSamples)));
    }
}
