/*
 * Implements part of the node graph canvas: a rename flyout, orchestrator drawing and menu
 * actions, the panel palette with its pen cache, a delayed port help tooltip, a hover thumbnail of
 * a node's output, and entering or leaving group scopes. These members share the selection set
 * `_selected`, the open scope `_scope`, the active brushes `_brushes` and several hover and
 * preview fields. The thumbnail works in steps: `TrackPreview` arms a timer when the hovered node
 * changes, `ShowPreview` marks it visible, and `DrawPreview` asks `PreviewImage` for a bitmap.
 * That bitmap is re-rendered only when the node, the frame or `_previewVersion` changes.
 */
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Globalization;

namespace AppAnimation2d.App.Controls;

public sealed partial class NodeGraphControl : Control
{
    /// <summary>The name editor is a flyout text box shown at the pointer. An empty submission
    /// keeps the existing name, like a file rename dialog.</summary>
    private void ShowRenameBox(NodeId id)
    {
        if (Project is not { } project || !project.Graph.IsAlive(id)) return;
        var box = new TextBox { Text = NodeNames.Of(project, id), Width = 240 };
        var flyout = new Flyout { Content = box };
        // Both handlers capture `cancelled`. Escape sets it, so the Closed handler discards the
        // text. Closing any other way, such as clicking outside, leaves it false and applies the
        // typed name.
        bool cancelled = false;
        box.KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Enter or Key.Escape)) return;
            cancelled = e.Key == Key.Escape;
            e.Handled = true;
            // Hiding raises Closed, and the rename is committed there rather than here.
            flyout.Hide();
        };
        flyout.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        flyout.Closed += (_, _) => 
        {
            var next = box.Text?.Trim() ?? "";
            // Liveness is checked again because the graph can change while the flyout is open.
            // Text that is only whitespace trims to empty and leaves the name unchanged.
            if (!cancelled && next.Length > 0 && project.Graph.IsAlive(id)) project.RenameNode(id, next);
            InvalidateVisual();
            Focus();
        };
        flyout.ShowAt(this, true);
    }

    /// <summary>An orchestrator reads as a rounded pill with an inner ring. Selection adds a
    /// thicker rim in ink.</summary>
    private double DrawOrchestratorShape(DrawingContext context, Rect screen, Color color, bool selected, double dim)
    {
        // Half the height as the corner radius makes both ends fully round.
        double radius = screen.Height / 2;
        // The shadow is the same pill shifted 2 px right and 5 px per zoom unit down.
        context.DrawRectangle(_brushes.Shadow, null, new Rect(screen.X + 2, screen.Y + 5 * _zoom, screen.Width, screen.Height), radius, radius);
        // `dim` scales only the alpha of the outline. A selected node gets the ink pen at width
        // 2.4, otherwise the node colour at 1.8.
        context.DrawRectangle(BodyBrush, new Pen(selected ? _brushes.Ink : new SolidColorBrush(color, 0.95 * dim), selected ? 2.4 : 1.8), screen, radius, radius);
        var inner = screen.Deflate(3 * _zoom);
        // The inner ring is inset by 3 per zoom unit and uses its own half height, so it stays a
        // full pill.
        context.DrawRectangle(new SolidColorBrush(color, 0.16 * dim), new Pen(new SolidColorBrush(color, 0.5 * dim), 1), inner, inner.Height / 2, inner.Height / 2);
        return radius;
    }

    /// <summary>
    /// The crown geometry is scaled by size/16, so 16 geometry units span `BoxSize` times zoom on
    /// screen. It sits 16 zoom units from the left and is centred on the header height minus 9. The
    /// method returns the screen x just past the crown plus a 5 zoom-unit gap.
    /// </summary>
    private double DrawCrown(DrawingContext context, Rect screen, Color color)
    {
        double size = BoxSize * _zoom;
        var origin = new Point(screen.X + 16 * _zoom, screen.Y + (_look.Header - 9) / 2 * _zoom);
        using (context.PushTransform(Matrix.CreateScale(size / 16, size / 16) * Matrix.CreateTranslation(origin.X, origin.Y)))
        {
            context.DrawGeometry(new SolidColorBrush(color), null, Crown);
        }
        return origin.X + size + 5 * _zoom;
    }

    private void AddOrchestrator()
    {
        if (Project is not { } project)
        {
            return;
        }
        // A stored spawn point is used when present, otherwise the centre of the control; either
        // is a screen point converted to world space.
        var world = _spawnAt.HasValue ? ToWorld(_spawnAt.Value) : ToWorld(new Point(Bounds.Width / 2, Bounds.Height / 2));
        // Half the node size is subtracted, so the new node is centred on that point rather than
        // hanging from its corner.
        var id = project.AddOrchestrator(Loc.T("node.kind.composite"), (float)world.X - NodeLayout.NodeWidth / 2,
            (float)world.Y - NodeLayout.NodeHeight / 2);
        SelectOnly(id);
        InvalidateVisual();
    }

    /// <summary>Context-menu orchestration uses the current node selection. An infeasible
    /// invocation is reported with a flash on the canvas.</summary>
    private void OrchestrateSelection()
    {
        if (Project is not { } project || _selected.Count == 0) return;
        // A `None` result means the project produced no orchestrator, and the user gets a flash
        // instead of a selection change.
        var id = project.OrchestrateNodes([.. _selected], Loc.T("node.kind.composite"));
        if (id.IsNone) Flash(Loc.T("node.orchestrate.none"));
        else SelectOnly(id);
        InvalidateVisual();
    }

    /// <summary>Asks the project to turn a group into an orchestrator and selects the result.</summary>
    private void GroupToOrchestrator(NodeId group)
    {
        if (Project is not { } project) return;
        var track = project.GroupToOrchestrator(group);
        if (track.IsNone) Flash(Loc.T("node.orchestrate.none"));
        else SelectOnly(track);
        InvalidateVisual();
    }

    /// <summary>The orchestration entry of the node menu: a group converts to an orchestrator,
    /// a single non-master orchestrator offers packing or turning back into a group, and a
    /// selection that feeds an orchestrator can be orchestrated.</summary>
    private MenuItem? OrchestrateItem(AnimationProject project, NodeId id)
    {
        // The checks run in order, so a group always gets the conversion entry even when other
        // conditions also hold.
        if (project.Graph.KindOf(id) == NodeKind.Group)
        {
            return Action(Loc.T("node.ctx.group.orchestrate"), null, () => GroupToOrchestrator(id));
        }
        // The pack/to-group submenu appears only when at most one node is selected and the
        // orchestrator is not the master one.
        if (project.IsOrchestrator(id) && !project.IsMasterOrchestrator(id) && _selected.Count <= 1)
        {
            return new MenuItem
            {
                Header = Loc.T("node.kind.composite"),
                ItemsSource = new List<Control>
                {
                    Action(Loc.T("node.ctx.orch.pack"), null, () => Regroup(project.PackOrchestrator(id))),
                    Action(Loc.T("node.ctx.orch.togroup"), null, () => Regroup(project.OrchestratorToGroup(id))),
                }
            };
        }
        // Offered when a selected node feeds an orchestrator.
        if (project.Graph.Edges.ToArray().Any(e => _selected.Contains(e.From) && project.IsOrchestrator(e.To)))
            return Action(Loc.T("node.ctx.orchestrate"), null, OrchestrateSelection);
        // Null means the node menu gets no orchestration entry.
        return null;
    }

    /// <summary>After an orchestrator replacement, select the replacement; when nothing was
    /// produced, flash a notice instead.</summary>
    private void Regroup(NodeId group)
    {
        if (group.IsNone) Flash(Loc.T("node.group.cannot"));
        else SelectOnly(group);
        InvalidateVisual();
    }

    // drawing

    /// <summary>The node editor's active palette: the dark canvas mode or a readable white
    /// one. Only this panel changes; the rest of the window keeps its theme.</summary>
    public GraphTheme GraphTheme => GraphPalette.Parse(AppAppearance.PanelTheme("nodes"));

    public event Action? GraphThemeChanged;

    public bool IsLight => _brushes.Palette.IsLight;

    /// <summary>
    /// This only stores the choice under the "nodes" panel key; the palette is rebuilt through
    /// `RefreshPalette`.
    /// </summary>
    public void SetGraphTheme(GraphTheme theme) => AppAppearance.SetPanelTheme("nodes", GraphPalette.Name(theme));

    private void SyncGraphTheme() => RefreshPalette();

    private void RefreshPalette()
    {
        // The palette depends on both the chosen graph theme and whether the control's actual
        // theme variant is Light.
        _brushes = GraphBrushes.Of(GraphPalette.For(GraphTheme, ActualThemeVariant == ThemeVariant.Light));
        // The cached texts and hints are cleared so nothing drawn afterwards reuses entries made
        // under the previous palette.
        _texts.Clear();
        _hintCache.Clear();
        GraphThemeChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>Translates a colour authored for the dark palette into the active palette at
    /// paint time.</summary>
    private Color Adapt(Color color) => Color.FromUInt32(_brushes.Palette.Adapt(color.ToUInt32()));

    /// <summary>Pens are cached by colour with alpha, width in tenths and dash style; the cache
    /// is cleared once it reaches its cap.</summary>
    private Pen CablePen(Color color, double alpha, double thickness, DashStyle? dash = null)
    {
        // The alpha is clamped to 0..1 and multiplied into the colour's own alpha; for example,
        // A=200 with alpha 0.5 gives 100.
        var drawn = Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * color.A), color.R, color.G, color.B).ToUInt32();
        // Width is keyed in tenths, so 1.84 and 1.76 both map to 18 and share one 1.8-wide pen.
        var key = (drawn, (int)Math.Round(thickness * 10), dash);
        if (_pens.TryGetValue(key, out var pen)) return pen;
        // At the cap the whole cache is dropped, not just one entry.
        if (_pens.Count >= MaxCachedPens) _pens.Clear();
        // The pen uses the rounded width from the key, not the exact requested thickness.
        pen = new Pen(new SolidColorBrush(Color.FromUInt32(drawn)), key.Item2 / 10.0, dash, PenLineCap.Round, PenLineJoin.Miter);
        _pens[key] = pen;
        return pen;
    }

    private void TrackPortHelp()
    {
        var port = _hoverPort is { } p ? (p.Node, p.Port, p.Output) : ((NodeId, int, bool)?)null;
        // The same port keeps its original `_helpSince`, so the delay counts from the first hover,
        // not from each pointer move.
        if (port == _helpPort) return;
        _helpPort = port;
        _helpSince = DateTime.UtcNow;
        // A one-shot repaint just after the delay lets the help appear even if the pointer stays
        // still.
        if (port is not null) DispatcherTimer.RunOnce(InvalidateVisual, PortHelpDelay + TimeSpan.FromMilliseconds(20));
    }

    /// <summary>A port's name, side, type help and current wiring, shown after a brief hover
    /// delay.</summary>
    private void DrawPortHelp(DrawingContext context, AnimationProject project, (NodeId Node, int Port, bool Output) port)
    {
        // Nothing is drawn until `PortHelpDelay` has passed since the port was first hovered.
        if (DateTime.UtcNow - _helpSince < PortHelpDelay) return;
        var kind = project.Graph.KindOf(port.Node);
        var ports = port.Output ? NodePorts.Outputs(kind) : NodePorts.Inputs(kind);
        // A port index outside the kind's input or output list draws nothing.
        if (port.Port < 0 || port.Port >= ports.Length) return;
        var spec = ports[port.Port];
        var title = Loc.F("port.help.title", PortName(kind, port.Port, port.Output),
            Loc.T(port.Output ? "node.port.side.out" : "node.port.side.in"), Loc.T(SideKey(spec.Side, port.Output)));
        var body = Loc.T(HelpKey(kind, port.Port, port.Output, spec.Type)) + "\n" + Connected(project, port);
        var heading = new FormattedText(title, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, HintFont, 12, HintText) { MaxTextWidth = PortHelpWidth };
        var text = new FormattedText(body, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, HelpFont, 11.5, new SolidColorBrush(_brushes.MutedColor)) { MaxTextWidth = PortHelpWidth };
        // The box adds 16 px of horizontal and 14 px of vertical padding around the two text
        // blocks.
        var size = new Size(Math.Max(heading.Width, text.Width) + 16, heading.Height + text.Height + 14);
        // The box flips to the left of the pointer when placing it to the right would cross the
        // control's right edge.
        var x = _pointer.X + 14 + size.Width > Bounds.Width ? _pointer.X - 14 - size.Width : _pointer.X + 14;
        // The box is pulled up so its bottom stays 4 px inside the control.
        var y = Math.Min(_pointer.Y + 16, Bounds.Height - size.Height - 4);
        context.DrawRectangle(HintBack, HintBorder, new Rect(x, y, size.Width, size.Height), 6, 6);
        context.DrawText(heading, new Point(x + 8, y + 5));
        context.DrawText(text, new Point(x + 8, y + 9 + heading.Height));
    }

    /// <summary>
    /// Top and Bottom map directly; any other side reads as right for outputs and left for inputs.
    /// </summary>
    private static string SideKey(PortSide side, bool output) => side switch
    {
        PortSide.Top => "port.side.top",
        PortSide.Bottom => "port.side.bottom",
        _ => output ? "port.side.right" : "port.side.left",
    };

    /// <summary>
    /// Special cases for particular kinds and ports win first. Otherwise the key is built from the
    /// lower-cased type name; a type `Foo` on an input gives "port.help.foo.in".
    /// </summary>
    private static string HelpKey(NodeKind kind, int port, bool output, PortType type)
    {
        if (kind == NodeKind.Mask && !output && port == 1) return "port.help.mask.matte";
        if (kind == NodeKind.Composite && !output) return "port.help.composite.in";
        if (kind == NodeKind.Display && !output) return "port.help.display.in";
        if (kind == NodeKind.Drawing && !output && port == 1) return "port.help.drawing.guide";
        if (kind == NodeKind.Attach && !output && port == 0) return "port.help.attach.in";
        return "port.help." + type.ToString().ToLowerInvariant() + (output ? ".out" : ".in");
    }

    /// <summary>
    /// Every matching edge is counted, but at most three names are collected. For example, five
    /// links list three names plus "2 more" through the `.more` text.
    /// </summary>
    private static string Connected(AnimationProject project, (NodeId Node, int Port, bool Output) port)
    {
        var targets = new List<string>();
        int count = 0;
        foreach (var edge in project.Graph.Edges)
        {
            bool same = port.Output ? edge.From == port.Node && edge.FromPort == port.Port : edge.To == port.Node && edge.ToPort == port.Port;
            if (!same) continue;
            count++;
            if (targets.Count < 3) targets.Add(NodeNames.Of(project, port.Output ? edge.To : edge.From));
        }
        if (count == 0) return Loc.T("port.help.none");
        var names = string.Join(", ", targets);
        return count <= targets.Count ? Loc.F("port.help.now", names) : Loc.F("port.help.now.more", names, count - targets.Count);
    }

    private IBrush PreviewBack => _brushes.HintBack;
    private IPen PreviewBorder => _brushes.HintBorder;

    // thumbnail

    public int CurrentFrame
    {
        get => GetValue(CurrentFrameProperty);
        set => SetValue(CurrentFrameProperty, value);
    }

    private void TrackPreview()
    {
        // Hovering the same node again leaves the timer and the shown state untouched.
        if (_hoverNode == _previewNode) return;
        _previewNode = _hoverNode;
        _previewShown = false;
        // The 450 ms timer is created once at Background priority and reused for every node.
        _previewTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(450), DispatcherPriority.Background, (_, _) => ShowPreview());
        // Stopping before restarting resets the countdown for the newly hovered node.
        _previewTimer.Stop();
        // The timer is started only when the node can be previewed, so other nodes never show a
        // thumbnail.
        if (Project is { } project && CanPreview(project, _previewNode)) _previewTimer.Start();
        InvalidateVisual();
    }

    private void ShowPreview()
    {
        // `DispatcherTimer` repeats until stopped, so stopping here makes the reveal happen once.
        _previewTimer?.Stop();
        _previewShown = true;
        InvalidateVisual();
    }

    /// <summary>
    /// Bumping the version changes the cache key, so the next draw re-renders even for the same
    /// node and frame.
    /// </summary>
    private void ForgetPreview() => _previewVersion++;

    private void DrawPreview(DrawingContext context, AnimationProject project)
    {
        // The thumbnail is hidden while any drag or cable draw is in progress.
        if (!_previewShown || _drag != DragMode.None || _cable is not null || !CanPreview(project, _previewNode)) return;
        var image = PreviewImage(project);
        if (image is null) return;
        var node = WorldToScreen(NodeRect(_previewNode));
        var size = new Size(image.PixelSize.Width, image.PixelSize.Height);
        // The thumbnail goes above the node with a `BoxSize` gap when that fits on screen,
        // otherwise 10 px below it.
        double y = node.Y - size.Height - BoxSize >= 0 ? node.Y - size.Height - BoxSize : node.Bottom + 10;
        // The inner `Max(4, …)` keeps the upper bound from falling below 4. `Math.Clamp` throws
        // when min exceeds max, which could happen in a narrow control.
        double x = Math.Clamp(node.X, 4.0, Math.Max(4, Bounds.Width - size.Width - MiniMargin));
        // The frame is 8 px larger than the image, and the image is inset by 4 px on each side.
        context.DrawRectangle(PreviewBack, PreviewBorder, new Rect(x, y, size.Width + 8, size.Height + 8), 6, 6);
        context.DrawImage(image, new Rect(x + 4, y + 4, size.Width, size.Height));
    }

    /// <summary>A size-capped raster of the hovered node at the current frame, copied into one
    /// reusable bitmap and kept until the node, the frame or the preview version changes.</summary>
    private WriteableBitmap? PreviewImage(AnimationProject project)
    {
        var key = (_previewNode, CurrentFrame, _previewVersion);
        if (_previewKey == key) return _previewBitmap;
        var canvas = project.Canvas;
        // Height follows the canvas aspect from `PreviewWidth`, clamped to 24..160, and width is
        // then recomputed from that height, clamped to 24..192. When height hits 160, a 1080×1920
        // canvas gets width round(160·1080/1920) = 90. `Max(…, 1)` avoids dividing by a zero
        // dimension.
        int height = (int)Math.Clamp(Math.Round((double)PreviewWidth * canvas.Height / Math.Max(canvas.Width, 1)), 24, 160);
        int width = (int)Math.Clamp(Math.Round((double)height * canvas.Width / Math.Max(canvas.Height, 1)), 24, 192);
        // One renderer is created lazily and reused for all thumbnails.
        _previewRenderer ??= new StrokeRenderer();
        // The rendered bitmap is disposed when the method returns, after its pixels have been
        // copied out.
        using var bitmap = FrameExporter.RenderNode(project, _previewNode, CurrentFrame, width, height, _previewRenderer);
        Copy(bitmap, width, height);
        _previewKey = key;
        return _previewBitmap;
    }

    private void Copy(SkiaSharp.SKBitmap source, int width, int height)
    {
        // The destination bitmap is reallocated only when the thumbnail size changes.
        if (_previewBitmap is null || _previewBitmap.PixelSize.Width != width || _previewBitmap.PixelSize.Height != height)
        {
            _previewBitmap?.Dispose();
            // Rows are copied byte for byte with no conversion, so the rendered pixels must
            // already use this RGBA, unpremultiplied layout.
            _previewBitmap = new WriteableBitmap(new PixelSize(width, height), new Avalonia.Vector(96, 96), PixelFormat.Rgba8888, AlphaFormat.Unpremul);
        }
        using var destination = _previewBitmap.Lock();
        var buffer = source.GetPixelSpan();
        // The row buffer holds width×4 bytes, one RGBA pixel per 4 bytes, and is kept between
        // calls.
        if (_previewRow is null || _previewRow.Length != width * 4) _previewRow = new byte[width * 4];
        for (int y = 0; y < height; y++)
        {
            // Copying row by row uses each side's `RowBytes`, since either stride may be wider
            // than width×4.
            buffer.Slice(y * source.RowBytes, _previewRow.Length).CopyTo(_previewRow);
            System.Runtime.InteropServices.Marshal.Copy(_previewRow, 0, destination.Address + y * destination.RowBytes, _previewRow.Length);
        }
    }

    // subgraph navigation

    public Core.Nodes.NodeId Scope => _scope;

    public event Action? ScopeChanged;

    public string ScopePath()
    {
        if (Project is not { } project || _scope.IsNone) return Loc.T("node.scope.root");
        var names = new List<string>();
        // The loop walks parents from the open group up to the root, then reverses the list. A
        // scope C inside B inside A reads "root › A › B › C".
        for (var g = _scope; !g.IsNone; g = project.Graph.ParentOf(g)) names.Add(project.Graph.NameOf(g));
        names.Reverse();
        return Loc.T("node.scope.root") + " › " + string.Join(" › ", names);
    }

    private void EnterScope(NodeId group)
    {
        // Only a live group node can be entered; anything else leaves the scope unchanged.
        if (Project is not { } project || !project.Graph.IsAlive(group) || project.Graph.KindOf(group) != NodeKind.Group) return;
        _scope = group;
        // The selection and the selected cable are cleared because they belonged to the previous
        // level.
        _selected.Clear();
        _selectedCable = null;
        ScopeChanged?.Invoke();
        FitToView();
    }

    public bool ExitScope()
    {
        if (_scope.IsNone || Project is not { } project) return false;
        var wasInside = _scope;
        // If the open group no longer exists, the view jumps straight to the root.
        _scope = project.Graph.IsAlive(_scope) ? project.Graph.ParentOf(_scope) : NodeId.None;
        _selected.Clear();
        // The group just left is selected at the parent level, provided it still exists.
        if (project.Graph.IsAlive(wasInside)) _selected.Add(wasInside);
        _selectedCable = null;
        ScopeChanged?.Invoke();
        FitToView();
        // True means a level was left; at the root this returns false and changes nothing.
        return true;
    }

    private void CheckScope()
    {
        // The only action here is resetting to the root once the open group has died.
        if (_scope.IsNone || Project is not { } project || project.Graph.IsAlive(_scope)) return;
        _scope = NodeId.None;
        ScopeChanged?.Invoke();
    }

    /// <summary>A node is shown at this canvas level when it is alive, is not the open group
    /// itself, and is its own representative within the scope.</summary>
    private bool IsShown(NodeId id) => Project.Graph.IsAlive(id) && id != _scope && Project.Graph.Representative(id, _scope) == id;

    /// <summary>The nodes shown at this canvas level, in graph order.</summary>
    private List<NodeId> ShownNodes()
    {
        var project = Project;
        // The buffer is sized to the node count, and `CopyNodes` reports how many entries it
        // filled.
        var ids = new NodeId[project.Graph.NodeCount];
        int total = project.Graph.CopyNodes(ids);
        var shown = new List<NodeId>(total);
        for (int k = 0; k < total; k++) if (IsShown(ids[k])) shown.Add(ids[k]);
        return shown;
    }
}
