/*
 * Canvas-side helpers for the node graph control, covering trunk bundling, scope-crossing tunnels,
 * clip publishing, group frames and a search flyout. FindTrunks clears and refills _trunks from
 * the current cables, so it has to run before TrunkOf, TrunkEnds and DrawTrunkKnots read that map.
 * Tunnels collected by AddTunnel are drawn by DrawTunnels, which ends each group at a labelled
 * connector plate. PublishClip writes a clip file first and only then puts its path on the
 * clipboard. ShowAddSearch builds add and go-to entries, filters them as the user types, and hands
 * the chosen one to Run.
 */
using System.Globalization;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;

namespace AppAnimation2d.App.Controls;

public sealed partial class NodeGraphControl : Control
{
    private readonly HashSet<NodeId> _selected = [];
    /// <summary>
    /// Screen-space offset of the world origin; GoTo recomputes it so that a node lands at the view
    /// centre.
    /// </summary>
    private Point _pan = new(48, 48);
    private double _zoom = 1.0;
    /// <summary>
    /// Cache of laid-out text keyed by string, size, weight and packed colour, so identical labels
    /// are not formatted again.
    /// </summary>
    private readonly Dictionary<(string Text, double Size, bool Bold, uint Color), FormattedText> _texts = [];
    private readonly HashSet<(NodeId Node, int Output)> _wiredOutputs = [];
    private readonly Dictionary<string, FormattedText> _hintCache = [];
    private readonly Dictionary<NodeId, (float X, float Y)> _live = [];
    private readonly Dictionary<NodeId, (float X, float Y)> _origin = [];
    private NodeId _hoverNode = NodeId.None, _hoverEye = NodeId.None, _hoverChevron = NodeId.None;

    private NodeLook _look = NodeLook.For(NodeDensity.Normal);
    public NodeDensity Density { get; private set; } = NodeDensity.Normal;

    private GraphBrushes _brushes = GraphBrushes.Of(GraphPalette.Dark);
    /// <summary>
    /// Pen cache keyed by packed colour, width and dash style.
    /// </summary>
    private readonly Dictionary<(uint Color, int Width, DashStyle Dash), Pen> _pens = [];

    private NodeId _previewNode = NodeId.None;

    private NodeId _scope = NodeId.None;

    // AddEntry: the built record is in src/AppAnimation2d.App/Controls/NodeGraphControl.cs.


    private bool Drop(PortRef candidate) => _cable is { } cable && CanDrop(Project, cable, candidate.Node, candidate.Port, candidate.Output);

