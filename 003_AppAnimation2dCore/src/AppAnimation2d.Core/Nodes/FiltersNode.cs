namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// Transparent is zero and so the default edge mode.
/// </summary>
public enum BlurEdges : byte
{
    /// <summary>The fan-out goes to transparency: raster blur and vector blur look the same at the edge.</summary>
    Transparent,
    /// <summary>Replicates the edge color; in a vector path it prevents a dark halo.</summary>
    Extend,
}
