/*
 * Handles pointer release, pointer exit and keyboard input for the node editor, along with node
 * density switching and the menu that opens when a cable is dropped on empty canvas. A release
 * ends the active drag mode and commits its result through the project: node moves, cable joins,
 * cuts or marquee selection. It then recomputes the hover state so the highlights and cursor match
 * the pointer. Hover targets, the selection, the drag mode and the pending cable are fields shared
 * by all these handlers. Edits with several steps run inside a project history group.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.App.Controls;

/// <summary>The node editor: a graph of nodes joined by cables. Drag nodes, start cables on ports and
/// tap a cable to insert a node; all of it is undoable edits through the project model.</summary>
public sealed partial class NodeGraphControl : Control
{
    /// <summary>
    /// Recomputes every hover target from _pointer in a fixed order: node, order arrow, group
    /// chevrons and eyes, plain node eye, port, cable, and finally the cursor. Later steps read
    /// earlier results.
    /// </summary>
    private void UpdateHover()
    {
        AnimationProject? project = Project;
        _hoverNode = NodeAt(_pointer);
        // The order arrow is looked up only on a hovered node. The default tuple has order 0,
        // which the cursor test below reads as no arrow.
        _hoverOrder = _hoverNode.IsNone ? default : (_hoverNode, OrderArrowAt(_hoverNode));
        _hoverEye = NodeId.None; _hoverChevron = NodeId.None;
        // Group nodes have their chevron and eye tested on every shown node, not just the hovered
        // one. The loop never breaks, so the last matching group wins.
        foreach (NodeId node in ShownNodes())
        {
            if (project!.Graph.KindOf(node) != NodeKind.Group) continue;
            Rect screen = ScreenRectOf(node);
            if (Grab(ChevronRect(screen), 22).Contains(_pointer)) _hoverChevron = node;
            if (Grab(IsFrame(node) ? GroupEyeRect(screen) : EyeRect(screen), 22).Contains(_pointer)) _hoverEye = node;
        }
        // A plain node's eye is tested only when no group eye matched, so group eyes take
        // precedence.
        if (_hoverEye.IsNone && !_hoverNode.IsNone
            && project!.Graph.KindOf(_hoverNode) != NodeKind.Group
            && Grab(EyeRect(WorldToScreen(NodeRect(_hoverNode))), 22).Contains(_pointer))
            _hoverEye = _hoverNode;
        // The port hit radius grows with zoom plus a fixed 6 pixels. For example, a radius of 5 at
        // zoom 2 gives 16. A null filter accepts any port.
        _hoverPort = PortAt(_pointer, PortRadius * _zoom + 6, null);
        TrackPortHelp();
        // Over a node or over a port: no cable affordances.
        _hoverCable = _hoverNode.IsNone && _hoverPort is null ? CableAt(_pointer) : null;
        TrackPreview();
        NodeId header = FrameHeaderAt(_pointer);
        // The Hand cursor shows over any clickable affordance: a port, an eye, a chevron or an
        // order arrow with a positive order. Otherwise SizeAll shows over a node body or frame
        // header, Hand over a cable, and Arrow on empty canvas.
        base.Cursor = _hoverPort is null && _hoverEye.IsNone && _hoverChevron.IsNone && _hoverOrder.order <= 0
            ? (_hoverNode.IsNone && header.IsNone
                ? (_hoverCable is null ? new Cursor(StandardCursorType.Arrow) : new Cursor(StandardCursorType.Hand))
                : new Cursor(StandardCursorType.SizeAll))
            : new Cursor(StandardCursorType.Hand);
        ApplyCursor();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Minimap, bend and backdrop-resize drags end here before _pointer is updated. They skip
        // the drag-mode commit and the hover refresh.
        if (_miniDrag || _bendDrag is not null || _backdropResize is not null)
        {
            _miniDrag = false; _bendDrag = null; CommitBackdropResize();
            e.Pointer.Capture(null); return;                             // clicking a minimap just navigates
        }
        _pointer = e.GetPosition(this);
        // The mode is read before _drag is reset, so the switch still knows which drag ended.
        // Everything called afterwards already sees no drag in progress.
        DragMode mode = _drag;
        _drag = DragMode.None;
        e.Pointer.Capture(null);
        // A released pan may open the node menu instead. When it does, the commit switch and the
        // cleanup below are skipped.
        if (mode == DragMode.Pan && TryShowNodeMenu(e))
        {
            ApplyCursor();
            InvalidateVisual();
            return;
        }

        switch (mode)
        {
            case DragMode.Nodes: CommitNodeMove(); break;
            case DragMode.Cable: FinishCable(); break;
            case DragMode.Cut: CutCrossing(_cutStart, _pointer); break;
            case DragMode.Marquee: SelectInsideMarquee(e.KeyModifiers.HasFlag(KeyModifiers.Shift)); break;
        }
        // The pending cable and snap are cleared only after FinishCable has used them. Hover is
        // then recomputed because the pointer may now rest on something new.
        _cable = null; _snap = null;
        EndDetach();
        if (Project is not null) UpdateHover();
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // During a drag the hover state is kept, so drag feedback survives leaving the control.
        if (_drag != DragMode.None) return;
        _hoverNode = NodeId.None; _hoverEye = NodeId.None; _hoverChevron = NodeId.None; _hoverPort = null; _hoverCable = null;
        TrackPreview();
        InvalidateVisual();
    }

    // OnPointerWheelChanged: the built handler is in src/AppAnimation2d.App/Controls/NodeGraphControl.Pointer.cs.

    private void CommitNodeMove()
    {
        if (Project is null) return;
        // With no live node positions, the drag only moved a backdrop.
        if (_live.Count == 0) { CommitBackdropMove(); return; }
        // Snapshot the live positions before clearing _live, since the project calls below take
        // the array.
        var moves = _live.Select(pair => (Format: pair.Key, X: pair.Value.X, Y: pair.Value.Y)).ToArray();
        _live.Clear();
        using (Project.History.Group())
        {
            CommitBackdropMove();
            Project.MoveNodes(moves);
            // Dropping onto a hovered cable inserts the node there only when exactly one node was
            // dragged.
            if (_dropCable is Edge cable && moves.Length == 1) Project.InsertOnCable(moves[0].Format, cable);
            DropIntoFrame(Project);
        }
        _dropCable = null;
    }

    private void SelectInsideMarquee(bool add)
    {
        // Normalize makes a drag up or to the left give a positive rectangle.
        Rect rect = new Rect(_marqueeStart, _pointer).Normalize();
        // The drag counts as a click and leaves the selection untouched only when both sides are
        // under 3 pixels. A 2 by 10 drag still selects.
        if (rect.Width < 3 && rect.Height < 3) return;
        if (!add) _selected.Clear();
        foreach (NodeId format in ShownNodes())
        {
            // Frames are never picked by the marquee, only ordinary nodes.
            if (IsFrame(format)) continue;
            if (WorldToScreen(NodeRect(format)).Intersects(rect)) _selected.Add(format);
        }
        PublishSelection();
    }

    /// <summary>A cable in either drag direction can land on the opposite kind of port.</summary>
    private static bool CanDrop(AnimationProject project, PendingCable cable, NodeId node, int port, bool output)
    {
        // The target must be the opposite port kind on a different node.
        if (cable.FromOutput == output || node == cable.Node) return false;
        // CanConnect always takes output first and input second, whichever end the drag began
        // from.
        var result = cable.FromOutput ? project.Graph.CanConnect(cable.Node, cable.Port, node, port)
                                      : project.Graph.CanConnect(node, port, cable.Node, cable.Port);
        // Replaced still counts as a valid drop, so an input that is already wired accepts the new
        // cable.
        return result is ConnectResult.Ok or ConnectResult.Replaced;
    }

    private void FinishCable()
    {
        if (Project is not { } project || _cable is not { } cable) return;
        // A snapped port wins. Otherwise the hit test is filtered by CanDrop, so incompatible
        // ports under the pointer are passed over.
        var target = _snap ?? PortAt(_pointer, PortRadius * _zoom + 6, candidate => CanDrop(project, cable, candidate.Node, candidate.Port, candidate.Output));
        // When no port is found and the release is not over a node or a detach, the suggestion
        // menu opens instead.
        if (target is { } port)
        {
            // A cable joins exactly two ports, one of each kind — whichever end the user dragged from.
            if (cable.FromOutput) project.ConnectNodes(cable.Node, cable.Port, port.Node, port.Port);
            else project.ConnectNodes(port.Node, port.Port, cable.Node, cable.Port);
        }
        else if (NodeAt(_pointer).IsNone && !_detached) ShowSuggestionMenu(cable);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Project is null) return;
        // Node-creation shortcuts are checked before Ctrl handling and the switch, so they take
        // precedence.
        if (TryCreateShortcut(e))
        {
            e.Handled = true;
            InvalidateVisual();
            return;
        }
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && HandleCtrlKey(e.Key, e.KeyModifiers))
        {
            e.Handled = true;
            return;
        }
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // "Bare" means no Ctrl and no Alt, but Shift may be held. That is why Shift+A arranges all
        // and Shift+C connects.
        bool bare = !ctrl && !e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        switch (e.Key)
        {
            case Key.Space: _spaceHeld = true; ApplyCursor(); return;            // space + drag pans the canvas
            case Key.LeftShift:
            // Key auto-repeat sends more key-downs while Shift is held. The flag check avoids
            // redrawing for each one.
            case Key.RightShift: if (_chainHeld) return; _chainHeld = true; InvalidateVisual(); return;
            case Key.Delete:
            // A selected backdrop is deleted in preference to the node selection. Non-bare Delete
            // goes unhandled.
            case Key.Back: if (bare) { if (DeleteSelectedBackdrop()) break; DeleteSelection(); break; } return;
            case Key.G: if (ctrl && shift) UngroupSelection(); else if (ctrl) GroupSelection(); else return; break;
            case Key.A: if (bare && shift) ArrangeAll(); else if (ctrl) SelectAll(); else return; break;
            case Key.F: if (bare) FitToView(); else return; break;
            case Key.F2: if (bare) RenameSelected(); else return; break;
            // Ctrl+C copies, but Ctrl+Shift+C falls to the bare check, fails it, and returns
            // unhandled.
            case Key.C: if (ctrl && !shift) CopySelection(); else if (bare) ConnectSelected(); else return; break;
            case Key.X: if (bare) CutterActive = !CutterActive; else return; break;
            case Key.B: if (bare) ToggleBypassSelected(); else return; break;
            case Key.D: if (bare) DisconnectSelected(); else if (ctrl && !shift) DuplicateSelection(); else return; break;
            case Key.V: if (!ctrl || shift) return; PasteNodes(); break;
            case Key.Return: if (bare) OpenSelected(); else return; break;         // open the node's panel
            case Key.Tab: if (bare && !shift) ShowAddSearch(); else return; break;  // insert a node
            case Key.Escape: CancelInteraction(); break;
            case Key.PageUp:
            case Key.PageDown:
            case Key.End:
            case Key.Home: if (!ReorderSelectedLayers(e.Key)) return; break;       // compositing order
            // Unlisted keys return without setting Handled, so they keep propagating.
            default: return;
        }
        // Every case that breaks lands here and is marked handled and redrawn.
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Releasing either Shift key ends chain mode at once.
        if (e.Key is Key.LeftShift or Key.RightShift) { _chainHeld = false; InvalidateVisual(); return; }
        if (e.Key != Key.Space) return;
        _spaceHeld = false;
        // Releasing Space leaves pan mode, so the hover cursor is recomputed.
        if (Project is not null) UpdateHover();
    }

    /// <summary>
    /// Unlike the marquee, this selects frames too. It also drops any cable selection.
    /// </summary>
    private void SelectAll()
    {
        _selected.Clear();
        foreach (NodeId format in ShownNodes()) _selected.Add(format);
        _selectedCable = null;
    }

    private void DeleteSelection()
    {
        if (Project is not { } project) return;
        // A selected cable takes priority over the node selection. Only the cable is disconnected,
        // and the node selection stays.
        if (_selectedCable is Edge cable)
        {
            project.DisconnectNodes(cable.From, cable.FromPort, cable.To, cable.ToPort);
            _selectedCable = null;
            return;
        }
        // The loop iterates over a snapshot of the selection. Every removal and ungroup lands in
        // one history group. Ids that are no longer alive go to RemoveNode.
        using (project.History.Group())
        {
            // Deleting a frame dissolves it but keeps the nodes inside.
            foreach (NodeId format in _selected.ToArray())
                if (project.Graph.IsAlive(format) && project.Graph.KindOf(format) == NodeKind.Group) project.UngroupNode(format);
                else project.RemoveNode(format);
        }
        _selected.Clear();
    }

    private void GroupSelection()                          // Ctrl+G
    {
        if (Project is not { } project || _selected.Count == 0) return;
        // GroupNodes returns a none id when grouping fails, and the user sees a flash message
        // instead.
        NodeId frame = project.GroupNodes(_selected.ToArray(), Loc.T("node.group.default"));
        if (!frame.IsNone) SelectOnly(frame);
        else Flash(Loc.T("node.group.cannot"));
    }

    private void UngroupSelection()                        // Ctrl+Shift+G
    {
        if (Project is not { } project) return;
        // Only live group nodes in the selection are ungrouped, and the other selected nodes are
        // ignored. The whole selection is still cleared afterwards.
        NodeId[] frames = _selected.Where(id => project.Graph.IsAlive(id) && project.Graph.KindOf(id) == NodeKind.Group).ToArray();
        if (frames.Length == 0) return;
        using (project.History.Group())
            foreach (NodeId frame in frames) project.UngroupNode(frame);
        _selected.Clear();
    }

    private void OpenSelected()                            // ⏎
    {
        if (Project is not { } project || _selected.Count != 1) return;
        NodeId format = _selected.First();
        // A group opens its inner scope, and any other node is activated.
        if (project.Graph.KindOf(format) == NodeKind.Group) EnterScope(format); else ActivateSelected();
    }

    private void RenameSelected()                          // F2
    {
        if (_selected.Count == 1) ShowRenameBox(_selected.First());
    }

    private void ConnectSelected()                         // C
    {
        if (Project is not { } project || _selected.Count != 2) return;
        // Sorting by X makes the left node the first source tried. With nodes at X=300 and X=100,
        // the one at 100 is tried as output first, then the reverse direction.
        NodeId[] pair = _selected.OrderBy(id => project.Graph.PositionOf(id).X).ToArray();   // left to right
        if (!TryConnectFirstCompatible(project, pair[0], pair[1])) TryConnectFirstCompatible(project, pair[1], pair[0]);
    }

    /// <summary>
    /// Tries output and input pairs in port order and connects the first pair whose check is Ok or
    /// Replaced. Returns whether ConnectNodes reported Ok. Groups are rejected outright.
    /// </summary>
    private static bool TryConnectFirstCompatible(AnimationProject project, NodeId from, NodeId to)
    {
        if (project.Graph.KindOf(from) == NodeKind.Group || project.Graph.KindOf(to) == NodeKind.Group) return false;
        var outputs = NodePorts.Outputs(project.Graph.KindOf(from));
        var inputs = NodePorts.Inputs(project.Graph.KindOf(to));
        for (int o = 0; o < outputs.Length; o++)
            for (int i = 0; i < inputs.Length; i++)
            {
                var result = project.Graph.CanConnect(from, o, to, i);
                if (result is ConnectResult.Ok or ConnectResult.Replaced) return project.ConnectNodes(from, o, to, i) == ConnectResult.Ok;
            }
        return false;
    }

    #region Density

    private double PortRadius => _look.PortRadius;
    private double Corner { get => _look.Corner; }

    /// <summary>Raised when the node density changes.</summary>
    public event Action? DensityChanged;

    /// <summary>Switches the node density: the layout, the paint metrics, the graph's spacing and the
    /// persisted setting.</summary>
    public void SetDensity(NodeDensity density)
    {
        // Returns early only when both the density and the active layout metrics already match, so
        // a layout switched elsewhere is still corrected.
        if (density == Density && NodeLayout.Metrics == NodeMetrics.For(density)) return;
        // The previous metrics are kept so node positions can be scaled by the pitch ratio. For
        // example, PitchX going from 200 to 250 scales every X by 1.25.
        NodeMetrics previous = NodeLayout.Metrics;
        NodeLayout.Use(density);
        Density = density;
        _look = NodeLook.For(density);
        Project?.ScaleGraph(NodeLayout.Metrics.PitchX / previous.PitchX, NodeLayout.Metrics.PitchY / previous.PitchY);
        // The setting is saved as the density's name, not its numeric value.
        SettingsService.UpdateAsync(settings => settings with { NodeDensity = NodeMetrics.Name(density) });
        DensityChanged?.Invoke();
        InvalidateVisual();
    }

    private void StepDensity(int direction)
    {
        // Clamping at either end keeps the same density, and SetDensity then returns early.
        int index = Math.Clamp((int)Density + direction, (int)NodeDensity.Compact, (int)NodeDensity.Spacious);
        SetDensity((NodeDensity)index);
    }

    /// <summary>Applies the persisted node density.</summary>
    private void SyncDensity()
    {
        // Unlike SetDensity, this does not rescale the graph, save the setting or raise
        // DensityChanged.
        Density = NodeMetrics.Parse(SettingsService.Current.NodeDensity);
        NodeLayout.Use(Density);
        _look = NodeLook.For(Density);
    }

    #endregion

    #region Cable menu

    /// <summary>Dropping a cable into empty canvas: the existing ports it can join, plus every new node
    /// this port accepts.</summary>
    private void ShowSuggestionMenu(PendingCable cable)
    {
        if (Project is not { } project) return;
        Point world = ToWorld(_pointer);
        // Suggestions are computed for the drop point in world coordinates, passed as floats.
        List<ConnectionSuggestion> suggestions = cable.FromOutput
            ? ConnectionSuggestions.ForOutput(project.Graph, cable.Node, cable.Port, (float)world.X, (float)world.Y)
            : ConnectionSuggestions.ForInput(project.Graph, cable.Node, cable.Port, (float)world.X, (float)world.Y);

        var items = new List<Control> { Title(Loc.T("node.menu.title")) };
        var existing = suggestions.Where(s => s.Kind == SuggestionKind.ExistingNode).ToList();
        var fresh = suggestions.Where(s => s.Kind == SuggestionKind.NewNode).ToList();
        foreach (var suggestion in existing) items.Add(ExistingItem(project, cable, suggestion));
        // A separator appears only when both existing-port and new-node entries are present.
        if (existing.Count > 0 && fresh.Count > 0) items.Add(new Separator());
        foreach (var suggestion in fresh) items.Add(NewItem(cable, suggestion.NewKind, world));
        // With no suggestions at all, the menu shows a disabled placeholder instead of opening
        // empty.
        if (existing.Count == 0 && fresh.Count == 0)
            items.Add(new MenuItem { Header = Loc.T("node.menu.empty"), IsEnabled = false });

        new ContextMenu { ItemsSource = items }.Open(this);
    }

    private static MenuItem Title(string text) => new() { Header = text, IsEnabled = false, FontWeight = Avalonia.Media.FontWeight.SemiBold };

    private MenuItem ExistingItem(AnimationProject project, PendingCable cable, ConnectionSuggestion suggestion)
    {
        NodeKind kind = project.Graph.KindOf(suggestion.Node);
        // The label is the node's name followed by its port. The port is an input when the cable
        // came from an output.
        string label = NodeNames.Of(Project!, suggestion.Node) + " ·" + PortName(kind, suggestion.Port, !cable.FromOutput);
        if (suggestion.Replaces) label += "  " + Loc.T("node.menu.replaces");
        var item = new MenuItem { Header = label };
        item.Click += (_, _) =>
        {
            // This mirrors FinishCable: the connection is always made output to input, whichever
            // end was dragged.
            if (cable.FromOutput) project.ConnectNodes(cable.Node, cable.Port, suggestion.Node, suggestion.Port);
            else project.ConnectNodes(suggestion.Node, suggestion.Port, cable.Node, cable.Port);
            InvalidateVisual();
        };
        return item;
    }
    #endregion
}
