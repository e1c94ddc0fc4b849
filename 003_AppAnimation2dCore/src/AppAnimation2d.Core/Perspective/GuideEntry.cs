using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core.Perspective;

/// <summary>
/// One guided element: the node, its <see cref="PerspectiveGuide">guide</see>, and the
/// <see cref="PerspectiveLook">look</see> it has on the canvas.
/// </summary>
public sealed record GuideEntry(NodeId Node, PerspectiveGuide Guide, PerspectiveLook Look);
