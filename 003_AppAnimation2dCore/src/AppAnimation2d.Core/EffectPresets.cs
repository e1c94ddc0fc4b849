using System.Numerics;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

/// <summary>
/// A user preset: a named, validated snapshot of `EffectSettings` stored in a
/// `LocalStore` (collection `effect-presets`). Every stored record is run
/// through `Normalized()` on read so a corrupt or hand-edited payload can never
/// feed a degenerate effect.
/// </summary>
public sealed record SavedEffect(string Key, string Name, EffectSettings Settings, int Position);

/// <summary>A built-in effect of the curated catalog.</summary>
public sealed record SeriesEffect(string Id, EffectSettings Settings);

/// <summary>Preset operations over a `LocalStore`.</summary>
public sealed class EffectPresets
{
    public const string Collection = "effect-presets";

    /// A small built-in catalog of curated blur looks:
    /// a ready-to-use series a user can adapt by tuning the controls.
    public static IReadOnlyList<SeriesEffect> Series { get; } =
    [
        new("softfocus", EffectSettings.Blur(BlurMode.Gaussian) with { Radius = 5 }),
        new("dream", EffectSettings.Blur(BlurMode.Gaussian) with { Radius = 24 }),
        new("glass", EffectSettings.Blur(BlurMode.Gaussian) with { Radius = 14, Edges = BlurEdges.Extend }),
        new("speed", EffectSettings.Blur(BlurMode.Directional) with { Radius = 80 }),
        new("zoom", EffectSettings.Blur(BlurMode.Radial) with { Amount = 0.35f }),
        new("swirl", EffectSettings.Blur(BlurMode.Spin) with { Angle = 30 }),
        new("miniature", EffectSettings.Blur(BlurMode.Band) with { Radius = 24, CenterY = 0.6f })
    ];

    public const int MaxPresets = 48;
    public const int MaxName = 60;

    LocalStore store;

    public EffectPresets(LocalStore store)
    {
        this.store = store;
    }

    /// Every stored preset, each normalized, ordered by `Position`.
    public List<SavedEffect> List()
    {
        var presets = new List<SavedEffect>();
        foreach (var (key, preset) in store.List<SavedEffect>(Collection))
        {
            // Records that come back without settings are skipped.
            if (preset.Settings is not { } settings)
                continue;
            // The fallback number counts presets kept so far in store order, before sorting by
            // Position.
            presets.Add(preset with { Settings = settings.Normalized(), Name = Clean(preset.Name, presets.Count + 1) });
        }
        // List.Sort is not stable, so presets with equal Position may come back in either order.
        presets.Sort((a, b) => a.Position.CompareTo(b.Position));
        return presets;
    }

    /// Persist the current settings under `name`. A blank name becomes
    /// `Efecto N` (N = count + 1). Once `MaxPresets` presets are stored the
    /// save is rejected with `null` rather than evicting an existing one.
    public SavedEffect? Save(string name, EffectSettings settings)
    {
        var all = List();
        if (all.Count >= MaxPresets)
            return null;
        // One past the highest Position rather than the count, so gaps left by removals never
        // cause a repeat.
        int position = all.Count == 0 ? 0 : all.Max(p => p.Position) + 1;
        // "N" gives 32 hex digits without dashes.
        var preset = new SavedEffect(Guid.NewGuid().ToString("N"), Clean(name, all.Count + 1), settings.Normalized(), position);
        store.Put(Collection, preset.Key, preset, preset.Position);
        return preset;
    }

    public bool Remove(string key) => store.Delete(Collection, key);

    static string Clean(string? name, int number)
    {
        string cleaned = (name ?? "").Trim();
        if (cleaned.Length == 0)
            cleaned = $"Efecto {number}";
        // The limit counts UTF-16 chars.
        return cleaned.Length <= MaxName ? cleaned : cleaned[..MaxName];
    }
}
