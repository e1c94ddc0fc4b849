namespace AppAnimation2d.Core;

/// <summary>
/// How a stroke treats the paint beneath it: its <see cref="Mode"/>, and which paint it applies to,
/// picked by color (<see cref="ClipColor"/>) or by palette swatch (<see cref="ClipSwatch"/>).
/// With neither selected it applies to all paint.
/// </summary>
public readonly record struct StrokeShade(
    ShadeMode Mode = ShadeMode.Normal,
    uint ClipColor = 0,
    int ClipSwatch = 0)
{
    /// <summary>No color or swatch selected: every paint is covered.</summary>
    public bool ClipsAll => ClipColor == 0 && ClipSwatch == 0;

    public bool IsCut => Mode == ShadeMode.Cut;

    /// <summary>
    /// Bytes 0 to 3 map straight onto ShadeMode; anything larger falls back to Normal.
    /// </summary>
    public static ShadeMode ModeFromByte(byte value) => value <= 3 ? (ShadeMode)value : ShadeMode.Normal;

    /// <summary>Always for erasers and when clipping to all; otherwise by swatch when one is set, else by color.</summary>
    public bool Covers(StrokeSnapshot paint)
        => ClipsAll || paint.IsEraser || (ClipSwatch == 0
            ? PaintOf(paint).Color == ClipColor
            : PaintOf(paint).Swatch == ClipSwatch);

    /// <summary>
    /// A fill uses its fill color. Without one it uses the line color, with the fill swatch or,
    /// failing that, the line swatch. Zero means unset.
    /// </summary>
    public static (uint Color, int Swatch) PaintOf(StrokeSnapshot s)
        => s.Fill
            ? s.FillColor != 0
                ? (s.FillColor, s.FillSwatchId)
                : (s.Color, s.FillSwatchId != 0 ? s.FillSwatchId : s.SwatchId)
            : (s.Color, s.SwatchId);
}
