namespace AppAnimation2d.App.Icons;

/// <summary>
/// One icon of <see cref="AppIcons"/>, on a 24×24 grid: an outline layer (stroked), an optional fill layer (a light
/// wash of the same colour) and an optional solid layer (filled). Each is path markup; an empty string is no layer.
/// </summary>
public sealed record IconGlyph(string Outline, string Fill, string Solid);
