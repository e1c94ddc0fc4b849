/*
 * Renders the node graph canvas: the nodes within view, the selection marquee, and cables,
 * including the one still being dragged. DrawNodes culls nodes against the visible area and passes
 * each to DrawNode, which draws either a plain pill at low zoom or the full node with shadow,
 * header, tint strip, name, kind-specific subtitle, order arrows, eye toggle and ports. The
 * subtitle text comes from static helpers that read the project and format localized strings
 * through Loc. Cable paths come from CableGeometry, which uses elbow points or a Bézier whose
 * control points come from Controls; DrawCount uses the same Controls to place its badge.
 * DrawPorts reads _wiredOutputs, so FillWiredOutputs has to refresh it from the graph edges before
 * ports are drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.App.Controls
{
    public sealed partial class NodeGraphControl
    {
        /// <summary>
        /// The visible cables give two sets of node indices, one for cable targets and one for
        /// cable sources. Only group nodes use them, to decide which proxy ports to draw.
        /// </summary>
        private void DrawNodes(DrawingContext context, AnimationProject project,
            List<NodeId> shown, List<VisualCable> cables, HashSet<int> focus)
        {
            // The view rectangle starts at the origin in screen space and grows by 80 on every
            // side, so a node that is partly off screen still passes the intersection test.
            var world = new Rect(Bounds.Size).Inflate(80);
            var inputs = new HashSet<int>(cables.Select(c => c.To.Index));
            var outputs = new HashSet<int>(cables.Select(c => c.From.Index));
            foreach (var id in shown)
            {
                // Frame nodes are left out of this pass.
                if (IsFrame(id)) continue;
                var rect = WorldToScreen(NodeRect(id));
                if (!world.Intersects(rect)) continue;
                DrawNode(context, project, id, rect,
                    focus.Contains(id.Index),
                    inputs.Contains(id.Index), outputs.Contains(id.Index));
            }
        }

        /// <summary>
        /// Later calls paint over earlier ones, so the order sets the layers: shadow, body and
        /// border, header band, tint strip, then clipped text, arrows, eye and ports.
        /// </summary>
        private void DrawNode(DrawingContext context, AnimationProject project, NodeId id, Rect screen,
            bool inFocus, bool wiredIn, bool wiredOut)
        {
            var graph = project.Graph;
            var kind = graph.KindOf(id);
            var color = Adapt(AppTheme.Get(NodeNames.ColorRole(project, id)));
            var isOn = project.IsNodeOn(id);
            var selected = IsSelectedVisual(id);
            // A node that is off or bypassed is drawn at 0.45 opacity. Every fill below multiplies
            // by this, so a 0.28 header becomes about 0.13.
            var alpha = isOn && !project.IsBypassed(id) ? 1.0 : 0.45;
            var corner = Corner * _zoom;

            // Groups and orchestrators can carry their own stored colour, which replaces the
            // colour from their role. A stored value of 0 means none is set.
            if (kind == NodeKind.Group || kind == NodeKind.Orchestrator)
            {
                var tint = graph.ColorOf(id);
                if (tint != 0) color = Adapt(Color.FromUInt32(tint));
            }

            // Below PillZoom the node is only a rounded fill at 0.75 × alpha, with an ink outline
            // when selected. The early return skips the text, eye, arrows and ports.
            if (_zoom < PillZoom)
            {
                // Abaixo disto só se desenha a pílula.
                context.DrawRectangle(new SolidColorBrush(color, 0.75 * alpha),
                    selected ? new Pen(_brushes.Ink, 2) : null, screen, corner, corner);
                return;
            }

            if (kind == NodeKind.Orchestrator)
                DrawOrchestratorShape(context, screen, color, selected, alpha);
            else
            {
                // The shadow is the same rectangle moved 2 right and 5 × zoom down. It is drawn
                // first so that the body covers all of it except the offset edge.
                context.DrawRectangle(_brushes.Shadow, null,
                    new Rect(screen.X + 2, screen.Y + 5 * _zoom, screen.Width, screen.Height),
                    corner, corner);
                // The border is an ink pen 2.4 wide when the node is selected. Otherwise it is the
                // node colour, 1.6 wide, at 0.95 opacity in focus or 0.55 × alpha out of focus.
                // Groups get a 4-on, 3-off dash.
                context.DrawRectangle(BodyBrush,
                    new Pen(selected ? _brushes.Ink : new SolidColorBrush(color, inFocus ? 0.95 : 0.55 * alpha),
                            selected ? 2.4 : 1.6,
                            kind == NodeKind.Group ? new DashStyle(new double[] { 4, 3 }, 0) : null),
                    screen, corner, corner);
                // When the node has a body, only the top two corners of the header band are
                // rounded. Without a body the header is rounded on all four corners. The clip
                // keeps the band inside the node outline.
                var header = new Rect(screen.X, screen.Y, screen.Width, _look.Header * _zoom);
                using (context.PushClip(new Rect(screen.X, screen.Y, screen.Width, screen.Height)))
                    context.DrawRectangle(new SolidColorBrush(color, 0.28 * alpha), null,
                        _look.HasBody
                            ? new RoundedRect(header, corner, corner, 0, 0)
                            : new RoundedRect(header, corner));
            }

            // The tint strip runs down the left edge. With a body it is 4 × zoom wide and starts 4
            // below the header: with Header 24 and zoom 1 on an 80-high node it starts at y+28 and
            // is 44 high. Without a body it is 3 wide and inset 6 at each end.
            var blob = _look.HasBody
                ? new Rect(screen.X + 4 * _zoom, screen.Y + (_look.Header + 4) * _zoom,
                    4 * _zoom, screen.Height - (_look.Header + 12) * _zoom)
                : new Rect(screen.X + 3 * _zoom, screen.Y + 6 * _zoom,
                    3 * _zoom, screen.Height - 12 * _zoom);
            // Orchestrators skip the strip because their stored colour has already tinted the
            // whole shape.
            if (graph.ColorOf(id) != 0 && kind != NodeKind.Orchestrator)
                context.DrawRectangle(new SolidColorBrush(Color.FromUInt32(graph.ColorOf(id)), 1),
                    null, blob, 2, 2);

            // Order arrows are allowed only for layer nodes that resolve to a real layer. They are
            // shown at zoom 0.5 or above, always on nodes with a body, and on bodiless nodes only
            // while hovered.
            var canOrder = kind == NodeKind.Layer && project.FindLayer(id) != null;
            var showOrder = canOrder && _zoom >= 0.5 && (_look.HasBody || _hoverNode == id);
            // Orchestrators indent their text further than other nodes. Master orchestrators and
            // groups move the start of the text to the right of the crown, or of the chevron and
            // box, that they draw.
            var textLeft = screen.X + (kind == NodeKind.Orchestrator ? 18 : 12) * _zoom;
            if (kind == NodeKind.Orchestrator && project.IsMasterOrchestrator(id))
                textLeft = DrawCrown(context, screen, color);
            if (kind == NodeKind.Group)
            {
                DrawChevron(context, ChevronRect(screen), false, _hoverChevron == id);
                textLeft = _zoom >= 0.5
                    ? DrawBox(context, ChevronRect(screen), color)
                    : screen.X + 30 * _zoom;
            }
            // Despite its name, this value is the width given to the name text. It is the node's
            // right edge minus the text start, minus space kept for the controls on the right. For
            // a bodiless layer with arrows at zoom 1, Right 300 and textLeft 112, that gives 300 −
            // 112 − 70 = 118.
            var textRight = screen.Right - textLeft
                - (kind == NodeKind.Group ? 30 : _look.HasBody || !showOrder ? 28 : 70) * _zoom;
            using (context.PushClip(screen))
            {
                context.DrawText(Text(NodeNames.Of(project, id), _look.NameSize * _zoom,
                        _brushes.TextColor, true, textRight),
                    new Point(textLeft, screen.Y + _look.NameTop * _zoom));
                // The subtitle width keeps 66 × zoom free whenever the layer could be reordered,
                // even if the arrows are hidden at that moment.
                if (_look.HasBody && _zoom >= 0.5)
                    context.DrawText(Text(Subtitle(project, id, kind), _look.SubtitleSize * _zoom,
                            _brushes.MutedColor, false, screen.Width - (canOrder ? 66 : 26) * _zoom),
                        new Point(screen.X + 12 * _zoom, screen.Y + _look.SubtitleTop * _zoom));
            }
            // _hoverOrder stores the hovered node together with 1 for the up arrow or 2 for the
            // down arrow.
            if (showOrder)
                DrawOrderArrows(context, screen, _hoverOrder == (id, 1), _hoverOrder == (id, 2));
            DrawEye(context, EyeRect(screen), isOn, _hoverEye == id);
            // Groups draw only the proxy ports that a visible cable uses. Every other node draws
            // the full port list for its kind.
            if (kind == NodeKind.Group)
                DrawProxyPorts(context, id, wiredIn, wiredOut);
            else
                DrawPorts(context, project, id, kind);
        }

        private void DrawMarquee(DrawingContext context)
        {
            // A caixa de seleção só se desenha durante o arrasto de seleção.
            if (_drag != DragMode.Marquee) return;
            // Normalize makes the width and height positive, so the box comes out the same
            // whichever way the drag went.
            var rect = new Rect(_marqueeStart, _pointer).Normalize();
            context.DrawRectangle(new SolidColorBrush(_brushes.SelectionColor, 0.12),
                new Pen(new SolidColorBrush(_brushes.SelectionColor), 1.2,
                    new DashStyle(new double[] { 4, 3 }, 0)), rect);
        }

        /// <summary>
        /// Contagem de entradas do nó e, se houver, o resumo do deslocamento de tempo.
        /// </summary>
        private static string CompositeSubtitle(AnimationProject project, NodeId id)
        {
            // The inputs on port 0 are only counted, with a default value passed in as the buffer.
            var input = Loc.F("node.sub.composite", project.Graph.InputsOf(id, 0, default));
            var shift = TimeShiftText.Summary(project.OrchestratorOf(id));
            // The " · " separator is added only when there is a time-shift summary to follow it.
            return shift.Length == 0 ? input : input + " · " + shift;
        }

        private string Subtitle(AnimationProject project, NodeId id, NodeKind kind)
        {
            // The order of the cases matters. The guarded case shows the passthrough text for a
            // bypassed peg, mask, effect or attach node before their own cases are tried.
            // FindLayer may return null, and LayerSubtitle handles that.
            return kind switch
            {
                NodeKind.Layer => LayerSubtitle(project, project.FindLayer(id)),
                NodeKind.Orchestrator => CompositeSubtitle(project, id),
                NodeKind.Group => GroupSubtitle(project, id),
                NodeKind.Deformer => DeformerSubtitle(project, id),
                NodeKind.Camera => CameraSubtitle(project),
                NodeKind.Guide => GuideSubtitle(project, id),
                NodeKind.Peg or NodeKind.Mask or NodeKind.Effect or NodeKind.Attach
                    when project.IsBypassed(id) => Loc.T("node.sub.passthrough"),
                NodeKind.Peg => Loc.T("node.sub.peg"),
                NodeKind.Mask => Loc.T("node.sub.mask"),
                NodeKind.Effect => InspectorViewModel.EffectText(project.EffectAt(id, 0f)),
                NodeKind.Attach => Loc.F("node.sub.attach", AttachSource(project, id)),
                _ => Loc.T("node.sub.display")
            };
        }

        /// <summary>
        /// Nome da camada dona do nó ligado à primeira entrada; "—" quando não
        /// há ligação ou a camada não existe.
        /// </summary>
        private static string AttachSource(AnimationProject project, NodeId id)
        {
            // A one-element buffer takes the first source node connected to input 0.
            NodeId[] source = { default };
            var owner = project.Graph.InputsOf(id, 0, source) > 0
                ? project.OwnerLayerOf(source[0])
                : null;
            return owner?.Name ?? "—";
        }

        /// <summary>
        /// Tipo de perspetiva do referencial e quantos cabos saem dele.
        /// </summary>
        private static string GuideSubtitle(AnimationProject project, NodeId id)
        {
            // The lowercased perspective kind becomes the end of a localization key. If the node
            // has no host or no perspective, it shows as an empty string.
            var kind = project.GuideHost(id)?.Perspective?.Kind.ToString().ToLowerInvariant();
            var outputs = 0;
            // Cables leaving the node are counted by scanning every edge in the graph.
            foreach (var edge in project.Graph.Edges)
                if (edge.From == id) outputs++;
            return Loc.F("node.sub.guide", kind != null ? Loc.T("persp.kind." + kind) : "", outputs);
        }

        private static string LayerSubtitle(AnimationProject project, Layer? layer)
        {
            // A layer gets a "depth/total · " prefix. A null layer gets no prefix and falls
            // through to the drawing case with 0 cels.
            var depth = layer != null ? project.DepthOf(layer) : (0, 0);
            var position = layer != null ? $"{depth.Item1}/{depth.Item2} · " : "";
            var detail = layer?.Type switch
            {
                LayerType.ColorCard => Loc.F("node.sub.colorcard", ThemeColors.ToHex(layer.Card)),
                LayerType.Bitmap => Loc.F("node.sub.bitmap", layer.CelCount),
                LayerType.Image => Loc.F("node.sub.image", layer.Image.Name),
                _ => Loc.F("node.sub.drawing", layer?.CelCount ?? 0)
            };
            return position + detail;
        }

        private static string CameraSubtitle(AnimationProject project)
        {
            var camera = project.CameraData;
            // With no camera data the subtitle is the kind name. A camera that is turned off shows
            // the bypassed label. A camera that is on shows output width, output height and key
            // count.
            if (camera == null) return Loc.T("node.kind.camera");
            return project.IsCameraOn
                ? Loc.F("node.sub.camera", camera.Settings.OutputWidth,
                    camera.Settings.OutputHeight, camera.Keys.Length)
                : Loc.T("node.sub.bypassed");
        }

        /// <summary>
        /// Modo e contagem de chaves do rig da camada dona; sem rig, o nome do tipo.
        /// </summary>
        private static string DeformerSubtitle(AnimationProject project, NodeId id)
        {
            var rig = project.OwnerLayerOf(id)?.Rig;
            if (rig == null) return Loc.T("node.sub.deformer");
            var text = Loc.F("inspector.rig.summary",
                Loc.T("deform.mode." + rig.Mode.ToString().ToLowerInvariant()), rig.Keys.Length);
            // The bypassed flag on the graph node takes priority over the rig summary.
            return project.Graph.HasFlag(id, NodeFlags.Bypassed)
                ? Loc.T("node.sub.bypassed") : text;
        }

        /// <summary>
        /// Both arrow boxes are 16 × zoom wide, with the up arrow 20 × zoom left of the down arrow.
        /// With a body they sit closer to the right edge, at 50 and 30 instead of 70 and 50.
        /// </summary>
        private Rect OrderUpRect(Rect node) => new(
            node.Right - (_look.HasBody ? 50 : 70) * _zoom,
            node.Y + _look.ArrowTop * _zoom, 16 * _zoom, BoxSize * _zoom);

        private Rect OrderDownRect(Rect node) => new(
            node.Right - (_look.HasBody ? 30 : 50) * _zoom,
            node.Y + _look.ArrowTop * _zoom, 16 * _zoom, BoxSize * _zoom);

        private void DrawOrderArrows(DrawingContext context, Rect node, bool hoverUp, bool hoverDown)
        {
            DrawArrow(context, OrderUpRect(node), true, hoverUp);
            DrawArrow(context, OrderDownRect(node), false, hoverDown);
        }

        /// <summary>
        /// Draws a filled triangle. For an up arrow the two base corners sit below the centre and
        /// the tip above it; for a down arrow this is flipped. When not hovered the fill is dimmed
        /// to IdleCableAlpha.
        /// </summary>
        private void DrawArrow(DrawingContext context, Rect box, bool up, bool hovered)
        {
            var center = box.Center;
            var half = box.Width * 0.3;
            var height = box.Height * 0.22;
            var direction = up ? -1 : 1;
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(center.X - half, center.Y - direction * height), true);
                g.LineTo(new Point(center.X + half, center.Y - direction * height));
                g.LineTo(new Point(center.X, center.Y + direction * height));
                g.EndFigure(true);
            }
            context.DrawGeometry(new SolidColorBrush(_brushes.InkColor, hovered ? 1 : IdleCableAlpha),
                null, geometry);
        }

        /// <summary>
        /// (Header − 16) / 2 centres the 16-high eye box vertically in the header band.
        /// </summary>
        private Rect EyeRect(Rect node) => new(
            node.Right - 24 * _zoom, node.Y + (_look.Header - 16) / 2 * _zoom,
            ElbowLead * _zoom, 16 * _zoom);

        /// <summary>Olho com pupila quando o nó está ligado; riscado quando não.</summary>
        private void DrawEye(DrawingContext context, Rect box, bool visible, bool hovered)
        {
            // The stroke is never thinner than 1.2, however far the view is zoomed out. When not
            // hovered its opacity is the ReadableZoom constant.
            var line = new Pen(new SolidColorBrush(_brushes.InkColor, hovered ? 1 : ReadableZoom),
                Math.Max(1.2, 1.5 * _zoom), null, PenLineCap.Round, PenLineJoin.Miter, 10);
            var center = box.Center;
            var half = box.Width * 0.42;
            var height = box.Height * 0.3;
            context.DrawEllipse(null, line, center, half, height);
            // A node that is on gets a filled pupil with radius 0.55 × the ellipse height. A node
            // that is off gets a diagonal line from lower left to upper right across the outline.
            if (visible)
                context.DrawEllipse(_brushes.Ink, null, center, height * 0.55, height * 0.55);
            else
                context.DrawLine(line, new Point(center.X - half, center.Y + height),
                    new Point(center.X + half, center.Y - height));
        }

        private void DrawProxyPorts(DrawingContext context, NodeId id, bool wiredIn, bool wiredOut)
        {
            // Proxy ports are drawn in the colour of the default port type, at 0.85 × the normal
            // radius, on port 0 of each side.
            var color = PortColor(default(PortType));
            var radius = PortRadius * _zoom * 0.85;
            if (wiredIn)
                context.DrawEllipse(new SolidColorBrush(color, 0.85), new Pen(_brushes.Ink, 1.4),
                    PortScreen(id, 0, false), radius, radius);
            if (wiredOut)
                context.DrawEllipse(new SolidColorBrush(color, 0.85), new Pen(_brushes.Ink, 1.4),
                    PortScreen(id, 0, true), radius, radius);
        }

        private void DrawPorts(DrawingContext context, AnimationProject project, NodeId id, NodeKind kind)
        {
            var graph = project.Graph;
            var inputs = NodePorts.Inputs(kind);
            var outputs = NodePorts.Outputs(kind);
            // The buffer is reused for every input because only the returned count matters, as a
            // sign that the input is wired.
            var source = new NodeId[1];
            for (var i = 0; i < inputs.Length; i++)
                DrawPort(context, PortScreen(id, i, false), inputs[i],
                    graph.InputsOf(id, i, source) > 0, id, i, false);
            // An output counts as wired when the node and port pair is in _wiredOutputs, which
            // holds whatever FillWiredOutputs last read from the graph.
            for (var i = 0; i < outputs.Length; i++)
                DrawPort(context, PortScreen(id, i, true), outputs[i],
                    _wiredOutputs.Contains((id, i)), id, i, true);
        }

        // ------------------------------------------------------------- cabos

        private void DrawPendingCable(DrawingContext context, AnimationProject project)
        {
            // Nothing is drawn unless a cable drag is in progress.
            if (_cable is not { } cable) return;
            var kind = project.Graph.KindOf(cable.Node);
            var ports = cable.FromOutput ? NodePorts.Outputs(kind) : NodePorts.Inputs(kind);
            var type = ports[cable.Port].Type;
            var from = PortScreen(cable.Node, cable.Port, cable.FromOutput);
            // The free end snaps to the candidate port's position when there is one, and otherwise
            // follows the pointer.
            var to = _snap is { } s ? PortScreen(s.Node, s.Port, s.Output) : _pointer;
            // Cada ponta do fio leva a sua direção de saída também enquanto é
            // rascunho: a tangente fica certa desde o primeiro gesto, em vez
            // de dar um salto quando o cabo passa a existir de verdade.
            var nodeDir = PortDirection(cable.Node, cable.Port, cable.FromOutput);
            // When nothing is snapped, the free end takes the direction opposite to the start
            // port's, so the curve bends back toward where it came from.
            var dragDir = _snap is { } d
                ? PortDirection(d.Node, d.Port, d.Output)
                : -nodeDir;
            // Cables are always drawn from output to input. A drag that starts at an input swaps
            // both the points and the directions so the path has the shape of the finished cable.
            if (cable.FromOutput)
                DrawCable(context, from, to, PortColor(type), 1, 3,
                    ends: new CableEnds(nodeDir, dragDir, true));
            else
                DrawCable(context, to, from, PortColor(type), 1, 3,
                    ends: new CableEnds(dragDir, nodeDir, true));
            // A snap target gets an ink ring 6 × zoom wider than the port.
            if (_snap is { } s2)
                context.DrawEllipse(null,
                    new Pen(new SolidColorBrush(_brushes.InkColor, 0.9), 2),
                    PortScreen(s2.Node, s2.Port, s2.Output),
                    (PortRadius + 6) * _zoom, (PortRadius + 6) * _zoom);
        }

        private void DrawCable(DrawingContext context, Point from, Point to, Color color,
            double alpha, double thickness, bool highlighted = false,
            CableEnds ends = default, DashStyle? dash = null)
        {
            // When highlighted, a stroke 4 thicker in the ink colour is drawn first, so the
            // coloured stroke sits on top of it like an outline.
            var geometry = CableGeometry(from, to, ends);
            if (highlighted)
                context.DrawGeometry(null,
                    CablePen(_brushes.InkColor, TrunkReach, thickness + 4),
                    geometry);
            context.DrawGeometry(null, CablePen(color, alpha, thickness, dash), geometry);
        }

        /// <summary>Caminho do cabo: cotovelos em ângulo reto ou curva Bézier.</summary>
        private static StreamGeometry CableGeometry(Point from, Point to, CableEnds ends = default)
        {
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                // The figure is neither filled nor closed: a cable is only an open stroke.
                g.BeginFigure(from, false);
                if (_rightAngles)
                    foreach (var point in Elbows(from, to, ends)[1..])
                        g.LineTo(point);
                else
                {
                    var (c1, c2) = Controls(from, to, ends);
                    g.CubicBezierTo(c1, c2, to);
                }
                g.EndFigure(false);
            }
            return geometry;
        }

        /// <summary>
        /// Pontos de controlo de um cabo: saem pela direção de cada ponta; sem
        /// direções, para a direita na saída e para a esquerda na chegada.
        /// </summary>
        private static (Point, Point) Controls(Point from, Point to, CableEnds ends = default)
        {
            // Without set directions the cable leaves to the right and arrives from the left.
            var (outward, arrival) = ends.IsSet ? (ends.From, ends.To) : (new Vector(1, 0), new Vector(-1, 0));
            // A tangente mede metade do que o cabo alcança ao longo dela, com um mínimo.
            var delta = to - from;
            var near = 48.0;
            // Each control point is placed half the projection of the cable onto that end's
            // direction away from the end, with a minimum of 48. For from (0,0), to (200,100) and
            // default directions, the control points are (100,0) and (100,100). A gap of 40 would
            // give 20, which the minimum raises to 48.
            var span0 = Math.Max(near, Math.Abs(delta.X * outward.X + delta.Y * outward.Y) * 0.5);
            var span1 = Math.Max(near, Math.Abs(delta.X * arrival.X + delta.Y * arrival.Y) * 0.5);
            return (from + outward * span0, to + arrival * span1);
        }

        /// <summary>
        /// A cable leaves its source along that output port's direction and arrives along the
        /// target input port's direction.
        /// </summary>
        private CableEnds Ends(VisualCable cable) => new(
            PortDirection(cable.From, cable.FromPort, true),
            PortDirection(cable.To, cable.ToPort, false), true);

        private void FillWiredOutputs(AnimationProject project)
        {
            // Clearing first means outputs whose edges were deleted stop counting as wired.
            _wiredOutputs.Clear();
            foreach (var edge in project.Graph.Edges)
                _wiredOutputs.Add((edge.From, edge.FromPort));
        }

        /// <summary>
        /// An expanded chevron points down and a collapsed one points right. DrawNode always passes
        /// false.
        /// </summary>
        private void DrawChevron(DrawingContext context, Rect box, bool expanded, bool hovered)
        {
            var pen = new Pen(new SolidColorBrush(_brushes.InkColor, hovered ? 1 : 0.75),
                Math.Max(1.4, 1.8 * _zoom), null, PenLineCap.Round, PenLineJoin.Round, 10);
            var center = box.Center;
            var size = box.Width * 0.28;
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                if (expanded)
                {
                    g.BeginFigure(new Point(center.X - size, center.Y - size * 0.5), false);
                    g.LineTo(new Point(center.X, center.Y + size * 0.6));
                    g.LineTo(new Point(center.X + size, center.Y - size * 0.5));
                }
                else
                {
                    g.BeginFigure(new Point(center.X - size * 0.5, center.Y - size), false);
                    g.LineTo(new Point(center.X + size * 0.6, center.Y));
                    g.LineTo(new Point(center.X - size * 0.5, center.Y + size));
                }
                g.EndFigure(false);
            }
            context.DrawGeometry(null, pen, geometry);
        }

        private void DrawCount(DrawingContext context, Point from, Point to, int count,
            Color color, double alpha, CableEnds ends)
        {
            // The count badge is skipped below zoom 0.45.
            if (_zoom < 0.45) return;
            var (c1, c2) = Controls(from, to, ends);
            // This is the cubic Bézier at t = 0.5, (P0 + 3P1 + 3P2 + P3) / 8, so the badge sits on
            // the curve's midpoint. For example, P0 (0,0), P1 (100,0), P2 (100,100), P3 (200,100)
            // gives (100,50).
            var mid = new Point((from.X + 3 * c1.X + 3 * c2.X + to.X) / 8,
                (from.Y + 3 * c1.Y + 3 * c2.Y + to.Y) / 8);
            var text = Text($"×{count}", 11 * _zoom, _brushes.BadgeColor, true);
            // The badge is padded 6 on each side and 1 above and below the text, then drawn with
            // corner radius 8.
            var rect = new Rect(mid.X - text.Width / 2 - 6,
                mid.Y - text.Height / 2 - 1, text.Width + 12, text.Height + 2);
            context.DrawRectangle(new SolidColorBrush(color, alpha), null, rect, 8, 8);
            context.DrawText(text, new Point(rect.X + 6, rect.Y + 1));
        }
    }
}
