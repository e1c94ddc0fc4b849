namespace AppAnimation2d.Core;

/// <summary>Per-panel colour theming. Each panel has its own theme choice so one can stay
/// dark while the rest go light; a panel left as <see cref="Auto"/> follows the app theme.
/// Shared here so the settings panel and the live application resolve the same way.</summary>
public static class PanelThemes
{
    public const string Auto = "auto";
    public const string Light = "light";
    public const string Dark = "dark";

    /// <summary>The stored choice, or Auto when the panel has none.</summary>
    public static string Of(IReadOnlyDictionary<string, string>? themes, string panel)
        => themes != null && themes.TryGetValue(panel, out var theme) ? theme : Auto;

    /// <summary>The map with one panel set; Auto (or an invalid value) clears it.</summary>
    public static IReadOnlyDictionary<string, string>? With(IReadOnlyDictionary<string, string>? themes, string panel, string theme)
    {
        var result = themes == null ? new Dictionary<string, string>() : new Dictionary<string, string>(themes);
        // Any other value, Auto included, removes the entry so the panel falls back to the app
        // theme.
        if (theme is Light or Dark)
            result[panel] = theme;
        else
            result.Remove(panel);
        // An empty map becomes null, so "no overrides" has a single representation.
        return result.Count == 0 ? null : result;
    }

    /// <summary>Keeps only known panels with a valid theme, and moves the node tree's value from
    /// the old single-panel setting to the "nodes" panel key.</summary>
    public static IReadOnlyDictionary<string, string>? Normalize(IReadOnlyDictionary<string, string>? themes, string? oldNodeTheme)
    {
        Dictionary<string, string>? result = null;
        if (themes != null)
            foreach (var (panel, theme) in themes)
                if (Array.IndexOf(PanelIds.All, panel) >= 0 && theme is Light or Dark)
                    (result ??= new Dictionary<string, string>())[panel] = theme;
        // An explicit "nodes" entry wins over the old setting; null is returned when nothing valid
        // remains.
        if (oldNodeTheme is Light or Dark && result?.ContainsKey("nodes") != true)
            (result ??= new Dictionary<string, string>())["nodes"] = oldNodeTheme;
        return result;
    }
}
