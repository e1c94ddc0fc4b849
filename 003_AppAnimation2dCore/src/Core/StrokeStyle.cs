namespace AppAnimation2d.Core;

/// <summary>Every shape question about how a stroke reaches the page and where it stops.</summary>
public readonly record struct StrokeStyle(BrushKind Brush = BrushKind.Ink, StrokeCap Start = StrokeCap.Round,
                                   StrokeCap End = StrokeCap.Round, StrokeProfile Profile = StrokeProfile.Pressure,
                                   StrokeJoin Join = StrokeJoin.Round, float Dash = 0f, float Gap = 0f)
{
    /// <summary>
    /// This public limit is separate from StrokeStrip's private one.
    /// </summary>
    public const float MiterLimit = 4f;

    public bool IsClassic => this == default;

    /// <summary>The classic style: ink, round ends and joins, pressure-shaped.</summary>
    public static StrokeStyle Round => default;
    /// <summary>
    /// Dashing needs both lengths positive; either one at zero draws a solid line.
    /// </summary>
    public bool IsDashed => Dash > 0f && Gap > 0f;

    /// <summary>Build from the editor's decoded fields, which may carry anything a save/project file did.</summary>
    public static StrokeStyle Read(byte brush, byte start, byte end, byte profile = 0,
                                   byte join = 0, float dash = 0f, float gap = 0f)
        => new((BrushKind)(Enum.IsDefined((BrushKind)brush) ? brush : 0),
               (StrokeCap)(Enum.IsDefined((StrokeCap)start) ? start : 0),
               (StrokeCap)(Enum.IsDefined((StrokeCap)end) ? end : 0),
               (StrokeProfile)(Enum.IsDefined((StrokeProfile)profile) ? profile : 0),
               (StrokeJoin)(Enum.IsDefined((StrokeJoin)join) ? join : 0),
               Length(dash), Length(gap));

    /// <summary>
    /// NaN, infinities, non-positive values and values of 10000 or more become 0, which turns
    /// dashing off.
    /// </summary>
    private static float Length(float value) => float.IsFinite(value) && value is > 0f and < 10000f ? value : 0f;
}
