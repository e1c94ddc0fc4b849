namespace AppAnimation2d.Core.Audio;

/// <summary>Los clips de las pistas y los audios variantes.</summary>
public sealed partial class AudioTimeline
{
    public AudioClip AddClip(AudioTrack track, AudioClip clip)
    {
        // The asset must be registered with AddAsset before any clip uses it.
        if (!_assets.ContainsKey(clip.AssetId))
            throw new ArgumentException("El clip apunta a un audio que el proyecto no tiene.", nameof(clip));
        // Callers must keep the returned, normalized clip. Track lookups compare by reference.
        clip = clip.Normalized();
        SwapClip(track, remove: null, add: clip);
        History.Record(new AudioSteps.Clip(this, track, null, clip));
        return clip;
    }

    /// <summary>Cambia tiempos, recorte, volumen o las marcas de fade de un clip conservando su audio.</summary>
    public AudioClip ReplaceClip(AudioTrack track, AudioClip old, AudioClip updated)
    {
        if (track.IndexOf(old) < 0)
            throw new ArgumentException("El clip no está en esa pista.", nameof(old));
        // AssetId is forced to the old one; changing the audio goes through SwapClipAsset.
        updated = updated.Normalized() with { AssetId = old.AssetId };
        // An equal value changes nothing, records no step, and hands back the same instance.
        if (updated == old) return old;
        SwapClip(track, old, updated);
        History.Record(new AudioSteps.Clip(this, track, old, updated));
        return updated;
    }

    /// <summary>Cambia el audio desde el que suena un clip manteniendo su instante, recorte, marcas de fade y ganancia.</summary>
    /// <remarks>Por eso no alcanza con <see cref="ReplaceClip"/>: ése conserva el audio del clip viejo y no admite otro.</remarks>
    public AudioClip SwapClipAsset(AudioTrack track, AudioClip old, AudioClip updated)
    {
        if (old.AssetId == updated.AssetId) return ReplaceClip(track, old, updated);
        // Grouped so removing and adding undo as one step.
        using var group = History.Group();
        RemoveClip(track, old);
        return AddClip(track, updated);
    }

    /// <summary>
    /// First asset with an equal variant in dictionary order; null when none.
    /// </summary>
    public AudioAsset? FindVariant(AudioVariant variant)
    {
        foreach (var asset in _assets.Values)
            if (asset.Variant == variant) return asset;
        return null;
    }

    public void RemoveClip(AudioTrack track, AudioClip clip)
    {
        if (track.IndexOf(clip) < 0) return;
        SwapClip(track, clip, null);
        History.Record(new AudioSteps.Clip(this, track, clip, null));
    }

    /// <summary>Partir el clip en dos por la muestra dada; devuelve los dos clips de después.</summary>
    public (AudioClip Left, AudioClip Right)? SplitClip(AudioTrack track, AudioClip clip, long sample)
    {
        // A clip not on the track, or a sample SplitAt rejects, leaves everything untouched.
        if (track.IndexOf(clip) < 0 || clip.SplitAt(sample) is not (var left, var right))
            return null;
        using var group = History.Group();
        RemoveClip(track, clip);
        // Both halves are inserted as SplitAt returned them, each with its own step inside the
        // group.
        SwapClip(track, null, left);
        History.Record(new AudioSteps.Clip(this, track, null, left));
        SwapClip(track, null, right);
        History.Record(new AudioSteps.Clip(this, track, null, right));
        return (left, right);
    }

    /// <summary>Mover un clip a otra pista, con el tiempo que trae.</summary>
    public AudioClip MoveClipToTrack(AudioTrack from, AudioClip clip, AudioTrack to, long start)
    {
        // Dentro de la misma pista es un solo cambio que deshacer; entre dos, quitar y poner van agrupados.
        if (from == to) return ReplaceClip(from, clip, clip.MovedTo(start));
        using var group = History.Group();
        RemoveClip(from, clip);
        return AddClip(to, clip.MovedTo(start));
    }
}
