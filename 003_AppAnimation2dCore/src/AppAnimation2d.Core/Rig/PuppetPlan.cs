using System.Numerics;
using AppAnimation2d.Core.Raster;

namespace AppAnimation2d.Core.Rig;

/// <summary>
/// The whole rig, ready to build. It holds the parts with their joints,
/// parents and depths. It also says whether the group is a patch, and gives an
/// optional region to erase from a raster source.
/// </summary>
public sealed record PuppetPlan(
    IReadOnlyList<PuppetPiece> Pieces, bool Patch, RasterRegion? Erase = null);
