namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// The stroke looks the brush preset chips apply on top of the current style: a plain round
/// stroke, a wide see-through highlighter, a dashed line, or a tapered one.
/// </summary>
public enum StrokePreset
{
    Plain,
    Highlighter,
    Dash,
    Taper,
}
