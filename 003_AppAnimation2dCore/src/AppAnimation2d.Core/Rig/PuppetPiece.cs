using System.Numerics;
using AppAnimation2d.Core.Raster;

namespace AppAnimation2d.Core.Rig;

/// <summary>
/// One segment of a planned puppet. It is made of the strokes or pixels that
/// move together. It also holds the joint it rotates about, its parent and its
/// depth.
/// <para>
/// The strokes themselves belong to the source layer. The plan carries only
/// which strokes a segment wants.
/// </para>
/// </summary>
public readonly record struct PuppetPiece(
    string Name,
    IReadOnlyList<Stroke>? Strokes,
    Vector2 Pivot,
    int Parent = PuppetPiece.Previous,
    int Depth = 0,
    RasterRegion? Pixels = null)
{
    /// <summary>
    /// The piece immediately before this one, or the root when first.
    /// </summary>
    public const int Previous = -2;

    /// <summary>No parent: the root that every other part hangs from.</summary>
    public const int Root = -1;
}
