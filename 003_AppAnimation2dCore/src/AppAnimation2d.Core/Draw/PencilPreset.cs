namespace AppAnimation2d.Core;

/// A named set of pencil options. The key is the stable identity. Options are the complete settings, so reapplying one restores every value together.
public sealed record PencilPreset(string Key, PencilOptions Options);

/// The shipped presets, ordered for the strip. Match identifies which one, if any, equals a settings value; returns -1 after manual edits.
public static class PencilPresets
{
    /// <summary>
    /// Array order is the index that Match returns.
    /// </summary>
    public static readonly PencilPreset[] All =
    [
        new("pencil.preset.clean", new PencilOptions()),
        new("pencil.preset.sketch", new PencilOptions(Size: 2, MinPressure: 0.25, Smoothing: 0.2, Tip: StrokeCap.Round, Grain: true, JoinEnds: true, CloseShapes: false)),
        new("pencil.preset.ink", new PencilOptions(Size: 5, MinPressure: 0.15, Smoothing: 0.55, Tip: StrokeCap.Butt)),
        new("pencil.preset.tech", new PencilOptions(Size: 2, MinPressure: 1, Smoothing: 0.7, Tip: StrokeCap.Square))
    ];

    public static int Match(PencilOptions options)
    {
        // Record equality compares all seven options by value with exact doubles, so any small
        // edit breaks the match. If two presets were ever equal, the first one wins.
        for (var i = 0; i < All.Length; i++) if (All[i].Options == options) return i;
        return -1;
    }
}
