using System;
using System.Collections.Generic;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Controls;

public sealed partial class NodeGraphControl : Control
{
    void EditBackdropText(Backdrop b, bool title)
    {
        var project = Project;
        if (project is null)
            return;
        // A NaN height lets the single-line title size itself.
        var box = new TextBox
        {
            Text = title ? b.Title : b.Note,
            Width = title ? 240 : 320,
            Height = title ? double.NaN : 140,
            AcceptsReturn = !title,
            TextWrapping = title ? Avalonia.Media.TextWrapping.NoWrap : Avalonia.Media.TextWrapping.Wrap,
            PlaceholderText = Loc.T(title ? "node.backdrop.title.hint" : "node.backdrop.note.hint"),
        };
        var flyout = new Flyout { Content = box };
        bool cancelled = false;
        // Escape sets the flag and falls through to hide. Enter closes a title, but a note needs
        // Ctrl+Enter because a plain Enter inserts a line break there.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                cancelled = true;
            else if (e.Key != Key.Enter || (!title && !e.KeyModifiers.HasFlag(KeyModifiers.Control)))
                return;
            flyout.Hide();
            e.Handled = true;
        };
        // Focus moves to the box on open so typing goes straight into it.
        flyout.Opened += (_, _) => box.Focus();
        // Every close lands here, including a click outside the flyout, so anything but Escape
        // commits the text.
        flyout.Closed += (_, _) =>
        {
            var text = box.Text ?? "";
            if (!cancelled)
                project.EditBackdrop(b.Id, x => title ? x with { Title = text.Trim() } : x with { Note = text.TrimEnd() });
            InvalidateVisual();
            // Focus returns to the graph so its keyboard shortcuts work again.
            Focus();
        };
        flyout.ShowAt(this, true);
    }

    /// <summary>The chooser's items, rebuilt per place it opens: an item may belong to only one
    /// parent.</summary>
    List<Control> BackdropItems(Backdrop b)
    {
        var colors = new List<Control>();
        for (var i = 0; i < InspectorViewModel.Palette.Length; i++)
        {
            var argb = InspectorViewModel.Palette[i];
            var item = new MenuItem
            {
                Header = Loc.T(InspectorViewModel.PaletteNames[i]),
                Icon = new Ellipse { Width = BoxSize, Height = BoxSize, Fill = new SolidColorBrush(Color.FromUInt32(argb)) },
            };
            item.Click += (_, _) =>
            {
                Project?.EditBackdrop(b.Id, x => x with { Color = argb });
                InvalidateVisual();
            };
            colors.Add(item);
        }
        // Header first: a header that names the box says which one every action below acts on.
        return
        [
            Title(string.IsNullOrWhiteSpace(b.Title) ? Loc.T("node.backdrop.default") : b.Title),
            Action(Loc.T("node.backdrop.rename"), null, () => EditBackdropText(b, true)),
            Action(Loc.T("node.backdrop.note"), null, () => EditBackdropText(b, false)),
            new MenuItem { Header = Loc.T("inspector.color"), ItemsSource = colors },
            new Separator(),
            Action(Loc.T("node.backdrop.remove"), "Supr", () => Project?.RemoveBackdrop(b.Id)),
        ];
    }

    /// <summary>
    /// Only boxes in the current scope are drawn, hit-tested or counted in bounds.
    /// </summary>
    IEnumerable<Backdrop> ShownBackdrops()
    {
        var project = Project;
        if (project is null)
            yield break;
        foreach (var backdrop in project.Notes.Backdrops)
            if (backdrop.Scope == _scope)
                yield return backdrop;
    }

    Rect BackdropScreen(Backdrop b)
    {
        var (x, y, width, height) = (b.X, b.Y, b.Width, b.Height);
        // While a move is in flight the box is drawn at its start plus the pointer's travel, and
        // the project is not touched until the commit.
        if (_backdropMove is var (id, mx, my))
        {
            if (id == b.Id)
            {
                var d = ToWorld(_pointer);
                x = mx + (float)(d.X - _dragStartWorld.X);
                y = my + (float)(d.Y - _dragStartWorld.Y);
            }
        }
        if (_backdropResize is var (rid, _, _, _) && rid == b.Id && _liveSize is var (w, h))
        {
            width = w;
            height = h;
        }
        return WorldToScreen(new Rect(x, y, width, height));
    }

    void DrawBackdrops(DrawingContext context)
    {
        foreach (var b in ShownBackdrops())
        {
            var r = BackdropScreen(b);
            // A stored colour of 0 means the default colour.
            var color = Color.FromUInt32(b.Color == 0 ? BackdropDefaultColor : b.Color);
            var selected = _selectedBackdrop == b.Id;
            context.DrawRectangle(new SolidColorBrush(color, 0.14), new Pen(new SolidColorBrush(color, selected ? 1.0 : 0.55), selected ? 2 : 1.2), r, 10, 10);
            // The caption band, drawn with its own hand and clipped to the outline so every corner
            // is one shape.
            var band = new Rect(r.X, r.Y, r.Width, Math.Min(r.Height, 28 * _zoom));
            using (context.PushClip(new RoundedRect(r, 10)))
                context.FillRectangle(new SolidColorBrush(color, 0.50), band);
            // Below this zoom no text is drawn.
            if (_zoom >= TrunkReach)
                DrawBackdropText(context, b, r);
            DrawGrip(context, r, color);
        }
    }

    /// <summary>The title is the thing a box is; the note is clipped to whatever height the box
    /// has been given rather than grown to fit its own words.</summary>
    void DrawBackdropText(DrawingContext context, Backdrop b, Rect r)
    {
        var pad = 10 * _zoom;
        var title = string.IsNullOrWhiteSpace(b.Title) ? Loc.T("node.backdrop.default") : b.Title;
        context.DrawText(Text(title, 13 * _zoom, _brushes.TextColor, true, Math.Max(10, r.Width - 2 * pad)),
            new Point(r.X + pad, r.Y + 6 * _zoom));
        if (b.Note.Length == 0)
            return;
        var note = Text(b.Note, 12 * _zoom, _brushes.MutedColor, false, Math.Max(10, r.Width - 2 * pad - 16));
        // The height is at least 1 so a squeezed box still yields a valid layout.
        note.MaxTextHeight = Math.Max(1, r.Height - 40 * _zoom);
        // The note sits at the bottom of the box, but never higher than 34 * zoom below the top,
        // so it stays clear of the title.
        context.DrawText(note, new Point(r.X + pad, Math.Max(r.Y + 34 * _zoom, r.Bottom - note.Height - 8 * _zoom)));
    }

    static void DrawGrip(DrawingContext context, Rect r, Color color)
    {
        var pen = new Pen(new SolidColorBrush(color, 0.9), 1.4);
        for (var i = 1; i <= 3; i++)
            context.DrawLine(pen, new Point(r.Right - 4 * i - 2, r.Bottom - 3), new Point(r.Right - 3, r.Bottom - 4 * i - 2));
    }

    Backdrop? BackdropAt(Point point)
    {
        // The last match wins: later boxes are drawn over earlier ones, so the topmost box under
        // the pointer is picked.
        Backdrop? hit = null;
        foreach (var b in ShownBackdrops())
            if (BackdropScreen(b).Contains(point))
                hit = b;
        return hit;
    }

    /// <summary>A box is moved by its own band, not its body, so dragging one through the figures
    /// inside it cannot lose a box to the figure. Its corner hands the drag to the resize before
    /// anything else sees the press.</summary>
    bool PressBackdrop(PointerPressedEventArgs e)
    {
        var hit = BackdropAt(_pointer);
        if (hit is null)
            return false;
        var rect = BackdropScreen(hit);
        _selectedBackdrop = hit.Id;
        // The grip is 16 screen pixels at any zoom, matching the unscaled lines in DrawGrip.
        var grip = new Rect(rect.Right - 16, rect.Bottom - 16, 16, 16);
        if (grip.Contains(_pointer))
        {
            _backdropResize = (hit.Id, hit.Width, hit.Height, ToWorld(_pointer));
            e.Pointer.Capture(this);
            return true;
        }
        var inTitle = _pointer.Y <= rect.Y + 28 * _zoom;
        // A double press is handled before any drag can start. In the band it edits the title; in
        // the body it edits the note.
        if (e.ClickCount >= 2)
        {
            EditBackdropText(hit, inTitle);
            return true;
        }
        // A single press in the body returns false, so the figures inside can still be pressed.
        if (!inTitle)
            return false;
        BeginBackdropMove(hit, e);
        return true;
    }

    void BeginBackdropMove(Backdrop b, PointerPressedEventArgs e)
    {
        var project = Project;
        _selected.Clear();
        _drag = DragMode.Nodes;
        _dragStartWorld = ToWorld(_pointer);
        _origin.Clear();
        _live.Clear();
        // the figures travel with the backdrop that holds them
        foreach (var id in ShownNodes())
        {
            var r = NodeRect(id);
            // Only figures wholly inside the box are carried. They ride the ordinary node drag
            // through _origin.
            if (b.Contains((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height))
                _origin[id] = project!.Graph.PositionOf(id);
        }
        _backdropMove = (b.Id, b.X, b.Y);
        PublishSelection();
        e.Pointer.Capture(this);
    }

    void CommitBackdropMove()
    {
        if (_backdropMove is not var (id, x, y) || Project is not { } project)
            return;
        var d = ToWorld(_pointer);
        // The delta is the same one BackdropScreen draws with, so the box lands where it was last
        // shown.
        var (dx, dy) = ((float)(d.X - _dragStartWorld.X), (float)(d.Y - _dragStartWorld.Y));
        project.EditBackdrop(id, b => b with { X = x + dx, Y = y + dy });
        _backdropMove = null;
    }

    void DragBackdropResize()
    {
        if (_backdropResize is not var (_, width, height, start))
            return;
        var p = ToWorld(_pointer);
        // The minimum is 120 by 70 world units. A 200-wide box dragged 100 to the left stays at
        // 120, not 100.
        _liveSize = (Math.Max(120f, width + (float)(p.X - start.X)),
                     Math.Max(70f, height + (float)(p.Y - start.Y)));
    }

    void CommitBackdropResize()
    {
        // A press on the grip with no drag leaves _liveSize null, so nothing is written.
        if (_backdropResize is var (id, _, _, _) && _liveSize is var (w, h))
            Project?.EditBackdrop(id, b => b with { Width = w, Height = h });
        _backdropResize = null;
        _liveSize = null;
        InvalidateVisual();
    }

    /// <summary>A box made while something is selected goes around what is picked; with nothing
    /// selected it opens at the spawn point.</summary>
    public void AddBackdrop()
    {
        var project = Project;
        if (project is null)
            return;
        var area = SelectionBounds() is { } picked
            ? picked.Inflate(new Thickness(24, 52, 24, BarHeight))
            : new Rect(SpawnPoint(), new Size(320, 200));
        _selectedBackdrop = project.AddBackdrop(_scope, (float)area.X, (float)area.Y, (float)area.Width, (float)area.Height,
            Loc.T("node.backdrop.default"), BackdropDefaultColor);
        InvalidateVisual();
    }

    Rect? SelectionBounds()
    {
        Rect? bounds = null;
        foreach (var id in _selected)
            bounds = bounds is { } b ? b.Union(NodeRect(id)) : NodeRect(id);
        return bounds;
    }

    /// <summary>Removes the selected box, when the selection is the box and nothing else, and
    /// unarms it.</summary>
    bool DeleteSelectedBackdrop()
    {
        // With figures selected, Delete goes to them instead.
        if (_selectedBackdrop is not { } id || _selected.Count > 0 || Project is not { } project)
            return false;
        project.RemoveBackdrop(id);
        _selectedBackdrop = null;
        return true;
    }

    /// <summary>
    /// The bounds only ever widen to take in each shown box.
    /// </summary>
    void UnionBackdrops(ref double left, ref double top, ref double right, ref double bottom)
    {
        foreach (var b in ShownBackdrops())
        {
            left = Math.Min(left, b.X);
            top = Math.Min(top, b.Y);
            right = Math.Max(right, b.X + b.Width);
            bottom = Math.Max(bottom, b.Y + b.Height);
        }
    }

    /// <summary>
    /// Bend marks are filled with the canvas colour so they read as rings over the cable.
    /// </summary>
    IBrush BendFill => _brushes.Canvas;

    /// <summary>The cable's authored bends; a cable without an edge and a bus cable carry none.</summary>
    Vector2[] BendsFor(AnimationProject project, VisualCable cable)
        => cable.Edge is { } edge && !IsBus(project, cable)
            ? project.Notes.BendsOf(edge) : [];

    /// <summary>The whole centre line: the end marks where the ports are, the authored bends between.</summary>
    List<Point> Route(Point from, Point to, Vector2[] bends)
    {
        var route = new List<Point>(bends.Length + 2) { from };
        foreach (var p in bends)
            route.Add(ToScreen(p.X, p.Y));
        route.Add(to);
        return route;
    }

    /// <summary>One cable, however many bends it carries: it goes segment by segment, then a mark
    /// is drawn on every bend.</summary>
    void DrawRoutedCable(DrawingContext context, List<Point> route, Color color, double alpha,
        double thickness, bool highlighted, CableEnds ends = default)
    {
        for (int i = 0; i + 1 < route.Count; i++)
            DrawCable(context, route[i], route[i + 1], color, alpha, thickness, highlighted,
                ends.Segment(i, route.Count - 1));
        var pen = new Pen(new SolidColorBrush(color, alpha), 1.6);
        // Marks go only on the interior points; the two ends sit on ports.
        for (int i = 1; i + 1 < route.Count; i++)
            context.DrawEllipse(BendFill, pen, route[i], 5, 5);
    }

    /// <summary>The nearest of the centre line's segments, so a cable with bends is clickable where
    /// it is drawn.</summary>
    static double RouteDistance(Point point, List<Point> route, CableEnds ends = default)
    {
        double best = double.MaxValue;
        for (int i = 0; i + 1 < route.Count; i++)
            best = Math.Min(best, CurveDistance(point, route[i], route[i + 1], ends.Segment(i, route.Count - 1)));
        return best;
    }

    /// <summary>
    /// Only a strictly nearer segment replaces the best, so ties keep the earlier one. Segment i
    /// runs from route[i] to route[i+1], just before bends[i].
    /// </summary>
    static int NearestSegment(Point point, List<Point> route)
    {
        double best = double.MaxValue;
        int index = 0;
        for (int i = 0; i + 1 < route.Count; i++)
        {
            var d = CurveDistance(point, route[i], route[i + 1]);
            if (d < best)
                (best, index) = (d, i);
        }
        return index;
    }

    /// <summary>A mark may be grabbed where it is drawn: a press near one drags it, a double press
    /// removes it.</summary>
    bool PressBend(PointerPressedEventArgs e)
    {
        if (Project is not { } project)
            return false;
        foreach (var cable in BuildCables(project))
        {
            if (cable.Edge is not { } edge)
                continue;
            var bends = BendsFor(project, cable);
            for (int i = 0; i < bends.Length; i++)
            {
                // The grab radius is 9 screen pixels and does not scale with zoom.
                if (Distance(ToScreen(bends[i].X, bends[i].Y), _pointer) > 9)
                    continue;
                if (e.ClickCount >= 2)
                    project.RemoveBend(edge, i);
                else
                {
                    _bendDrag = (edge, i);
                    e.Pointer.Capture(this);
                }
                // The first bend within reach takes the press, even if another one is closer.
                return true;
            }
        }
        // Anywhere else along a cable, a double press puts a new mark there: the artist gestures at the
        // cable, and what answers is a point they can grab and keep.
        if (e.ClickCount < 2 || CableAt(_pointer) is not { } created)
            return false;
        foreach (var cable in BuildCables(project))
        {
            if (cable.Edge != created)
                continue;
            // The route is rebuilt to find which segment the new bend goes into.
            var route = Route(PortScreen(cable.From, cable.FromPort, true), PortScreen(cable.To, cable.ToPort, false),
                BendsFor(project, cable));
            var world = ToWorld(_pointer);
            project.AddBend(created, NearestSegment(_pointer, route), new Vector2((float)world.X, (float)world.Y));
            return true;
        }
        return false;
    }

    void DragBend()
    {
        if (Project is not { } project || _bendDrag is not var (edge, index))
            return;
        var world = ToWorld(_pointer);
        project.MoveBend(edge, index, new Vector2((float)world.X, (float)world.Y));
    }

    /// <summary>The box mark beside a row's chevron, drawn from geometry scaled to the zoom. Returns
    /// where the row goes on after it.</summary>
    double DrawBox(DrawingContext context, Rect chevron, Color color)
    {
        const double alpha = 0.35;
        var side = BoxSize * _zoom;
        var origin = new Point(chevron.Right + 4 * _zoom, chevron.Center.Y - side / 2);
        // The mark's geometry is authored in a 24-unit square and scaled to the side.
        var scale = side / 24;
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(origin.X, origin.Y)))
        {
            context.DrawGeometry(new SolidColorBrush(color, alpha), null, BoxTint);
            context.DrawGeometry(null, new Pen(new SolidColorBrush(color, 1), 1.75, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), BoxStroke);
        }
        // The row continues after the mark plus a 5 * zoom gap.
        return origin.X + side + 5 * _zoom;
    }

    /// <summary>Reads the user's cable look settings.</summary>
    void SyncCableLook()
    {
        // Only the exact value "type" selects colouring by port type.
        _colorByType = Services.SettingsService.Current.NodeCableColors == "type";
        _rightAngles = Services.SettingsService.Current.NodeCableRightAngles;
    }

    /// <summary>By type, a cable takes its port type's colour; otherwise its source node's.</summary>
    Color CableColor(VisualCable cable)
        => _colorByType ? PortColor(cable.Type) : SourceColor(cable.From);

    Color SourceColor(NodeId source)
    {
        if (Project is { } project && project.Graph.IsAlive(source))
        {
            var authored = project.Graph.ColorOf(source);
            if (authored != 0)
                return Adapt(Color.FromUInt32(authored));
        }
        // Without an authored colour, the hue comes from the node index, so a node keeps its
        // colour between frames.
        var hue = source.Index * GoldenAngle % 360;
        return Adapt(FromHsv(hue, 0.62, 0.95));
    }

    static Color FromHsv(double hue, double saturation, double value)
    {
        // The hue is expected in [0, 360). For example, hue 0, saturation 0.62, value 0.95 gives
        // chroma 0.589 and m 0.361, which is rgb(242, 92, 92).
        double chroma = value * saturation, x = chroma * (1 - Math.Abs(hue / 60 % 2 - 1)), m = value - chroma;
        var (r1, g1, b1) = hue < 60 ? (chroma, x, 0d)
            : hue < 120 ? (x, chroma, 0d)
            : hue < 180 ? (0d, chroma, x)
            : hue < 240 ? (0d, x, chroma)
            : hue < 300 ? (x, 0d, chroma) : (chroma, 0d, x);
        return Color.FromRgb((byte)Math.Round((r1 + m) * 255), (byte)Math.Round((g1 + m) * 255), (byte)Math.Round((b1 + m) * 255));
    }

    /// <summary>The selected nodes by their representatives in this scope; with the chain held,
    /// everything upstream and downstream of them too.</summary>
    HashSet<int> ChosenNodes(AnimationProject project)
    {
        var chosen = new HashSet<int>();
        foreach (var id in _selected)
        {
            // A node with no representative in this scope is left out, so the chain only grows
            // from what is shown here.
            var rep = project.Graph.Representative(id, _scope);
            if (!rep.IsNone)
                chosen.Add(rep.Index);
        }
        if (!_chainHeld || chosen.Count == 0)
            return chosen;
        var starts = new List<int>(chosen);
        // Both passes walk from the same copy of the original selection, so the upstream pass
        // never starts from nodes the downstream pass added. Siblings reached only by going down
        // then up are not pulled in.
        Grow(project, chosen, starts, downstream: true);
        Grow(project, chosen, starts, downstream: false);
        return chosen;
    }

    void Grow(AnimationProject project, HashSet<int> chosen, List<int> starts, bool downstream)
    {
        // Each direction keeps its own reached set, which stops cycles from looping forever. The
        // visiting order is depth-first, but the resulting set is the same either way.
        var reached = new HashSet<int>(starts);
        var queue = new Stack<int>(starts);
        while (queue.Count > 0)
        {
            int at = queue.Pop();
            // Every popped node rescans all edges, so the cost is nodes reached times edge count.
            // Edges are compared through their representatives, so links hidden inside a group
            // count as the group's.
            foreach (var edge in project.Graph.Edges)
            {
                int from = project.Graph.Representative(edge.From, _scope).Index;
                int to = project.Graph.Representative(edge.To, _scope).Index;
                (int near, int far) = downstream ? (from, to) : (to, from);
                if (near == at && reached.Add(far))
                {
                    chosen.Add(far);
                    queue.Push(far);
                }
            }
        }
    }
}
