namespace AppAnimation2d.Core.Perspective;

/// <summary>The guide presets, as a small library. A collection of whole perspectives rather than a list of
/// shapes: what a preset returns is a guide ready to put on any sheet, and what you had stays untouched.</summary>
public sealed class PerspectivePresets
{
    private readonly LocalStore store;
    public PerspectivePresets(LocalStore store) => this.store = store;

    /// <summary>
    /// Saved presets are stored under this collection name, so renaming it loses sight of existing
    /// ones.
    /// </summary>
    public const string Collection = "perspective-presets";
    public const int MaxPresets = 48;
    public const int MaxName = 60;

    /// <summary>Each guide, in its saved order: invalid ones are passed over rather than listed.</summary>
    public List<SavedPerspective> List()
    {
        var presets = new List<SavedPerspective>();
        // An entry whose file gives no guide is left out here, and so it also does not count
        // toward MaxPresets in Save.
        foreach (var (_, preset) in store.List<SavedPerspective>(Collection))
            if (preset.Guide?.ToGuide() is not null) presets.Add(preset);
        presets.Sort((a, b) => a.Position.CompareTo(b.Position));
        return presets;
    }

    /// <summary>Keeps a perspective under this name, placed at the end of the gallery. Null when the library is at its
    /// cap. It says so rather than failing silently.</summary>
    public SavedPerspective? Save(string name, PerspectiveGuide guide, PerspectiveLook look, float sheetWidth, float sheetHeight)
    {
        var existing = List();
        if (existing.Count >= MaxPresets) return null;
        // One past the highest position rather than the count, so gaps left by removals never
        // repeat a position. For positions 0, 1 and 4, the next is 5.
        int position = existing.Count == 0 ? 0 : existing.Max(p => p.Position) + 1;
        var saved = new SavedPerspective(Guid.NewGuid().ToString("N"), Clean(name, existing.Count + 1),
                                         PerspectiveFile.From(guide, look), sheetWidth, sheetHeight, position);
        store.Put(Collection, saved.Key, saved, saved.Position);
        return saved;
    }

    public bool Rename(string key, string name)
    {
        var saved = store.Get<SavedPerspective>(Collection, key);
        if (saved is null) return false;
        // A blank name falls back to a number taken from Position + 1, which can differ from the
        // number it got when saved.
        var renamed = saved with { Name = Clean(name, saved.Position + 1) };
        store.Put(Collection, key, renamed, renamed.Position);
        return true;
    }

    public bool Remove(string key) => store.Delete(Collection, key);

    private static string Clean(string name, int number)
    {
        string clean = (name ?? "").Trim();
        if (clean.Length == 0) clean = $"Perspectiva {number}";
        // Names longer than MaxName are cut, not rejected.
        return clean.Length <= MaxName ? clean : clean[..MaxName];
    }
}
