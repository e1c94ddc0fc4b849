using System.Collections.Generic;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

/// <summary>A mask: the layers chained into its content, the layers that mask it, whether it cuts out instead of cutting, and whether its matte shows.</summary>
public sealed record MaskLink(NodeId Mask, bool Inverted, IReadOnlyList<Layer> Content, IReadOnlyList<Layer> Matte, bool MatteShown);
