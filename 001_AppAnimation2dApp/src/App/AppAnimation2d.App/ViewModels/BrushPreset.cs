/*
 * Lists the built-in stroke brushes as fixed records. Each pairs a key with a brush kind, a
 * default size and opacity, and the caps and profile that Style packs into a StrokeStyle.
 */
using AppAnimation2d.Core;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// A built-in stroke brush.
/// </summary>
public sealed record BrushPreset(string Key, BrushKind Kind, double Size, double Opacity,
    StrokeCap Start, StrokeCap End, StrokeProfile Profile)
{
    /// <summary>
    /// Builds a new StrokeStyle on each read. Size and Opacity are not part of it.
    /// </summary>
    public StrokeStyle Style => new(Kind, Start, End, Profile);

    public static IReadOnlyList<BrushPreset> All { get; } =
    [
        new("ink.fine",    BrushKind.Ink,     2,  1,            StrokeCap.Round, StrokeCap.Round, StrokeProfile.Uniform),
        new("ink.nib",     BrushKind.Ink,     7,  1,            StrokeCap.Taper, StrokeCap.Taper, StrokeProfile.Uniform),
        new("ink.chinese", BrushKind.Bristle, 20, 1,            StrokeCap.Taper, StrokeCap.Taper, StrokeProfile.Pressure),
        new("pencil.2b",   BrushKind.Pencil,  4,  0.9,          StrokeCap.Round, StrokeCap.Round, StrokeProfile.Uniform),
        new("pencil.soft", BrushKind.Pencil,  10, 0.75,         StrokeCap.Round, StrokeCap.Taper, StrokeProfile.Uniform),
        new("charcoal",    BrushKind.Charcoal, 18, 1,           StrokeCap.Round, StrokeCap.Taper, StrokeProfile.Uniform),
    ];
}
