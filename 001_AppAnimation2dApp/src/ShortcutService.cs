using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Services;

// The app's shortcut set, kept in memory and saved into the settings snapshot
// whenever a binding changes. The window resolves keys against it at press
// time, so a new binding takes effect immediately with no rebuild or restart.
public sealed class ShortcutService
{
    public static ShortcutService Current { get; } = new();

    /// <summary>
    /// Until Load runs, bindings come from a set built with no overrides.
    /// </summary>
    private ShortcutSet _set = new(null);

    public IReadOnlyList<string> Ids { get; }

    public event Action? Changed;

    private ShortcutService()
    {
        var ids = new List<string>(ShortcutCatalog.All.Count);
        foreach (var def in ShortcutCatalog.All) ids.Add(def.Id);
        Ids = ids;
        _set.Changed += OnSetChanged;
    }

    /// <summary>
    /// Swaps in the stored overrides without raising Changed or saving, since they came from the
    /// settings already.
    /// </summary>
    public void Load(IReadOnlyDictionary<string, string>? overrides)
    {
        // Detach from the old set so its events no longer trigger saves.
        _set.Changed -= OnSetChanged;
        _set = new ShortcutSet(overrides);
        _set.Changed += OnSetChanged;
    }

    public string TextFor(string id) => _set.TextFor(id, compact: false);

    public ShortcutGesture Gesture(string id) => _set.Effective(id);

    public bool IsCustomized(string id) => _set.IsCustomized(id);

    public string? MatchPlain(string key, bool ctrl, bool alt, bool shift, bool meta)
        => _set.MatchPlain(key, ctrl, alt, shift, meta);

    public ShortcutChange Set(string id, string text) => _set.Set(id, text);

    public ShortcutChange Take(string id, string text) => _set.Take(id, text);

    public void Reset(string id) => _set.Reset(id);

    public void ResetAll() => _set.ResetAll();

    public async Task ExportAsync(string path)
        => await System.IO.File.WriteAllTextAsync(path, _set.Serialize());

    // False when the file isn't a keyboard shortcuts port; the live state is
    // left untouched on failure, since only a successful parse is swapped in.
    public async Task<bool> ImportAsync(string path)
    {
        // Read errors propagate to the caller; only a failed parse returns false.
        var text = await System.IO.File.ReadAllTextAsync(path);
        if (!ShortcutSet.TryDeserialize(text, out var set)) return false;

        _set.Changed -= OnSetChanged;
        _set = set;
        _set.Changed += OnSetChanged;
        // Unlike Load, an import notifies listeners and saves the imported bindings.
        OnSetChanged();
        return true;
    }

    private void OnSetChanged()
    {
        Changed?.Invoke();
        // Fire-and-forget: SaveAsync catches every exception, so none goes unobserved.
        _ = SaveAsync();
    }

    private async Task SaveAsync()
    {
        try
        {
            var overrides = _set.ToOverrides();
            await SettingsService.UpdateAsync(c => c with { KeyBindings = overrides });
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("No se pudieron guardar los atajos: " + ex);
        }
    }
}
