/*
 * Handles pointer input and hit-testing for the node canvas. Presses, moves and wheel notches
 * drive a drag-mode state machine: pan, cut, cable, node move and marquee. Screen-space hit-tests
 * find ports, nodes, frame headers and cables. During a node drag, BeginNodeDrag fills _origin
 * with start positions, and MoveDraggedNodes writes shifted positions into _live, which
 * NodePosition reads before the model. The control also draws port circles, drag and port hints
 * and the empty-graph hint. It reorders scene layers from Ctrl+wheel or keys, grouping each batch
 * as one history step.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// Unreal Blueprint-style node canvas. Port check semantics mirror
/// <see cref="NodeGraph.CanConnect"/> exactly so the UI never offers a wire
/// the model will reject.
/// </summary>
public sealed partial class NodeGraphControl : Control
{
    /// <summary>
    /// Raised by the What-is menu's help item with the topic "puppet" for puppet nodes and "nodes"
    /// for every other kind.
    /// </summary>
    public event Action<string>? HelpRequested;

    /// <summary>
    /// Draws a port filled in its type colour when wired; an unwired port gets the canvas fill with
    /// a coloured ring.
    /// </summary>
    void DrawPort(DrawingContext context, Point center, PortSpec spec, bool wired, NodeId node, int port, bool output)
    {
        var color = PortColor(spec.Type);
        double dim = 1;
        var r = PortRadius * _zoom;

        if (_cable is { } drag)
        {
            if (Project is { } project)
            {
                // While a cable is dragged, ports CanDrop rejects fade to 25% opacity, and
                // accepted ones get a half-transparent halo 5 zoomed pixels outside the port.
                bool ok = CanDrop(project, drag, node, port, output);
                dim = ok ? 1 : 0.25;
                if (ok)
                    context.DrawEllipse(null, new Pen(new SolidColorBrush(color, 0.5), 2), center, r + 5 * _zoom, r + 5 * _zoom);
            }
        }

        // The hovered port is drawn 25% larger with a 3-pixel pen instead of 2.
        bool hover = _hoverPort is { } h && h.Node == node && h.Port == port && h.Output == output;
        context.DrawEllipse(
            wired ? new SolidColorBrush(color, dim) : CanvasBrush,
            new Pen(new SolidColorBrush(color, dim), hover ? 3 : 2),
            center, r * (hover ? 1.25 : 1), r * (hover ? 1.25 : 1));
    }

    /// <summary>
    /// Finds the cable a dragged node would be inserted onto and mirrors it into the hover cable so
    /// it shows highlighted.
    /// </summary>
    void UpdateDropCable()
    {
        _dropCable = null;
        // _origin also holds descendants of dragged groups, so a count of exactly one means a
        // single plain node or an empty group is moving; any larger drag, or a backdrop move, gets
        // no drop cable.
        if (Project is not { } project || _origin.Count != 1 || _backdropMove is not null) return;
        foreach (var id in _origin.Keys)
            if (CableAt(_pointer) is { } cable && project.CanInsertOnCable(id, cable))
                _dropCable = cable;
        _hoverCable = _dropCable;
    }

    /// The two-leg orthogonal path: along the port's travel direction for
    /// ElbowLead, put the bend at the midpoint between, so both ends stay
    /// perpendicular to their port and the cable keeps its port streets all
    /// the way to the rail instead of turning adjacent to a port.
    static Point[] Elbows(Point from, Point to, CableEnds ends)
    {
        // Without set ends the output leaves heading right (+X) and the input is entered from the
        // left (-X).
        var a = ends.IsSet ? (Vector)ends.From : new Vector(1, 0);
        var b = ends.IsSet ? (Vector)ends.To : new Vector(-1, 0);
        var c = from + a * ElbowLead;
        var d = to + b * ElbowLead;
        // A direction with zero Y is horizontal.
        bool outH = a.Y == 0, inH = b.Y == 0;
        // Both horizontal: the vertical leg sits halfway between the lead points, e.g. c.X = 100
        // and d.X = 300 put it at X = 200.
        if (outH && inH)
        {
            double m = (c.X + d.X) / 2;
            return [from, c, new(m, c.Y), new(m, d.Y), d, to];
        }
        // Both vertical: the horizontal leg sits at the Y midpoint of the lead points.
        if (!outH && !inH)
        {
            double m = (c.Y + d.Y) / 2;
            return [from, c, new(c.X, m), new(d.X, m), d, to];
        }
        // Mixed directions need one corner, which takes the horizontal leg's Y and the vertical
        // leg's X.
        return outH ? [from, c, new(d.X, c.Y), d, to] : [from, c, new(c.X, d.Y), d, to];
    }

    /// <summary>
    /// Drawn only at top scope, with three or fewer nodes, and when no cable is being dragged.
    /// </summary>
    void DrawEmptyHint(DrawingContext context, AnimationProject project)
    {
        if (!_scope.IsNone || project.Graph.NodeCount > 3 || _cable is not null) return;
        var formatted = new FormattedText(Loc.T("nodes.empty.hint"), System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal),
            13, new SolidColorBrush(_brushes.MutedColor, 1))
        {
            TextAlignment = TextAlignment.Center,
            MaxTextWidth = Math.Max(AudioGapX, Bounds.Width - AudioGapY)
        };
        // Centred horizontally using the wrap width, and set 64 pixels above the bottom edge plus
        // the text's height.
        context.DrawText(formatted, new Point((Bounds.Width - formatted.MaxTextWidth) / 2,
            Bounds.Height - formatted.Height - 64));
    }

    MenuItem WhatIsMenu(NodeKind kind)
    {
        // Hit-test invisible, so this wrapped description item takes no pointer input and only the
        // help item below reacts.
        var panel = new MenuItem
        {
            Header = new TextBlock
            {
                Text = Loc.T("node.what." + kind.ToString().ToLowerInvariant()),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 300
            },
            IsHitTestVisible = false
        };
        var help = new MenuItem { Header = Loc.T("node.ctx.what.help") };
        help.Click += (_, _) => HelpRequested?.Invoke(kind == NodeKind.Puppet ? "puppet" : "nodes");
        return new MenuItem { Header = Loc.T("node.ctx.what"), ItemsSource = new List<Control> { panel, help } };
    }

    /// <summary>
    /// These read through _brushes on each access; DrawHint compares against RejectText to pick its
    /// cache key.
    /// </summary>
    IBrush HintBack => _brushes.HintBack;
    IPen HintBorder => _brushes.HintBorder;
    IBrush HintText => _brushes.HintText;
    IBrush RejectText => _brushes.Reject;
    void DrawPortHint(DrawingContext context, AnimationProject project)
    {
        // Applies only while dragging an unsnapped cable over a port of another node, within the
        // port radius plus 6 pixels.
        if (_cable is { } drag && _snap is null && PortAt(_pointer, PortRadius * _zoom + 6) is { } port && port.Node != drag.Node)
        {
            // Arguments are ordered output-first, matching which end the drag started from.
            var result = drag.FromOutput ? project.Graph.CanConnect(drag.Node, drag.Port, port.Node, port.Port)
                : project.Graph.CanConnect(port.Node, port.Port, drag.Node, drag.Port);
            // Two inputs or two outputs are reported as SameDirection, whatever CanConnect
            // returned.
            if (drag.FromOutput == port.Output) result = ConnectResult.SameDirection;
            // ReplacesInput counts as allowed, so only real rejections show a reason, localized
            // from the result's lower-cased name.
            if (result is not (ConnectResult.Ok or ConnectResult.ReplacesInput))
                DrawHint(context, Loc.T("node.reject." + result.ToString().ToLowerInvariant()), RejectText);
            // Returns even when the connection is allowed, so port help never overlaps a cable
            // drag.
            return;
        }
        // Port help shows only when idle, with no drag, over a hovered port.
        if (_cable is null && _drag == DragMode.None && _hoverPort is { } hot)
            DrawPortHelp(context, project, (hot.Node, hot.Port, hot.Output));
    }

    void DrawHint(DrawingContext context, string text, IBrush brush)
    {
        // The key only tells the reject brush apart, so any other brush shares the "n" entry and
        // the first FormattedText cached for that text is reused.
        var key = text + "|" + (brush == RejectText ? "r" : "n");
        if (!_hintCache.TryGetValue(key, out var formatted))
        {
            formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, HintFont, 11.5, brush);
            _hintCache[key] = formatted;
        }
        // The box sits BoxSize pixels right of and 16 below the pointer, padded 6 left and 3
        // above, with 5-pixel rounded corners.
        var origin = new Point(_pointer.X + BoxSize, _pointer.Y + 16);
        context.DrawRectangle(HintBack, HintBorder,
            new Rect(origin.X - 6, origin.Y - 3, formatted.Width + MiniMargin, formatted.Height + 6), 5, 5);
        context.DrawText(formatted, origin);
    }

    /// <summary>
    /// Cable pick tolerance is 10 screen pixels times zoom, clamped to 8..BoxSize; at zoom 0.5 it
    /// is 5, raised to 8.
    /// </summary>
    double CableGrab => Math.Clamp(10 * _zoom, 8, BoxSize);

    (float X, float Y) NodePosition(NodeId id) =>
        _live.TryGetValue(id, out var live) ? live : Project!.Graph.PositionOf(id);

    /// <summary>
    /// Frames are skipped; when several node rects contain the point, the last one in ShownNodes
    /// order wins.
    /// </summary>
    NodeId NodeAt(Point screen)
    {
        var hit = NodeId.None;
        foreach (var id in ShownNodes())
            if (!IsFrame(id) && WorldToScreen(NodeRect(id)).Contains(screen)) hit = id;
        return hit;
    }


    /// A frame is opaque inside and carries its boundary itself, so interior
    /// picks skip them; only the header strip lets a press grab the frame.
    NodeId FrameHeaderAt(Point screen)
    {
        var hit = NodeId.None;
        int depth = -1;
        // FrameWorld yields null for non-frames. Among frames whose header strip holds the point,
        // the greatest Depth wins, and the first frame keeps a tie.
        foreach (var id in ShownNodes())
        {
            if (FrameWorld(id) is not { } frame) continue;
            var rect = WorldToScreen(frame);
            // The header strip is GroupHeader world units tall, scaled by zoom.
            var header = new Rect(rect.X, rect.Y, rect.Width, NodeLayout.GroupHeader * _zoom);
            if (header.Contains(screen) && Depth(id) > depth) { hit = id; depth = Depth(id); }
        }
        return hit;
    }

    Rect ScreenRectOf(NodeId id) =>
        WorldToScreen(FrameWorld(id) is { } frame ? frame : NodeRect(id));

    /// <summary>
    /// Returns the nearest port of any shown non-group node within radius, optionally filtered by
    /// accept, or null. Reach shrinks to each hit, and because only a strictly greater distance is
    /// skipped, a later port wins a tie.
    /// </summary>
    PortRef? PortAt(Point screen, double radius, Func<PortRef, bool>? accept = null)
    {
        if (Project is not { } project) return null;
        PortRef? best = null;
        double reach = radius;
        foreach (var id in ShownNodes())
        {
            var kind = project.Graph.KindOf(id);
            if (kind == NodeKind.Group) continue;
            for (int side = 0; side < 2; side++)
            {
                bool output = side == 1;
                var ports = output ? NodePorts.Outputs(kind) : NodePorts.Inputs(kind);
                for (int i = 0; i < ports.Length; i++)
                {
                    var reference = new PortRef(id, i, output);
                    double d = Distance(PortScreen(id, i, output), screen);
                    if (d > reach || accept is not null && !accept(reference)) continue;
                    reach = d;
                    best = reference;
                }
            }
        }
        return best;
    }

    static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Returns the nearest edge-backed cable within CableGrab. Distance is measured against the
    /// shape the cable is drawn with, and a later cable wins a tie.
    /// </summary>
    Edge? CableAt(Point screen)
    {
        if (Project is not { } project) return null;
        Edge? best = null;
        double reach = CableGrab;
        foreach (var cable in BuildCables(project, null))
        {
            // Cables with no Edge are not pickable.
            if (cable.Edge is not { } edge) continue;
            var a = PortScreen(cable.From, cable.FromPort, true);
            var b = PortScreen(cable.To, cable.ToPort, false);
            // A bus is a horizontal segment at the source's Y, ending 34 zoomed pixels left of the
            // target. Bent cables use their routed polyline, trunk members are measured from the
            // trunk hub, and any other cable uses a direct curve.
            var d = IsBus(project, cable)
                ? SegmentDistance(screen, a, new Point(b.X - 34 * _zoom, a.Y))
                : BendsFor(project, cable) is { Length: > 0 } bends
                    ? RouteDistance(screen, Route(a, b, bends), Ends(cable))
                    : TrunkOf(cable, out var trunk) ? CurveDistance(screen, trunk.Hub, b, TrunkEnds(cable, trunk).Ends)
                    : CurveDistance(screen, a, b, Ends(cable));
            if (d > reach) continue;
            reach = d;
            best = edge;
        }
        return best;
    }

    /// Distance from a point to a Bezier, sampled. Cheap enough here: node
    /// graphs have a handful of wires, so a coarse polyline suffices.
    static double CurveDistance(Point point, Point from, Point to, CableEnds ends = default)
    {
        // In right-angle mode the exact elbow polyline is measured instead of the Bezier.
        if (_rightAngles)
        {
            var corners = Elbows(from, to, ends);
            double near = double.MaxValue;
            for (int i = 1; i < corners.Length; i++)
                near = Math.Min(near, SegmentDistance(point, corners[i - 1], corners[i]));
            return near;
        }
        // The cubic is sampled at CableSamples + 1 points, both ends included, and distance is
        // taken to each chord, so accuracy rises with CableSamples.
        var (c1, c2) = Controls(from, to, ends);
        double best = double.MaxValue;
        var previous = from;
        for (int i = 1; i <= CableSamples; i++)
        {
            double t = i / (double)CableSamples, u = 1 - t;
            // Bernstein form of the cubic: t = 0 gives from and t = 1 gives to.
            var p = new Point(
                u * u * u * from.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * to.X,
                u * u * u * from.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * to.Y);
            best = Math.Min(best, SegmentDistance(point, previous, p));
            previous = p;
        }
        return best;
    }

    static double SegmentDistance(Point p, Point a, Point b)
    {
        var (dx, dy) = (b.X - a.X, b.Y - a.Y);
        double lengthSq = dx * dx + dy * dy;
        // Projects p onto ab and clamps to the segment; a zero-length segment counts as point a.
        // Example: a = (0,0), b = (10,0), p = (15,3) gives t = 1.5, clamped to 1, so the distance
        // is √34 ≈ 5.83.
        double t = lengthSq < 1e-9 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSq, 0, 1);
        return Distance(p, new Point(a.X + dx * t, a.Y + dy * t));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Taking focus lets key events, such as the held space used below, reach this control.
        Focus();
        if (Project is null) return;

        _pointer = e.GetPosition(this);
        // The minimap is tried first, before any button test.
        if (TryMinimapPress(e)) return;
        var props = e.GetCurrentPoint(this).Properties;
        // Middle, right, or left with space held starts a pan from the current pan; capture keeps
        // moves arriving outside the bounds.
        if (props.IsMiddleButtonPressed || props.IsRightButtonPressed ||
            (props.IsLeftButtonPressed && _spaceHeld))
        {
            _rightPress = _pointer;
            _drag = DragMode.Pan;
            _panStart = _pointer;
            _panOrigin = _pan;
            ApplyCursor();
            e.Pointer.Capture(this);
            return;
        }
        if (!props.IsLeftButtonPressed) return;
        if (PressAudio(_pointer)) return;
        // The cutter tool or Alt turns a left press into a cut stroke.
        if (_cutter || e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            _drag = DragMode.Cut;
            _cutStart = _pointer;
            ApplyCursor();
            e.Pointer.Capture(this);
            InvalidateVisual();
            return;
        }
        // Handlers run in priority order, and the first returning true ends the chain. Otherwise a
        // cable under the pointer becomes the selection, clearing nodes, and failing that a
        // marquee starts.
        if (!PressGroupControls(e) && !PressPortOrNode(e) && !PressBend(e) && !PressBackdrop(e))
        {
            if (CableAt(_pointer) is { } edge)
            {
                _selected.Clear();
                _selectedCable = edge;
            }
            else BeginMarquee(e);
        }
        InvalidateVisual();
    }

    void BeginMarquee(Avalonia.Input.PointerPressedEventArgs e)
    {
        // The backdrop under the press, or null, becomes the selected backdrop.
        _selectedBackdrop = BackdropAt(_pointer)?.Id;
        // Without Shift the marquee replaces the selection; with Shift it extends it.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Shift)) _selected.Clear();
        _selectedCable = null;
        _drag = DragMode.Marquee;
        _marqueeStart = _pointer;
        e.Pointer.Capture(this);
    }

    bool PressGroupControls(Avalonia.Input.PointerPressedEventArgs e)
    {
        var project = Project!;
        // A nested frame's chevron/eye sit under its parent's, which claims the
        // press; hit every frame's own badges before any header drag.
        foreach (var id in ShownNodes())
        {
            if (project.Graph.KindOf(id) != NodeKind.Group) continue;
            var rect = ScreenRectOf(id);
            // Detached frames place their eye badge with GroupEyeRect; other groups use EyeRect.
            bool detached = IsFrame(id);
            if (Grab(ChevronRect(rect)).Contains(_pointer))
            {
                project.SetGroupCollapsed(id, !project.Graph.HasFlag(id, NodeFlags.Collapsed));
                return true;
            }
            var eye = Grab(detached ? GroupEyeRect(rect) : EyeRect(rect));
            if (eye.Contains(_pointer))
            {
                project.SetGroupVisible(id, !project.Graph.HasFlag(id, NodeFlags.Mute));
                return true;
            }
        }
        // A header press is handled like a node press, so the frame is selected and dragged.
        var header = FrameHeaderAt(_pointer);
        if (header.IsNone) return false;
        PressNode(header, e);
        return true;
    }

    bool PressPortOrNode(Avalonia.Input.PointerPressedEventArgs e)
    {
        // Ports take precedence over node bodies and use the port radius plus 6 pixels.
        if (PortAt(_pointer, PortRadius * _zoom + 6) is { } port)
        {
            // When TryDetachFromInput returns false, a new pending cable starts at the pressed
            // port; either way the drag enters Cable mode.
            if (!TryDetachFromInput(port))
                _cable = new PendingCable(port.Node, port.Port, port.Output);
            _drag = DragMode.Cable;
            ApplyCursor();
            _selectedCable = null;
            e.Pointer.Capture(this);
            return true;
        }
        var node = NodeAt(_pointer);
        if (node.IsNone) return false;
        PressNode(node, e);
        return true;
    }

    void PressNode(NodeId node, Avalonia.Input.PointerPressedEventArgs e)
    {
        var project = Project!;
        // Checks run in order: order arrows (1 nudges up, 2 down), then the eye badge, then
        // double-click, then selection.
        int arrow = OrderArrowAt(node);
        if (arrow > 0 && project.FindLayer(node) is { } order)
        {
            project.NudgeLayer(order, arrow == 1 ? 1 : -1);
            return;
        }
        if (!IsFrame(node) && Grab(EyeRect(WorldToScreen(NodeRect(node)))).Contains(_pointer))
        {
            // The Mute flag is set to the opposite of IsNodeOn, so an on node is muted and an off
            // node unmuted.
            project.SetNodeFlag(node, NodeFlags.Mute, !project.IsNodeOn(node));
            return;
        }
        // Double-clicking a group enters its scope; every other kind raises NodeActivated.
        if (e.ClickCount >= 2)
        {
            if (project.Graph.KindOf(node) == NodeKind.Group)
            {
                EnterScope(node);
                return;
            }
            // Every node opens its own page.
            NodeActivated?.Invoke(node);
            return;
        }
        // Shift toggles membership. A plain press on an unselected node selects only it, while
        // pressing an already selected node keeps the set so it all drags together.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            if (!_selected.Remove(node)) _selected.Add(node);
            _selectedCable = null;
        }
        else if (!_selected.Contains(node)) SelectOnly(node);
        PublishSelection();
        BeginNodeDrag(e);
    }

    void BeginNodeDrag(Avalonia.Input.PointerPressedEventArgs e)
    {
        var project = Project!;
        _drag = DragMode.Nodes;
        _dragStartWorld = ToWorld(_pointer);
        // Snapshots start positions of the selected nodes and of every descendant of selected
        // groups. Being a dictionary, an entry reached twice is stored once.
        _origin.Clear();
        _live.Clear();
        foreach (var id in _selected)
        {
            _origin[id] = project.Graph.PositionOf(id);
            if (project.Graph.KindOf(id) != NodeKind.Group) continue;
            foreach (var inside in project.DescendantsOf(id))
                _origin[inside] = project.Graph.PositionOf(inside);
        }
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Project is null) return;
        // A minimap drag only recentres the view.
        if (_miniDrag)
        {
            _pointer = e.GetPosition(this);
            CenterFromMinimap();
            return;
        }
        // A bend drag or backdrop resize takes over the move, and both handlers are called.
        if (_bendDrag is not null || _backdropResize is not null)
        {
            _pointer = e.GetPosition(this);
            DragBend();
            DragBackdropResize();
            InvalidateVisual();
            return;
        }
        _pointer = e.GetPosition(this);

        switch (_drag)
        {
            case DragMode.Pan:
                // Pan equals its start value plus the pointer's screen delta.
                _pan = new Point(_panOrigin.X + _pointer.X - _panStart.X, _panOrigin.Y + _pointer.Y - _panStart.Y);
                break;
            case DragMode.Nodes:
                MoveDraggedNodes();
                UpdateDropCable();
                break;
            case DragMode.Cable:
                // Snaps to the nearest port within a fixed 34 screen pixels, not scaled by zoom,
                // that CanDrop accepts for the pending cable.
                _snap = PortAt(_pointer, 34, candidate => _cable is { } drag
                    && CanDrop(Project, drag, candidate.Node, candidate.Port, candidate.Output));
                break;
            case DragMode.None:
                UpdateHover();
                break;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Model positions are untouched here. For example, a start of (100,50) and a pointer now at
    /// (130,40) in world space shift every _origin entry by (30,−10) into _live.
    /// </summary>
    void MoveDraggedNodes()
    {
        var world = ToWorld(_pointer);
        float dx = (float)(world.X - _dragStartWorld.X), dy = (float)(world.Y - _dragStartWorld.Y);
        foreach (var (id, start) in _origin) _live[id] = (start.X + dx, start.Y + dy);
    }
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Ctrl+wheel is layer depth in a scene — the same reorder the UE
            // order arrows do, one step per notch; elsewhere it stays zoom.
            if (Project is { } project && _selected.Count > 0)
            {
                // One history group, so each notch undoes as one step.
                using (project.History.Group())
                {
                    var layers = new List<Layer>();
                    foreach (var id in _selected)
                        if (project.FindLayer(id) is { } l) layers.Add(l);
                    // Scrolling up sorts by ascending depth, the same order PageUp uses in
                    // ReorderSelectedLayers.
                    layers.Sort((a, b) => e.Delta.Y > 0
                        ? project.DepthOf(a).Depth.CompareTo(project.DepthOf(b).Depth)
                        : project.DepthOf(b).Depth.CompareTo(project.DepthOf(a).Depth));
                    foreach (var layer in layers)
                        project.NudgeLayer(layer, e.Delta.Y > 0 ? 1 : -1);
                }
            }
            // Ctrl+wheel is consumed even with nothing selected, so it never zooms.
            e.Handled = true;
            return;
        }
        // Keep the world point under the cursor fixed while zooming.
        var anchor = ToWorld(_pointer);
        // Each notch multiplies or divides zoom by 1.12, clamped to MinZoom..4.
        _zoom = Math.Clamp(_zoom * (e.Delta.Y > 0 ? 1.12 : 1 / 1.12), MinZoom, 4);
        // Example: anchor world X 100, pointer X 300, zoom 1 → 1.12 gives pan X = 188, so world
        // 100 still maps to 188 + 112 = 300.
        _pan = new Point(_pointer.X - anchor.X * _zoom, _pointer.Y - anchor.Y * _zoom);
        InvalidateVisual();
    }

    static Rect Grab(Rect drawn, double min = 22)
    {
        // Centre-preserving growth to at least min in each dimension; larger sides stay put. A
        // 10×30 rect grows 6 each side to 22×30.
        double sx = Math.Max(0, (min - drawn.Width) / 2), sy = Math.Max(0, (min - drawn.Height) / 2);
        return drawn.Inflate(new Thickness(sx, sy));
    }


    /// Which step button, if any, the point is on when the node is a scene
    /// layer. Generous target because the drawn chevron is small.
    int OrderArrowAt(NodeId node)
    {
        var project = Project;
        // Non-layer nodes, or zoom below 0.5, yield 0 and the arrows can't be pressed.
        if (project is null || project.FindLayer(node) is null || _zoom < 0.5) return 0;
        var rect = WorldToScreen(NodeRect(node));
        if (Grab(OrderUpRect(rect)).Contains(_pointer)) return 1;
        if (Grab(OrderDownRect(rect)).Contains(_pointer)) return 2;
        return 0;
    }

    bool ReorderSelectedLayers(Key key)
    {
        var project = Project;
        if (project is null) return false;
        var layers = new List<Layer>();
        foreach (var id in _selected)
            if (project.FindLayer(id) is { } layer) layers.Add(layer);
        // Returns false when no selected node is a scene layer, telling the caller the key was not
        // used.
        if (layers.Count == 0) return false;
        // Front-most first going front, back-most first going back, so the group
        // keeps its relative order rather than everything converging.
        layers.Sort((a, b) =>
            key is Key.PageUp or Key.Home ? project.DepthOf(a).Depth.CompareTo(project.DepthOf(b).Depth)
                                          : project.DepthOf(b).Depth.CompareTo(project.DepthOf(a).Depth));
        // The whole batch is one undo step.
        using (project.History.Group())
            foreach (var layer in layers)
            {
                // PageUp and PageDown nudge by one, Home brings to front, and any other key sends
                // to back.
                if (key == Key.PageUp) project.NudgeLayer(layer, +1);
                else if (key == Key.PageDown) project.NudgeLayer(layer, -1);
                else if (key == Key.Home) project.BringToFront(layer);
                else project.SendToBack(layer);
            }
        return true;
    }
}
