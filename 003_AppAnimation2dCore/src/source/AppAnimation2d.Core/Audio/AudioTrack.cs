namespace AppAnimation2d.Core.Audio;

/// <summary>Una pista y sus clips.</summary>
public sealed class AudioTrack
{
    /// <summary>
    /// Kept sorted by Start through Insert.
    /// </summary>
    private readonly List<AudioClip> _clips = [];
    public AudioMix Mix { get; internal set; } = AudioMix.Default;
    public TrackEffects Effects { get; internal set; } = TrackEffects.None;

    internal AudioTrack(string name, AudioTrackKind kind)
    {
        Name = name;
        Kind = kind;
    }

    public string Name { get; internal set; }
    public AudioTrackKind Kind { get; internal set; }

    public IReadOnlyList<AudioClip> Clips => _clips;

    public AudioClip? ClipAt(long sample)
    {
        // Searching from the end, a later clip wins where clips overlap.
        for (int i = _clips.Count - 1; i >= 0; i--)
            if (_clips[i].Contains(sample)) return _clips[i];
        return null;
    }

    /// <summary>Donde acaba el clip que más tarde termina.</summary>
    public long End
    {
        // 0 when the track has no clips.
        get { long e = 0; foreach (var c in _clips) e = Math.Max(e, c.End); return e; }
    }

    public bool Owns(AudioClip clip) => IndexOf(clip) >= 0;

    /// <remarks>Comparación por referencia — dos clips pueden valer lo mismo y no ser el mismo sitio.</remarks>
    internal int IndexOf(AudioClip clip)
    {
        for (int i = 0; i < _clips.Count; i++)
            if (ReferenceEquals(_clips[i], clip)) return i;
        return -1;
    }

    /// <summary>Los clips van ordenados por inicio; a igual inicio, el último insertado queda detrás.</summary>
    internal void Insert(AudioClip clip)
    {
        int index = _clips.Count;
        // Walks back only past greater starts. Inserting start 100 into [0, 100, 100, 200] lands
        // at index 3.
        while (index > 0 && _clips[index - 1].Start > clip.Start)
            index--;
        _clips.Insert(index, clip);
    }

    internal void Remove(AudioClip clip)
    {
        // A clip not on the track is ignored.
        int index = IndexOf(clip);
        if (index >= 0)
            _clips.RemoveAt(index);
    }
}
