/*
 * Implements the drawing viewport's width tool, the grouping of layers nested in wrapper chains,
 * the zoom helpers and a few stroke and rest-point helpers. The width tool runs in three steps
 * that share state. A press picks a spot and starts a drag. Each move rebuilds an edited copy of
 * the stroke, which is shown through `_preview` while the cel stays unchanged. A release fits that
 * copy and writes it into the cel, then clears all of the shared fields. Wrapped layers are built
 * in two passes: `AddWrapped` leaves `EmptyItem` placeholders and records their slots, and
 * `FinishWrapped` fills each slot with its finished group.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Rendering;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Perspective;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// The drawing viewport.
/// </summary>
public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    private readonly HashSet<Stroke> _paths = [];
    private Dictionary<Stroke, HashSet<int>> _anchors = [];
    /// <summary>
    /// Keyed weakly by the snapshot array, so an entry lives only as long as that array is still
    /// referenced.
    /// </summary>
    private readonly ConditionalWeakTable<StrokeSnapshot[], ArtView> _artViews = new();
    private NodeId _reachAttach = NodeId.None;
    private Layer[] _companions = [];
    private (float Original, float Generated)[] _companionBase = [];
    private int _controllerHover = -1;
    private readonly StrokeRenderer _renderer = new() { ShowCuts = true };
    private readonly List<Point> _clicks = [];
    private readonly List<System.Numerics.Vector2> _curve = [];
    private readonly List<bool> _curveCorners = [];
    /// <summary>
    /// The budget is 128 × 1024 × 1024 = 134,217,728, evaluated as a long.
    /// </summary>
    private readonly EffectCache _effectCache = new(128L * 1024 * 1024);
    private NodeId _focusEffect = NodeId.None;
    private readonly StrokeStabilizer _stabilizer = new();
    private readonly Dictionary<int, FormattedText> _labels = [];
    private int _guideIndex = -1;
    private int _rigBitmapVersion = -1;
    private readonly List<Point> _knifePath = [];
    private readonly PerspectiveSnapper _magnet = new();
    private readonly RigManipulator _manip = new();
    private readonly List<StrokePoint> _pen = [];
    private readonly List<Stroke> _penAbsorb = [];
    private readonly PerspectiveRenderer _perspective = new();
    private int _perspectiveHandle = -1;
    private int _perspectiveHover = -1;
    private IReadOnlyList<PivotSnap> _pivotSnaps = [];
    private List<Vector2[]> _pivotGhost = [];
    private Stroke[] _retouchBefore = [];
    private readonly ConditionalWeakTable<Layer, RigOutline> _outlines = new();
    private HashSet<Stroke> _selection = [];
    private Dictionary<Layer, HashSet<Stroke>> _multi = [];
    private readonly StrokeRenderer _ghostRenderer = new();

    public double GhostOpacity { get; set; } = 1;

    private sealed record ArtView(int Key, StrokeSnapshot[] Strokes);

    /// <summary>
    /// Performs one complete rig drag from `from` to `to`, with both points given in sheet space.
    /// </summary>
    public void TourPose(Point from, Point to)
    {
        // Refreshes the deform session first, so `_deformRig` matches the current layer and frame.
        RefreshDeformSession(true);
        if (_deformRig is not { } rig || ActiveLayer is not { } layer) return;
        // If nothing lies within `TourGrabRadius` of the start point, the method returns without
        // changing anything.
        if (!rig.TryBegin(ToVector(SheetToLayer(layer, from)), TourGrabRadius)) return;
        rig.Drag(ToVector(SheetToLayer(layer, to)));
        rig.End();
        // Outside the Animate role the drag is applied but no key is recorded.
        if (_deformRole != RigRole.Animate)
        {
            InvalidateVisual();
            return;
        }
        // A key is written only if the drag actually edited the rig; the last argument is the
        // inverse of `RigHoldPose`.
        if (rig.Edited)
            layer.SetRigKey(_deformFrame, rig.ExtractPose(), Easing.EaseInOut, !RigHoldPose);
        // Refreshes the session again so that it reflects the key just written.
        RefreshDeformSession(true);
        InvalidateVisual();
    }

    private bool WidthPressed(Point screen, PointerPressedEventArgs e)
    {
        var layer = ActiveLayer;
        if (layer == null || layer.IsLocked) return false;
        // A click that is not near any editable line shows a note and declines the press.
        if (WidthSpotAt(screen) is not { } spot)
        {
            ToolNote?.Invoke("width.no.line");
            return false;
        }
        // The retouch starts before capture, so the release has a layer state to commit against.
        BeginRetouch(layer);
        _widthDrag = spot;
        _widthAtLimit = false;
        _widthEdited = null;
        e.Pointer.Capture(this);
        InvalidateVisual();
        return true;
    }

    private void WidthMoved(Point screen)
    {
        // With no drag in progress, moving only updates the hover spot.
        if (_widthDrag is not { } spot)
        {
            _widthHover = WidthSpotAt(screen);
            InvalidateVisual();
            return;
        }
        var local = ToLocal(screen, false);
        var offset = new Vector2((float)local.X, (float)local.Y) - spot.Center;
        // The width is twice the offset projected onto the stroke normal. For example, with center
        // (10,10), normal (0,1) and cursor (13,14), the offset is (3,4), its dot product with the
        // normal is 4, and the width is 8. A cursor exactly on the center clamps to 0.5.
        var width = MathF.Max(0.5f, MathF.Abs(Vector2.Dot(offset, spot.Normal)) * 2f);
        var result = WidthEdit.Apply(spot.Stroke.Snapshot(), spot.Along, width, spot.Reach);
        var style = spot.Stroke.Style;
        style = style with { Profile = StrokeProfile.None };
        _widthEdited = spot.Stroke
            .Derive(null, null, result.Size, null, null, null, null, null, null, style, null, null)
            .WithPoints(result.Points, null);
        // Re-measures the edited stroke at the same center. If the measured width differs from the
        // requested one by more than 1 (for example 6.5 measured against 8 requested), the edit is
        // at its limit, the overlay switches to `WidthLimitLine`, and a note is shown on release.
        var (measured, _, _, _) = WidthEdit.Probe(_widthEdited.Snapshot(), spot.Center);
        _widthAtLimit = MathF.Abs(measured - width) > 1f;
        _widthHover = spot with { Width = measured };
        // `_preview` maps the original stroke to the edited copy.
        _preview = new Dictionary<Stroke, Stroke> { [spot.Stroke] = _widthEdited };
        InvalidateVisual();
    }

    private void WidthReleased()
    {
        // Commits only when a drag produced an edit and the active layer has a cel at its frame; a
        // press without any move leaves `_widthEdited` null and replaces nothing.
        if (_widthDrag is { } spot && _widthEdited is { } edited
            && ActiveLayer?.PeekCel(FrameOf(ActiveLayer)) is { } cel)
        {
            var (tolerance, scale) = FitScale(Smoothing);
            // The fit tolerance is the smoothing tolerance scaled down by `WidthFitShare`.
            var finished = WidthEdit.Finish(edited, tolerance * WidthFitShare, scale);
            cel.ReplaceStrokes(new Dictionary<Stroke, Stroke> { [spot.Stroke] = finished }, false);
        }
        if (_widthAtLimit) ToolNote?.Invoke("width.limit");
        // All width state is reset even when nothing was committed, so the next move starts as
        // plain hover.
        _widthAtLimit = false;
        _widthDrag = null;
        _widthEdited = null;
        _widthHover = null;
        _preview = null;
        InvalidateVisual();
    }

    private WidthSpot? WidthSpotAt(Point screen)
    {
        if (ActiveLayer is not { } layer || ShownCel(layer) is not { } cel) return null;
        var local = ToLocal(screen, false);
        var cursor = new Vector2((float)local.X, (float)local.Y);
        var scale = ViewScale();
        WidthSpot? best = null;
        // The search radius is 10 screen pixels converted to layer units; each closer hit then
        // narrows it further.
        var bestGap = (float)(10 / scale);
        foreach (var stroke in cel.Strokes)
        {
            // Only strokes that `WidthEdit` can edit and that use the current `DrawArt` are
            // considered.
            if (!WidthEdit.CanEdit(stroke) || stroke.Art != DrawArt) continue;
            var snapshot = stroke.Snapshot();
            var (width, along, center, normal) = WidthEdit.Probe(snapshot, cursor);
            // The gap is measured from the stroke's edge, not its center line. With a width of 6
            // and a center distance of 7 the gap is 4; a cursor inside the stroke gives 0. A later
            // stroke with an equal gap replaces the earlier one.
            var gap = MathF.Max(0f, Vector2.Distance(center, cursor) - width / 2f);
            if (gap > bestGap) continue;
            var length = FillGeometry.PathLength(PathEdit.Dense(snapshot));
            bestGap = gap;
            best = new WidthSpot(stroke, along, center, normal, width,
                MathF.Max((float)(WidthReachPixels / scale), length * 0.15f));
        }
        return best;
    }

    private void DrawWidthOverlay(DrawingContext context)
    {
        if (Tool != ToolKind.Width) return;
        // While dragging, the hover spot, which holds the measured width, takes priority over the
        // spot recorded at press.
        var shown = _widthDrag.HasValue ? _widthHover ?? _widthDrag : _widthHover;
        if (shown is not { } spot) return;
        // The line crosses the stroke along its normal and spans the shown width, with a diamond
        // at each end.
        var half = spot.Normal * (spot.Width / 2f);
        var start = LocalToScreen(new Point(spot.Center.X + half.X, spot.Center.Y + half.Y));
        var end = LocalToScreen(new Point(spot.Center.X - half.X, spot.Center.Y - half.Y));
        context.DrawLine(WidthHalo, start, end);
        context.DrawLine(_widthAtLimit ? WidthLimitLine : WidthLine, start, end);
        DrawDiamond(context, start);
        DrawDiamond(context, end);
    }

    private static void DrawDiamond(DrawingContext context, Point at)
    {
        using (context.PushTransform(Matrix.CreateTranslation(at.X, at.Y)))
            context.DrawGeometry(Brushes.White, WidthLine, WidthDiamond);
    }

    /// <summary>
    /// Returns false when the layer has no wrappers, leaving the caller to add it directly.
    /// Otherwise it returns true, even for a hidden layer, because its wrapper slots have been
    /// created.
    /// </summary>
    private bool AddWrapped(List<DrawItem> items, AnimationProject project, Layer layer, ref WrapperBuild? build)
    {
        var chain = project.WrapperChainOf(layer);
        if (chain.Count == 0) return false;
        build ??= new WrapperBuild();
        var target = items;
        // Walks the chain from its last entry to its first, descending one content list per
        // wrapper.
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            if (!build.Content.TryGetValue(chain[i], out var content))
            {
                // For a wrapper not yet seen, this creates its content list and an empty source
                // list. It adds a `None` source to the parent's list so that each registered
                // source list stays index-aligned with its items. It then records the
                // placeholder's slot.
                build.Content[chain[i]] = content = [];
                build.Sources[content] = [];
                if (build.Sources.TryGetValue(target, out var sources))
                    sources.Add(NodeId.None);
                build.Slots[chain[i]] = (target, target.Count);
                target.Add(EmptyItem);
            }
            target = content;
        }
        if (!IsLayerVisible(project, layer)) return true;
        var start = target.Count;
        AddFocused(target, project, layer);
        // Every item the layer added gets the layer's node as its source, keeping that index
        // alignment.
        for (var i = start; i < target.Count; i++)
            build.Sources[target].Add(layer.Node);
        return true;
    }

    /// <summary>
    /// Must run after all layers have been added, because the placeholders hold no content until
    /// this pass.
    /// </summary>
    private void FinishWrapped(AnimationProject project, WrapperBuild build)
    {
        foreach (var (node, (list, index)) in build.Slots)
            list[index] = GroupItem(project, node, build.Content[node], build);
    }

    /// <summary>
    /// An empty wrapper yields `EmptyItem`. Effect nodes skip the visibility check; a bypassed
    /// effect or a bypassed plain wrapper becomes a group with no settings. A plain wrapper with
    /// visible mattes becomes a mask, inverted when `InvertMatte` is set.
    /// </summary>
    private DrawItem GroupItem(AnimationProject project, NodeId node, List<DrawItem> content, WrapperBuild build)
    {
        if (content.Count == 0) return EmptyItem;
        var bypassed = project.IsBypassed(node);
        if (project.IsEffect(node))
            return bypassed ? Group(content, null) : EffectGroupItem(project, node, content, build.Sources[content]);
        if (!project.Graph.HasFlag(node, NodeFlags.Visible)) return EmptyItem;
        if (bypassed) return Group(content, null);
        List<DrawItem> mattes = [];
        foreach (var matte in project.MatteLayersOf(node))
            if (matte.IsVisible) AddLive(mattes, matte);
        if (mattes.Count == 0) return Group(content, null);
        return EmptyItem with { Mask = new CanvasMask(content, mattes, project.Graph.HasFlag(node, NodeFlags.InvertMatte)) };
    }

    private static DrawItem Group(List<DrawItem> content, EffectSettings? settings)
    {
        return EmptyItem with { Effect = new CanvasEffect(content, settings, null) };
    }

    private DrawItem EffectGroupItem(AnimationProject project, NodeId node, List<DrawItem> content, List<NodeId> sources)
    {
        // Time combines the frame and the sub-frame, so frame 12 with sub-frame 0.5 gives 12.5.
        var time = CurrentFrame + (float)CurrentSubFrame;
        var settings = project.EffectAt(node, time);
        // Motion data is computed only for a blur whose mode is Motion; every other effect is a
        // plain settings group.
        if (settings.Mode != BlurMode.Motion || settings.Kind != EffectKind.Blur)
            return Group(content, settings);
        // Builds one transform per content item, paired by index with `sources`, which
        // `AddWrapped` kept aligned with the items.
        var transforms = new Matrix3x2[content.Count];
        for (var i = 0; i < transforms.Length; i++)
            transforms[i] = LayerTransform(content[i]);
        return EmptyItem with { Effect = new CanvasEffect(content, settings,
            project.MotionFor(settings, transforms, CollectionsMarshal.AsSpan(sources), time)) };
    }

    public void ZoomTo(double zoom)
        => ZoomBy(Math.Clamp(zoom, MinZoom, MaxZoom) / Zoom);

    public bool ZoomToSelection()
    {
        if (SelectionBounds is not { } box || _selectionLayer is not { } layer) return false;
        // All four corners are mapped to sheet space, so a transformed layer still gets a box that
        // encloses the whole selection.
        ReadOnlySpan<Point> corners =
        [
            LayerToSheet(layer, new Point(box.Left, box.Top)),
            LayerToSheet(layer, new Point(box.Right, box.Top)),
            LayerToSheet(layer, new Point(box.Right, box.Bottom)),
            LayerToSheet(layer, new Point(box.Left, box.Bottom)),
        ];
        var bounds = new Rect(corners[0], corners[0]);
        foreach (var corner in corners)
            bounds = bounds.Union(new Rect(corner, corner));
        var area = VisibleArea;
        // Leaves a 128-unit margin across each dimension; `Math.Max` stops a flat box from
        // dividing by zero. For example, a 1000×800 area and a 200×100 box give min(872/200,
        // 672/100) = 4.36 before clamping.
        var fit = Math.Min((area.Width - 128) / Math.Max(bounds.Width, 1),
                           (area.Height - 128) / Math.Max(bounds.Height, 1));
        Zoom = Math.Clamp(fit, MinZoom, MaxZoom);
        // Places the box's center at the center of the visible area.
        _pan = new Point(area.X + area.Width / 2 - bounds.Center.X * Zoom,
                         area.Y + area.Height / 2 - bounds.Center.Y * Zoom);
        InvalidateVisual();
        return true;
    }

    private IBrush WorkAreaBrush()
    {
        var color = AppTheme.Get("canvas.workarea");
        // The brush is reused until the theme color changes.
        if (_workArea == null || _workArea.Color != color)
            _workArea = new SolidColorBrush(color);
        return _workArea;
    }

    /// <summary>
    /// Also passes `BrushSwatchId` together with the color.
    /// </summary>
    private Stroke WithBrushColor(Stroke s)
        => s.Derive(null, BrushColor.ToUInt32(), null, null, null, null, BrushSwatchId, null, null, null, null, null);

    private Stroke WithBrushSize(Stroke s)
        => s.Derive(null, null, (float)BrushSize, null, null, null, null, null, null, null, null, null);

    private Stroke WithShapeFilled(Stroke s)
        => s.Derive(null, null, null, ShapeFilled, null, null, null, null, null, null, null, null);

    private Stroke WithShapeStroke(Stroke s)
        => s.Derive(null, null, null, null, null, ShapeStroke, null, null, null, null, null, null);

    /// <summary>
    /// Accepts a point when its distance is no greater than the best so far, so ties go to the
    /// later point. The caller's starting `bestDistance` acts as the search radius, and `hit`
    /// records whether any point fell within it.
    /// </summary>
    private void ConsiderRestPoint(Vector2 point, Vector2 cursor, ref float bestDistance, ref bool hit)
    {
        var distance = Vector2.Distance(point, cursor);
        if (distance > bestDistance) return;
        bestDistance = distance;
        hit = true;
        // Both ends of the rest bone are set to the picked point.
        _restBoneFrom = _restBoneTo = point;
    }
}
