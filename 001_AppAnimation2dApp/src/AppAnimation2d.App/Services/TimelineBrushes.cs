using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace AppAnimation2d.App.Services;

/// <summary>
/// The timeline's palette. The cells, headers and row names are thousands of view models that keep
/// the brush they were given, so these are long-lived brushes whose colour <see cref="Refresh"/>
/// rewrites in place from the App palette when the theme (or the timeline's own theme) changes:
/// every cell repaints without being told.
/// </summary>
public static class TimelineBrushes
{
    // Each brush and the palette key it follows; the colour is the dark palette's until the first Refresh.
    private static readonly List<(SolidColorBrush Brush, string Key)> Keyed = new();

    private static SolidColorBrush Follow(string key, uint dark)
    {
        var brush = new SolidColorBrush(Color.FromUInt32(dark));
        Keyed.Add((brush, key));
        return brush;
    }

    /// <summary>An empty cell on an even row.</summary>
    public static IBrush EmptyA { get; } = Follow("AppLaneBrush", 0xFF22252B);

    /// <summary>An empty cell on an odd row, a shade off the even ones.</summary>
    public static IBrush EmptyB { get; } = Follow("AppSurfaceAltBrush", 0xFF262A31);

    /// <summary>A cell that holds a drawing.</summary>
    public static IBrush CellDrawn { get; } = Follow("AppControlBrush", 0xFF3A404A);

    /// <summary>A selected cell.</summary>
    public static IBrush CellSelected { get; } = Follow("AppAccentFillBrush", 0xFF2F7FD6);

    /// <summary>A cell (or an audio header) inside the selected range.</summary>
    public static IBrush CellRange { get; } = Follow("AppActiveAltBrush", 0xFF2A3A50);

    /// <summary>An empty cell under the playhead.</summary>
    public static IBrush CurrentColumn { get; } = Follow("AppPanelRaisedAltBrush", 0xFF343A43);

    /// <summary>The current frame's number cell.</summary>
    public static IBrush HeaderCurrent { get; } = Follow("AppAccentBrush", 0xFF3D9BFF);

    /// <summary>Text on the accent: the current frame's number.</summary>
    public static IBrush OnAccent { get; } = Follow("AppOnAccentBrush", 0xFFFFFFFF);

    /// <summary>Frame numbers on a major tick, and the master track's swatch.</summary>
    public static IBrush TextMajor { get; } = Follow("AppTextBrush", 0xFFE6E9EF);

    /// <summary>The other frame numbers.</summary>
    public static IBrush TextNormal { get; } = Follow("AppTextMutedBrush", 0xFF9AA2B1);

    /// <summary>Behind the active layer's name.</summary>
    public static IBrush ActiveName { get; } = Follow("AppAccentWashBrush", 0x4D2F7FD6);

    /// <summary>Behind the names of the other selected layers: the same light as the active one.</summary>
    public static IBrush ExtraName => ActiveName;

    // One per AudioTrackKind: dialogue, music, effects, ambience.
    private static readonly IBrush[] AudioKinds =
    [
        Follow("AppInfoBrush", 0xFF5AB0FF),
        Follow("AppPurpleBrush", 0xFFB07CFF),
        Follow("AppOrangeBrush", 0xFFFF8A3D),
        Follow("AppSuccessBrush", 0xFF34D399),
    ];

    /// <summary>The colour of an audio track kind (its index in AudioTrackKind).</summary>
    public static IBrush AudioKind(int kind) => AudioKinds[Math.Clamp(kind, 0, AudioKinds.Length - 1)];

    /// <summary>Takes the colours of <paramref name="variant"/> from the App palette.</summary>
    public static void Refresh(ThemeVariant variant)
    {
        if (Application.Current is not { } app) return;
        foreach (var (brush, key) in Keyed)
        {
            if (!app.TryGetResource(key, variant, out var value)) continue;
            if (value is ISolidColorBrush solid)
            {
                brush.Color = solid.Color;
                brush.Opacity = solid.Opacity;
            }
        }
    }
}
