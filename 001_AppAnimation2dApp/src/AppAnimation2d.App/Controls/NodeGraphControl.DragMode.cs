/*
 * Names the drag kinds the graph control tracks, None meaning idle.
 */
using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

public sealed partial class NodeGraphControl : Control
{
    private enum DragMode { None, Pan, Nodes, Marquee, Cable, Cut }
}
