using Avalonia.Media;
using AppAnimation2d.Core.Perspective;

namespace AppAnimation2d.App.Services;

/// <summary>
/// One 24×24 vector per perspective — the picture of the procedure, drawn in the manner of the
/// Lucide icons: 24-px outline glyphs.
/// </summary>
public static class PerspectiveIcons
{
    /// <summary>
    /// Any kind not listed, Fisheye5 included, gets the Fisheye5 glyph.
    /// </summary>
    public static Geometry For(PerspectiveKind kind) => kind switch
    {
        PerspectiveKind.OnePoint => OnePoint,
        PerspectiveKind.TwoPoint => TwoPoint,
        PerspectiveKind.ThreePoint => ThreePoint,
        PerspectiveKind.Isometric => Isometric,
        PerspectiveKind.Infinite => Infinite,
        PerspectiveKind.Fisheye4 => Fisheye4,
        _ => Fisheye5,
    };

    /// <summary>Horizon, a vertical and the orthogonals that run back to the one point.</summary>
    private static readonly Geometry OnePoint = Geometry.Parse(
        "M2,12 H22 M12,12 L2,4 M12,12 L22,4 M12,12 L2,20 M12,12 L22,20 M12,12 V20");

    /// <summary>Two orthogonal groups to two points off one horizon, and the vertical between.</summary>
    private static readonly Geometry TwoPoint = Geometry.Parse(
        "M1,10 H23 M1,10 L12,6 M1,10 L12,18 M23,10 L12,6 M23,10 L12,18 M12,4 V20");

    /// <summary>Three groups to three points — two on the horizon, one below it.</summary>
    private static readonly Geometry ThreePoint = Geometry.Parse(
        "M1,6 H23 M1,6 L12,10 M23,6 L12,10 M12,23 L7,9 M12,23 L17,9 M12,23 V9");

    /// <summary>A cube drawn as a hexagon with its three inner edges.</summary>
    private static readonly Geometry Isometric = Geometry.Parse(
        "M12,3 L21,8 V17 L12,22 L3,17 V8 Z M12,3 V12 M3,8 L12,12 L21,8 M12,12 V22");

    private static readonly Geometry Infinite = Geometry.Parse(
        "M2,6 L12,14 L22,4 M2,6 L22,20 M22,4 L4,22 M12,14 V23");

    /// <summary>
    /// A closed eye shape, two curves meeting at the left and right edges, crossed by a second pair
    /// meeting at the top and bottom.
    /// </summary>
    private static readonly Geometry Fisheye4 = Geometry.Parse(
        "M2,12 C6,4 18,4 22,12 C18,20 6,20 2,12 Z M12,2 C5,6 5,18 12,22 C19,18 19,6 12,2");

    /// <summary>
    /// The same two curve pairs as Fisheye4, plus both diagonals of the box.
    /// </summary>
    private static readonly Geometry Fisheye5 = Geometry.Parse(
        "M2,12 C6,4 18,4 22,12 C18,20 6,20 2,12 Z " +
        "M12,2 C5,6 5,18 12,22 C19,18 19,6 12,2 M5,5 L19,19 M19,5 L5,19");
}
