namespace AppAnimation2d.Core;

/// <summary>
/// The range from strict through hand-drawn line art to flood. The first entry stands in as the
/// default.
/// </summary>
public static class FillPresets
{
    public const int DefaultIndex = 0;

    /// <summary>
    /// Where <paramref name="options"/> stands in the list, or <c>-1</c> when no preset matches.
    /// </summary>
    public static int Match(FillOptions options)
    {
        // Record equality compares all three fields exactly, so a hand-set gap of 7 matches
        // nothing and gives -1.
        for (var index = 0; index < All.Length; index++)
        {
            if (All[index].Options == options)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Entry 0 backs FillOptions.Default and Match reports positions, so reordering changes both.
    /// Strict and flood share gap 0 and differ only in AllowLeak.
    /// </summary>
    public static readonly FillPreset[] All =
    [
        new("fill.preset.strict", new(0, false, false)),
        new("fill.preset.small", new(6, false, false)),
        new("fill.preset.medium", new(20, false, false)),
        new("fill.preset.large", new(50, false, false)),
        new("fill.preset.hand", new(12, true, false)),
        new("fill.preset.sketch", new(30, true, false)),
        new("fill.preset.flood", new(0, false, true))
    ];
}
