namespace AppAnimation2d.Core;

/// <summary>
/// Everything about the timeline's own look — density, cel style, colour, numbering — in one small record with shared defaults and ranges.
/// </summary>
public sealed record TimelineLook(
    double FrameWidth = TimelineLook.DefaultWidth,
    double RowHeight = TimelineLook.DefaultHeight,
    int MajorEvery = 5,
    TimelineCelStyle Style = TimelineCelStyle.Blocks,
    bool LayerColors = true,
    uint CelColor = TimelineLook.DefaultCelColor,
    bool DrawingNumbers = true)
{
    /// <summary>
    /// Normalized clamps to these ranges, and an out-of-range size falls back through
    /// SettingsLimits.Clamp with the default.
    /// </summary>
    public const double DefaultWidth = 24d, DefaultHeight = 26d;
    public const double MinWidth = 10d, MaxWidth = 64d;
    public const double MinHeight = 18d, MaxHeight = 48d;
    /// <summary>
    /// MajorEvery is clamped straight to this range without a default fallback.
    /// </summary>
    public const int MinMajor = 2, MaxMajor = 48;

    /// <summary>The default cel colour #FF4B6CB7.</summary>
    public const uint DefaultCelColor = 0xFF4B6CB7;

    public const double DefaultNameWidth = 268d;
    public const double MinNameWidth = 150d, MaxNameWidth = 520d;

    /// <summary>A copy with every field within its range; an unknown style or a fully transparent colour falls back to the default.</summary>
    public TimelineLook Normalized() => this with
    {
        FrameWidth = SettingsLimits.Clamp(FrameWidth, MinWidth, MaxWidth, DefaultWidth),
        RowHeight = SettingsLimits.Clamp(RowHeight, MinHeight, MaxHeight, DefaultHeight),
        MajorEvery = Math.Clamp(MajorEvery, MinMajor, MaxMajor),
        Style = Enum.IsDefined(Style) ? Style : TimelineCelStyle.Blocks,
        CelColor = CelColor >> 24 == 0 ? DefaultCelColor : CelColor,
    };
}