    /// <summary>
    /// Keeps _clipWritten equal to the exact clipboard text on success; if the file write or
    /// clipboard call fails with one of the caught exceptions, it is reset to null instead.
    /// </summary>
    private async void PublishClip(NodeClip clip)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null) return;

            // The file is written before the clipboard text, so the path it advertises already
            // exists.
            var path = await SaveClipAsync(clip);
            _clipWritten = ClipMarker + path;
            await clipboard.SetTextAsync(_clipWritten);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _clipWritten = null;
        }
    }

    /// <summary>
    /// Earlier .a2d files in the folder are removed first, so normally only the newest clip
    /// remains; the "N" GUID format gives 32 hex digits with no hyphens.
    /// </summary>
    private static async Task<string> SaveClipAsync(NodeClip clip)
    {
        Directory.CreateDirectory(ClipFolder);
        foreach (var old in Directory.EnumerateFiles(ClipFolder, "*.a2d")) TryDelete(old);

        var path = Path.Combine(ClipFolder, Guid.NewGuid().ToString("N") + ".a2d");
        await NodeClipFile.SaveAsync(clip, path);
        return path;
    }

    /// <summary>
    /// Only IOException is swallowed; an UnauthorizedAccessException propagates through
    /// SaveClipAsync and is caught in PublishClip.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Trunk per source output, keyed by the source node's Index and output port.
    /// </summary>
    private readonly Dictionary<(int Node, int Port), Trunk> _trunks = [];

    /// <summary>
    /// Every call starts from an empty map, and it stays empty when all cables are shown.
    /// </summary>
    private void FindTrunks(AnimationProject project, List<VisualCable> cables)
    {
        _trunks.Clear();
        if (ShowAllCables) return;

        var groups = new Dictionary<(int, int), (Vector Sum, int Count, VisualCable Sample)>();
        foreach (var cable in cables)
        {
            // Bus cables and cables with bends keep their own routing and are never bundled.
            if (IsBus(project, cable) || BendsFor(project, cable).Length > 0) continue;

            var key = (cable.From.Index, cable.FromPort);
            var target = PortScreen(cable.To, cable.ToPort, false);
            // The first cable seen for a port becomes the Sample, which later supplies the source
            // position and colour; only the target points are summed.
            groups[key] = groups.TryGetValue(key, out var found)
                ? (found.Sum + (Vector)target, found.Count + 1, found.Sample)
                : ((Vector)target, 1, cable);
        }

        foreach (var (key, (sum, count, sample)) in groups)
        {
            // Only outputs feeding four or more plain cables get a trunk.
            if (count < 4) continue;

            var from = PortScreen(sample.From, sample.FromPort, true);
            var outward = PortDirection(sample.From, sample.FromPort, true);
            var center = (Point)(sum / count);
            // With zoom 1, from (0,0), centroid (200,100) and outward (1,0), the hub is
            // (200·TrunkReach + 28, 100·TrunkReach) before Clear moves it.
            var hub = Clear(from + (center - from) * TrunkReach + outward * 28 * _zoom);
            // The trunk direction points from hub to centroid, falling back to the port's outward
            // direction when the two coincide.
            _trunks[key] = new Trunk(hub, Unit((Vector)center - (Vector)hub, outward), sample, count);
        }
    }

    private Point Clear(Point hub)
    {
        // Nudge right past the card (a few passes settles a crowded stretch).
        for (var pass = 0; pass < 3; pass++)
        {
            // Y never changes; if the point is still inside a card after the third move, it is
            // returned as it is.
            var inside = NodeAt(hub);
            if (inside.IsNone) break;
            hub = new Point(ScreenRectOf(inside).Right + NodeLayout.ColumnGap / 2 * _zoom, hub.Y);
        }
        return hub;
    }

    private bool TrunkOf(VisualCable cable, out Trunk trunk) =>
        _trunks.TryGetValue((cable.From.Index, cable.FromPort), out trunk);

    /// <summary>
    /// Splits one cable into two legs, source to hub and hub to target, whose shared hub tangent is
    /// Toward, so the bundle bends smoothly through the knot.
    /// </summary>
    private (CableEnds At, CableEnds Ends) TrunkEnds(VisualCable cable, Trunk trunk)
    {
        var whole = Ends(cable);
        return (new CableEnds(whole.From, -trunk.Toward, true), new CableEnds(trunk.Toward, whole.To, true));
    }

    private void DrawTrunkKnots(DrawingContext context, bool anyChosen)
    {
        foreach (var trunk in _trunks.Values)
        {
            var color = CableColor(trunk.Sample);
            var wash = ShowAllCables ? HoverCableAlpha : anyChosen ? ChosenCableAlpha : IdleCableAlpha;
            // Radius is at least 3, and grows with zoom only above 2/3, where 4.5·zoom passes 3.
            var size = Math.Max(3.0, 4.5 * _zoom);
            context.DrawEllipse(new SolidColorBrush(color, Math.Max(wash, ReadableZoom)), new Pen(BodyBrush, 1.2), trunk.Hub, size, size);
        }
    }

    /// <summary>
    /// Lengths below 0.001 return the fallback rather than dividing by a near-zero value.
    /// </summary>
    private static Vector Unit(Vector v, Vector fallback)
    {
        var length = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        return length < .001 ? fallback : v / length;
    }

    private void DrawTunnels(DrawingContext context, List<Tunnel> tunnels)
    {
        // One connector per outside node and direction, so inputs and outputs to the same source
        // get separate hubs.
        foreach (var group in tunnels.GroupBy(t => (t.Outside, t.InsideIsOutput)))
        {
            var members = group.ToList();
            var ports = members.ConvertAll(t => (
                Point: PortScreen(t.Inside, t.Port, t.InsideIsOutput),
                Out: PortDirection(t.Inside, t.Port, t.InsideIsOutput)));
            var direction = ports[0].Out;
            var offset = TunnelLength * _zoom;
            // Only the first port's direction is used: the hub goes past the outermost port on
            // that axis and sits at the mean of the other. Ports at (100,40) and (120,60),
            // direction (1,0), offset 30 give hub (150,50).
            var hub = direction.X != 0
                ? new Point(direction.X > 0
                        ? ports.Max(p => p.Point.X) + offset
                        : ports.Min(p => p.Point.X) - offset,
                    ports.Average(p => p.Point.Y))
                : new Point(
                    ports.Average(p => p.Point.X),
                    direction.Y > 0
                        ? ports.Max(p => p.Point.Y) + offset
                        : ports.Min(p => p.Point.Y) - offset);

            var color = _colorByType ? PortColor(PortType.Path) : SourceColor(members[0].Outside);
            // The hub is the source's only footprint here; send each cable back
            // out from the port it uses instead of draping them all off one side.
            foreach (var (point, dir) in ports)
            {
                var out_ = new CableEnds(dir, -dir, true);
                // Inputs run from hub to inner port, outputs from port to hub; each end is tangent
                // to that port's own direction.
                var (a, b, ends) = !group.Key.InsideIsOutput
                    ? (hub, point, new CableEnds(-dir, dir, true))
                    : (point, hub, out_);
                DrawCable(
                    context,
                    a,
                    b,
                    color,
                    HoverCableAlpha,
                    2,
                    false,
                    ends,
                    new DashStyle([3d, 3d], 0));
            }

            DrawConnector(context, hub, direction, members[0].OutsideName, members.Count, color);
        }
    }

    private void DrawConnector(DrawingContext context, Point hub, Vector dir, string name, int count, Color color)
    {
        // A count above one is appended, e.g. "Pos (3)".
        var label = count > 1 ? $"{name} ({count})" : name;
        var text = Text(label, 11 * _zoom, _brushes.TextColor, false, 140 * _zoom);
        var plate = new Size(text.Width + 12, text.Height + 6);
        // The plate sits 4 px beyond the hub on the side the direction points to, centred on the
        // other axis; it is padded by 6 px across and 3 px down.
        var plateOrigin = dir.X > 0
            ? new Point(hub.X + 4, hub.Y - plate.Height / 2)
            : dir.X < 0
                ? new Point(hub.X - plate.Width - 4, hub.Y - plate.Height / 2)
                : new Point(hub.X - plate.Width / 2, dir.Y > 0 ? hub.Y + 4 : hub.Y - plate.Height - 4);
        var plateRect = new Rect(plateOrigin, plate);

        context.DrawEllipse(
            new SolidColorBrush(color),
            null,
            hub,
            3.5 * Math.Max(IdleCableAlpha, _zoom),
            3.5 * Math.Max(IdleCableAlpha, _zoom));
        context.DrawRectangle(_brushes.Tunnel, new Pen(new SolidColorBrush(color, 0.8), 1.2), plateRect, 7, 7);
        context.DrawText(text, new Point(plateRect.X + 6, plateRect.Y + 3));
    }

    /// <summary>
    /// A collapsed group also counts as selected when any selected node lies beneath it, since its
    /// members are hidden inside it.
    /// </summary>
    private bool IsSelectedVisual(NodeId id)
    {
        if (_selected.Contains(id)) return true;
        if (Project is not { } project || project.Graph.KindOf(id) != NodeKind.Group || !project.Graph.HasFlag(id, NodeFlags.Collapsed)) return false;
        return _selected.Any(selected => project.Graph.IsAncestor(id, selected));
    }

    /// <summary>
    /// A None source means the source lies outside the view, so the tunnel is an input on the
    /// inside target; otherwise it is an output on the inside source. The outside end is resolved
    /// to its representative for naming.
    /// </summary>
    private void AddTunnel(NodeGraph graph, List<Tunnel> tunnels, Edge edge, NodeId from, NodeId to)
    {
        if (from.IsNone)
        {
            var representative = graph.Representative(edge.From, NodeId.None);
            tunnels.Add(new Tunnel(to, edge.ToPort, false, NodeNames.Of(Project, representative), representative));
        }
        else
        {
            var representative = graph.Representative(edge.To, NodeId.None);
            tunnels.Add(new Tunnel(from, edge.FromPort, true, NodeNames.Of(Project, representative), representative));
        }
    }

    /// <summary>
    /// World rectangle of an expanded, shown group: the union of its children, recursing into
    /// nested frames, grown by GroupPad on three sides and GroupHeader on top. Returns null for
    /// hidden, collapsed, non-group or childless ids.
    /// </summary>
    private Rect? FrameWorld(NodeId group)
    {
        var graph = Project.Graph;
        if (!IsShown(group) || graph.KindOf(group) != NodeKind.Group || graph.HasFlag(group, NodeFlags.Collapsed)) return null;

        Rect? bounds = null;
        var buffer = new NodeId[graph.NodeCount];
        // The buffer holds every node and the count is clamped to its length.
        for (int i = 0, n = Math.Min(graph.ChildrenOf(group, buffer), buffer.Length); i < n; i++)
        {
            var child = buffer[i];
            var box = !IsFrame(child) ? NodeRect(child) : FrameWorld(child)!.Value;
            bounds = bounds is { } r ? r.Union(box) : box;
        }

        if (bounds is not { } b) return null;
        return new Rect(
            b.X - NodeLayout.GroupPad,
            b.Y - NodeLayout.GroupHeader,
            b.Width + NodeLayout.GroupPad * 2,
            b.Height + NodeLayout.GroupHeader + NodeLayout.GroupPad);
    }

    /// <summary>
    /// Always false when all cables are shown; otherwise marks expression inputs fed by node, group
    /// or mask sources.
    /// </summary>
    private bool IsBus(AnimationProject project, VisualCable cable) =>
        !ShowAllCables && project.Graph.KindOf(cable.To) == NodeKind.Expression &&
        project.Graph.KindOf(cable.From) is NodeKind.Node or NodeKind.Group or NodeKind.Mask;

    private string GroupSubtitle(AnimationProject project, NodeId id)
    {
        Span<NodeId> buffer = new NodeId[project.Graph.NodeCount];
        return Loc.F("node.sub.groupn", Math.Min(project.Graph.ChildrenOf(id, buffer), buffer.Length));
    }

    private void ShowAddSearch()
    {
        var entries = AddEntries();
        entries.AddRange(GoToEntries());
        var box = new TextBox { Width = 220, PlaceholderText = Loc.T("node.search.hint") };
        var list = new ListBox
        {
            MaxHeight = 260,
            ItemsSource = Names(entries),
            SelectedIndex = 0,
        };

        var flyout = new Flyout
        {
            Content = new StackPanel { Spacing = 6, Children = { box, list } },
            Placement = PlacementMode.AnchorAndGravity,
            PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.TopLeft,
            PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.BottomRight,
            HorizontalOffset = _pointer.X,
            VerticalOffset = _pointer.Y,
        };

        var shown = entries;
        // The pointer is captured at opening, so later pointer moves do not change where a new
        // node appears.
        var spawn = _pointer;
        box.TextChanged += (_, _) =>
        {
            // shown is replaced on each edit, and the key and double-tap handlers read the current
            // filtered list.
            shown = Filter(entries, box.Text);
            list.ItemsSource = Names(shown);
            list.SelectedIndex = shown.Count > 0 ? 0 : -1;
        };
        box.KeyDown += (_, e) =>
        {
            // With no matches Min gives -1, matching the empty selection; keys other than Up, Down
            // and Enter stay unhandled so the TextBox still receives them.
            if (e.Key == Key.Down) list.SelectedIndex = Math.Min(list.SelectedIndex + 1, shown.Count - 1);
            else if (e.Key == Key.Up) list.SelectedIndex = Math.Max(list.SelectedIndex - 1, 0);
            else if (e.Key == Key.Enter) Run(flyout, shown, list.SelectedIndex, spawn);
            else return;
            e.Handled = true;
        };
        list.DoubleTapped += (_, _) => Run(flyout, shown, list.SelectedIndex, spawn);
        flyout.Opened += (_, _) => box.Focus();
        flyout.ShowAt(this);
    }

    private void Run(Flyout flyout, List<AddEntry> shown, int index, Point spawn)
    {
        flyout.Hide();
        // The unsigned cast rejects -1 and too-large indices in a single comparison.
        if ((uint)index >= (uint)shown.Count) return;

        // _spawnAt is set only while the entry runs, and finally clears it even if the entry
        // throws.
        _spawnAt = spawn;
        try
        {
            shown[index].Run();
        }
        finally
        {
            _spawnAt = null;
        }

        Focus();
    }

    private List<AddEntry> GoToEntries()
    {
        var entries = new List<AddEntry>();
        if (Project is not { } project) return entries;

        foreach (var node in ShownNodes())
            entries.Add(new AddEntry(Loc.F("node.search.goto", NodeNames.Of(project, node)), null, () => GoTo(node)));
        return entries;
    }

    /// <summary>
    /// Pan is half the view size minus the scaled centre: view 800×600, centre (100,50), zoom 2
    /// gives pan (200,200).
    /// </summary>
    private void GoTo(NodeId node)
    {
        SelectOnly(node);
        var center = NodeRect(node).Center;
        _pan = new Point(Bounds.Width / 2 - center.X * _zoom, Bounds.Height / 2 - center.Y * _zoom);
        InvalidateVisual();
    }

    private static List<AddEntry> Filter(List<AddEntry> entries, string? text)
    {
        // Blank text returns the same list instance, not a copy.
        if (string.IsNullOrWhiteSpace(text)) return entries;

        var filtered = new List<AddEntry>();
        // Culture-invariant substring match on the trimmed text, ignoring case and non-spacing
        // marks such as accents.
        foreach (var entry in entries)
            if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(entry.Text, text.Trim(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)
                filtered.Add(entry);
        return filtered;
    }

    private static List<string> Names(List<AddEntry> entries) => entries.ConvertAll(static e => e.Text);
}
