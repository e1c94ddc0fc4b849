using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Services;

/// <summary>
/// App-wide presentation settings that are not layout: the color theme and the ToolTip behavior
/// (show / delay). Kept small and in one place so the menu, StyleManager and startup all agree.
/// </summary>
public static class AppAppearance
{
    /// <summary>
    /// Restores the saved theme and the tooltip behavior. Called on startup.
    /// </summary>
    public static void Initialize()
    {
        // The theme goes first so the tooltip style is added to a palette that is already settled.
        ApplyTheme(SettingsService.Current.Theme);
        ApplyTooltips(SettingsService.Current.ShowTooltips, SettingsService.Current.TooltipDelayMs);
    }

    // ─── Theme ───────────────────────────────────────────────────────────────

    /// <summary>Sets the app theme variant: "light" or anything else meaning dark.</summary>
    public static void ApplyTheme(string theme)
    {
        if (Application.Current is not { } app) return;
        // Any value other than "light", including an empty or unknown one, selects dark.
        var variant = theme == "light" ? ThemeVariant.Light : ThemeVariant.Dark;
        app.RequestedThemeVariant = variant;
        // The timeline's own panel theme wins over the app's. Brushes are refreshed before
        // ThemeChanged so handlers read the new ones.
        TimelineBrushes.Refresh(PanelVariant("timeline") ?? variant);
        ThemeChanged?.Invoke();
        RepaintAll();
    }

    /// <summary>
    /// Invalidates every visual of every window: panes that don't resolve resources while drawing
    /// would otherwise keep the palette they were first drawn with.
    /// </summary>
    private static void RepaintAll()
    {
        // Only the classic desktop lifetime exposes a window list; under any other lifetime no
        // repaint is forced.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime c) return;
        foreach (var w in c.Windows)
            foreach (var v in w.GetVisualDescendants()) v.InvalidateVisual();
    }

    // ─── Per-panel theme ───

    /// <summary>Raised with the panel's name when that panel's theme changes.</summary>
    public static event Action<string>? PanelThemeChanged;

    /// <summary>A panel's requested theme, or "" when it follows the app.</summary>
    public static string PanelTheme(string panel) => PanelThemes.Of(SettingsService.Current.PanelThemes, panel);

    /// <summary>
    /// The variant a panel should be drawn with.
    /// Null means inherit the app theme, so a panel never names one explicitly just to match.
    /// </summary>
    public static ThemeVariant? PanelVariant(string panel) => PanelTheme(panel) switch
    {
        "light" => ThemeVariant.Light,
        "dark" => ThemeVariant.Dark,
        _ => null
    };

    public static void SetPanelTheme(string panel, string theme)
    {
        // An unchanged theme returns early, so nothing is saved and no event fires.
        if (PanelTheme(panel) == theme) return;
        SettingsService.UpdateAsync(s => s with { PanelThemes = PanelThemes.With(s.PanelThemes, panel, theme) });
        PanelThemeChanged?.Invoke(panel);
        // The timeline caches its brushes, so it has to be told as well.
        if (Application.Current is not { } app) return;
        // ActualThemeVariant is the resolved variant, used when the timeline follows the app.
        TimelineBrushes.Refresh(PanelVariant("timeline") ?? app.ActualThemeVariant);
        ThemeChanged?.Invoke();
    }

    /// <summary>Fired after the theme is applied, so views that cache resources can refresh.</summary>
    public static event Action? ThemeChanged;

    // ─── ToolTips ────────────────────────────────────────────────────────────

    private static Style? _tooltipStyle;

    /// <summary>
    /// Shows or hides ToolTips app-wide and sets how long the pointer must rest before one appears.
    /// Implemented as a style that targets every control (`Is&lt;Control&gt;` matches all of them),
    /// which is later in the cascade than any default ToolTip template and therefore wins.
    /// </summary>
    public static void ApplyTooltips(bool enabled, int delayMs)
    {
        if (Avalonia.Application.Current is not { } app) return;
        // The previous style is removed first, so repeated calls replace it rather than stacking
        // rule after rule.
        if (_tooltipStyle != null) app.Styles.Remove(_tooltipStyle);
        _tooltipStyle = new Style(x => x.Is<Control>())
        {
            Setters =
            {
                new Setter(ToolTip.ShowDelayProperty, delayMs),
                new Setter(ToolTip.ServiceEnabledProperty, enabled)
            }
        };
        // Added last, it sits after every earlier style and wins the cascade.
        app.Styles.Add(_tooltipStyle);
    }
}
