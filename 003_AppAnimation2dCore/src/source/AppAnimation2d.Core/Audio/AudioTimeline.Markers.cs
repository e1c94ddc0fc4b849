namespace AppAnimation2d.Core.Audio;

/// <summary>Las marcas de tiempo, y cada cambio una pieza deshacible.</summary>
public sealed partial class AudioTimeline
{
    public IReadOnlyList<AudioMarker> Markers => _markers;

    /// <summary>Pone una marca con nombre y color en una muestra.</summary>
    public AudioMarker AddMarker(long sample, string name, uint color = 0xFFFFD166u)
    {
        // Every marker gets a new Id, so two otherwise equal markers stay distinct.
        var marker = new AudioMarker(Guid.NewGuid(), sample, name, color).Normalized();
        SwapMarker(null, marker);
        History.Record(new AudioSteps.Marker(this, null, marker));
        return marker;
    }

    /// <summary>
    /// Varias marcas con el mismo nombre y color, en una sola pieza que deshacer.
    /// </summary>
    public void AddMarkers(IEnumerable<long> samples, string name, uint color = 0xFFFFD166u)
    {
        // Grouped so the whole batch undoes as one step.
        using var group = History.Group();
        foreach (long sample in samples) AddMarker(sample, name, color);
    }

    /// <summary>Cambiar el nombre de una marca sin moverla, o ponerle su color: una sola pieza que deshacer.</summary>
    public AudioMarker ReplaceMarker(AudioMarker old, AudioMarker updated)
    {
        // Not present: nothing changes and old is returned.
        if (!_markers.Contains(old)) return old;
        updated = updated.Normalized() with { Id = old.Id };
        if (updated == old) return old;
        SwapMarker(old, updated);
        History.Record(new AudioSteps.Marker(this, old, updated));
        return updated;
    }

    public void RemoveMarker(AudioMarker marker)
    {
        if (!_markers.Contains(marker)) return;
        SwapMarker(marker, null);
        History.Record(new AudioSteps.Marker(this, marker, null));
    }

    /// <summary>La marca anterior o la siguiente a un tiempo; <see langword="null"/> si no hay ninguna.</summary>
    public AudioMarker? NextMarker(long sample, bool forward)
    {
        AudioMarker? candidate = null;
        foreach (var marker in _markers)
        {
            // Markers are sorted by sample. Forward returns the first later one; backward keeps
            // the last earlier one. A marker at exactly sample is never picked.
            if (forward ? marker.Sample > sample : marker.Sample < sample) { if (forward) return marker; candidate = marker; }
        }
        return candidate;
    }

    internal void RestoreMarker(AudioMarker marker) => Insert(marker.Normalized());

    internal void SwapMarker(AudioMarker? remove, AudioMarker? add)
    {
        if (remove != null)
            _markers.Remove(remove);
        if (add != null)
            Insert(add);
        Changed?.Invoke();
    }

    /// <summary>
    /// Keeps ascending order. An equal sample goes after the existing ones.
    /// </summary>
    private void Insert(AudioMarker marker)
    {
        int index = _markers.Count;
        while (index > 0 && _markers[index - 1].Sample > marker.Sample)
            index--;
        _markers.Insert(index, marker);
    }
}
