using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Services;

/// <summary>
/// The display face of a canvas preset. The id is the stable key — it is what gets saved, and it
/// must not change with the language; everything a person reads goes through here.
/// </summary>
public static class FormatNames
{
    /// <summary>
    /// The key is built from the id, so every preset id needs a matching `format.{id}` string in
    /// each language.
    /// </summary>
    public static string Name(CanvasPreset preset) => Loc.T($"format.{preset.Id}");

    public static string Size(CanvasPreset preset) => Loc.F("format.size", preset.Width, preset.Height, preset.Aspect);

    public static string Label(CanvasPreset preset) => $"{Name(preset)} — {Size(preset)}";
}
