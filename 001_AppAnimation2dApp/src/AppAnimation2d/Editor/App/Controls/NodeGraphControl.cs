using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// The visual node graph. Lays the graph's nodes out
/// as cards and draws each cable between its two ports; the layout itself is
/// platform-free (<see cref="NodeGraphLayout"/>), so this control only
/// measures pixels and paints them.
///
/// Input (Geometry Nodes 5.6-style, deviations where standard stumbles):
/// left-drag on a title bar moves the node (released outside any panel
/// deletes it, like Blender); left-drag on a port pulls out a cable that
/// follows the pointer - release over a compatible port to connect, over
/// the canvas to open the shift-A add menu there, over open space to cancel;
/// left-drag on the canvas marquee-selects, Shift adds; middle- or right-
/// drag pans (every mouse has a middle button; the canvas's right-click is
/// freed for the menu). Double-click a title-bar socket toggles the node's
/// value inline; double-click a group enters it. Right-click title/port
/// opens the panel's menu ("Add Driver"), right-click canvas its tools menu
/// ("New Node", "Undo"...), alt+left-click drag out of a parameter dot
/// detaches its cables and cuts the new one directly (sever menu), Ctrl+W zooms and shaded arrows circle off-screen
/// nodes. Disabled nodes hatch red in the header - the viewer's eye overlay
/// says it too.
///
/// Ports land on the row's left and right edges (outputs right, inputs
/// left) - flow readable at a glance, cables never punch through cards.
/// </summary>
public sealed partial class NodeGraphControl : Control
{
    // AddEntry: the built record is in src/AppAnimation2d.App/Controls/NodeGraphControl.cs.

    // AudioNodes: the built record is in src/AppAnimation2d.App/Controls/NodeGraphControl.cs.

    private readonly record struct PortRef(NodeId Node, int Port, bool Output);

    /// <summary>
    /// FromOutput says which side the drag started from, because the same Port index can name
    /// either an input or an output of Node.
    /// </summary>
    private readonly record struct PendingCable(NodeId Node, int Port, bool FromOutput);

    /// <summary>
    /// Record structs compare by value, so two VisualCables are equal only when every field
    /// matches, Count and Edge included. Edge is nullable, so a drawn cable need not carry a graph
    /// edge.
    /// </summary>
    private readonly record struct VisualCable(NodeId From, int FromPort, NodeId To, int ToPort, int Count, Edge? Edge, PortType Type);

    /// <summary>
    /// InsideIsOutput says whether Port indexes an output or an input of the Inside node.
    /// </summary>
    private readonly record struct Tunnel(NodeId Inside, int Port, bool InsideIsOutput, string OutsideName, NodeId Outside);

    /// <summary>
    /// Sample keeps a single VisualCable, so any fields that differ across the Count cables are not
    /// kept here.
    /// </summary>
    private readonly record struct Trunk(Point Hub, Vector Toward, VisualCable Sample, int Count);
}
