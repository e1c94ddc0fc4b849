using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl
{
    public double AnchorTolerance
    {
        get => GetValue(AnchorToleranceProperty);
        set => SetValue(AnchorToleranceProperty, value);
    }

    /// <summary>Raised whenever the anchor selection changes.</summary>
    public event System.Action? AnchorSelectionChanged;

    public int AnchorCount => AnchorTools.Count(_anchors);

    public void AnchorSelectAll()
    {
        // Nothing is selected without a shown cel or on a locked layer.
        if (AnchorCel is not { } cel || ActiveLayer is { IsLocked: true }) return;
        _paths.Clear();
        _anchors = [];
        // Eraser strokes never get anchored.
        foreach (var stroke in cel.Strokes.Where(s => !s.IsEraser))
        {
            _paths.Add(stroke);
            _anchors[stroke] = [.. Enumerable.Range(0, stroke.Count)];
        }
        AnchorSelectionChanged?.Invoke();
        InvalidateVisual();
    }

    private bool HandleAnchorKey(Key key, KeyModifiers keys)
    {
        // Shift moves 10 units per press instead of 1.
        var step = keys.HasFlag(KeyModifiers.Shift) ? 10f : 1f;
        if (key is Key.Escape)
        {
            // Escape is only consumed when there is something to clear, so otherwise it reaches
            // other handlers.
            if (_anchors.Count == 0 && _paths.Count == 0) return false;
            ClearAnchors();
            return true;
        }
        if (key is Key.A && keys.HasFlag(KeyModifiers.Control))
        {
            AnchorSelectAll();
            return true;
        }
        // Arrows and Delete are left unhandled when no anchor is selected.
        if (AnchorCount == 0) return false;
        switch (key)
        {
            case Key.Left: ApplyAnchorEdit(AnchorTools.Move(_anchors, -step, 0)); return true;
            case Key.Right: ApplyAnchorEdit(AnchorTools.Move(_anchors, step, 0)); return true;
            // Up is negative y.
            case Key.Up: ApplyAnchorEdit(AnchorTools.Move(_anchors, 0, -step)); return true;
            case Key.Down: ApplyAnchorEdit(AnchorTools.Move(_anchors, 0, step)); return true;
            case Key.Back:
            case Key.Delete: AnchorDelete(); return true;
        }
        return false;
    }

    // ---- Drawing ----------------------------------------------------------

    private void DrawAnchors(DrawingContext context)
    {
        if (Tool != ToolKind.Anchor || IsPlaying) return;
        DrawAnchorMarquee(context);
        foreach (var stroke in _paths)
        {
            // While an edit is previewed, the moved copy is drawn. Its selection comes from the
            // live edit first and falls back to the stored selection keyed by the original stroke.
            var shown = _preview != null && _preview.TryGetValue(stroke, out var moved) ? moved : stroke;
            var selected = _anchorEdit?.Selection.GetValueOrDefault(shown)
                ?? _anchors.GetValueOrDefault(stroke);
            DrawPath(context, shown.Snapshot(), selected);
        }
        if (AnchorBox() is { } box) DrawGizmo(context, box);
    }

    private void DrawAnchorMarquee(DrawingContext context)
    {
        if (_anchorDrag != AnchorDrag.Marquee) return;
        var rect = new Avalonia.Rect(LocalToScreen(_marqueeStart), LocalToScreen(_marqueeEnd)).Normalize();
        context.DrawRectangle(new SolidColorBrush(Color.Parse("#3D9BFF"), 0.14), GizmoPen, rect);
    }

    private void DrawPath(DrawingContext context, StrokeSnapshot snapshot, HashSet<int>? selected)
    {
        var polyline = StrokeCurve.Flatten(snapshot);
        for (var i = 1; i < polyline.Length; i++)
        {
            context.DrawLine(PathPen,
                LocalToScreen(new Point(polyline[i - 1].X, polyline[i - 1].Y)),
                LocalToScreen(new Point(polyline[i].X, polyline[i].Y)));
        }
        var points = snapshot.Points;
        for (var i = 0; i < points.Length; i++)
        {
            var screen = LocalToScreen(new Point(points[i].X, points[i].Y));
            // A null selection draws every anchor unselected.
            var fill = selected?.Contains(i) == true ? AnchorFill : Brushes.White;
            // Smooth or handled points are circles; corners are squares.
            if (points[i].Smooth || points[i].Handles != null) context.DrawEllipse(fill, AnchorEdge, screen, 4.2, 4.2);
            else context.DrawRectangle(fill, AnchorEdge, new Avalonia.Rect(screen.X - 3.5, screen.Y - 3.5, 7, 7));
            if (selected?.Contains(i) == true)
            {
                DrawHandles(context, points, snapshot.Closed, i, screen);
                DrawNeighborHandles(context, points, snapshot.Closed, i);
            }
        }
    }

    /// <summary>Tips of the handles that touch the selected anchor, so its curve can be seen bending.</summary>
    private void DrawNeighborHandles(DrawingContext context, System.ReadOnlySpan<StrokePoint> pts, bool closed, int i)
    {
        var before = NeighborIndex(pts.Length, closed, i, -1);
        var after = NeighborIndex(pts.Length, closed, i, +1);
        if (before >= 0) DrawHandleTip(context, pts, closed, before, toPrevious: true);
        if (after >= 0) DrawHandleTip(context, pts, closed, after, toPrevious: false);
    }

    /// <summary>
    /// The index one step away from <paramref name="i"/>, wrapping around on a closed path of more than
    /// two points; -1 when there is no such neighbour.
    /// </summary>
    private static int NeighborIndex(int count, bool closed, int i, int step)
    {
        var index = i + step;
        if (index >= 0 && index < count) return index;
        // Wrapping needs more than two points: on a closed pair, 0 and 1 are already each other's
        // neighbours, and a count of 1 would return the anchor itself. With 5 points closed, index
        // 0 stepping -1 gives 4.
        return closed && count > 2 ? (index + count) % count : -1;
    }

    /// <summary>
    /// The manipulator: bounding box, size handles, and a rotate gizmo beyond its top edge. Only for
    /// a multi-selection, because one anchor's bounding box is just a point to grab.
    /// </summary>
    private void DrawGizmo(DrawingContext context, Box box)
    {
        var rect = new Avalonia.Rect(LocalToScreen(new Point(box.Left, box.Top)),
                                     LocalToScreen(new Point(box.Right, box.Bottom)));
        context.DrawRectangle(null, GizmoPen, rect);

        var rotate = RotateHandleScreen(box);
        context.DrawLine(AnchorEdge, LocalToScreen(HandleLocal(box, 1)), rotate);
        context.DrawEllipse(new SolidColorBrush(Color.Parse("#FF8A3D")), new Pen(Brushes.White, 1.6), rotate, 6, 6);

        for (var h = 0; h < 8; h++)
        {
            var screen = LocalToScreen(HandleLocal(box, h));
            context.DrawRectangle(Brushes.White, AnchorEdge, new Avalonia.Rect(screen.X - 4.5, screen.Y - 4.5, 9, 9), 2, 2);
        }
    }

    // ---- Anchor keys: copy / paste ----------------------------------------

    /// <summary>
    /// Ctrl+C copies the paths holding selected anchors (or every anchored path when no anchors are
    /// selected); Ctrl+V pastes the clipboard.
    /// </summary>
    private bool HandleAnchorClipboard(Key key, KeyModifiers keys)
    {
        if (!keys.HasFlag(KeyModifiers.Control)) return false;
        if (key == Key.V && HasClipboard) { PasteSelection(); return true; }
        if (key != Key.C) return false;
        // With no selected anchors, every anchored path is copied. Nothing to copy leaves the key
        // unhandled.
        var source = _anchors.Count > 0 ? [.. _anchors.Keys] : _paths.ToArray();
        if (source.Length == 0) return false;
        _strokeClipboard = source;
        // A fresh copy restarts the paste count.
        _pasteCount = 0;
        return true;
    }

    // ---- Anchor-tool input ------------------------------------------------

    /// <summary>The cel of the active layer shown on the canvas, or null without an active layer.</summary>
    private DrawingDocument? AnchorCel =>
        ActiveLayer is { } l ? ShownCel(l) : null;

    /// <summary>The overlay to draw, or to grab it by: the live edit in progress, else the selection.</summary>
    private Box? AnchorBox() =>
        AnchorCount >= 2 && ShowManipulator && ShowControls
            ? AnchorTools.Bounds(_anchorEdit?.Selection ?? _anchors)
            : null;

    /// <summary>Drops the selection and the anchored paths alike.</summary>
    public void ClearAnchors()
    {
        // Returns early so the event and the redraw fire only when something changes.
        if (_paths.Count == 0 && _anchors.Count == 0 && _anchorDrag == AnchorDrag.None) return;
        _paths.Clear();
        _anchors = [];
        _anchorEdit = null;
        _anchorDrag = AnchorDrag.None;
        AnchorSelectionChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>Drops anchored paths whose stroke has gone - deleted, cut, or undone away.</summary>
    private void PruneAnchors()
    {
        // Pruning waits while a drag is running or _applyingAnchors is set.
        if (_paths.Count == 0 || _anchorDrag != AnchorDrag.None || _applyingAnchors) return;
        var alive = AnchorCel?.Strokes.ToHashSet();
        // Without a shown cel, no anchored path can be alive.
        if (alive == null) { ClearAnchors(); return; }
        _paths.RemoveWhere(s => !alive.Contains(s));
        foreach (var s in _anchors.Keys.Where(s => !alive.Contains(s)).ToList()) _anchors.Remove(s);
        // Raised even when nothing was removed.
        AnchorSelectionChanged?.Invoke();
    }

    private Point SnapLocal(Point local)
    {
        // Snapping is done in sheet space and mapped back. An active layer is required.
        var snapped = SnapSheet(LayerToSheet(ActiveLayer!, local));
        return SheetToLayer(ActiveLayer!, snapped);
    }

    private void AnchorPressed(PointerPressedEventArgs e, Layer layer)
    {
        var screen = e.GetPosition(this);
        var local = ToLocal(screen);
        var keys = e.KeyModifiers;
        var shift = keys.HasFlag(KeyModifiers.Shift);
        var cel = layer.Cel(FrameOf(layer));
        // Reach is 8 screen pixels turned into local units: at Zoom 2 it is 4.
        var reach = (float)(8 / Zoom);

        var hit = AnchorTools.Nearest(_paths, (float)local.X, (float)local.Y, reach);
        // Captured so the drag keeps receiving moves when the pointer leaves the control.
        e.Pointer.Capture(this);

        // Unless the press lands on an anchor that is already selected, the manipulator's size and
        // rotate handles come first: a drag beginning on one is a transform, not a pick.
        if ((hit == null || !_anchors.TryGetValue(hit.Value.Stroke, out var held) || !held.Contains(hit.Value.Index))
            && AnchorHandleAt(screen) is var handle and >= 0)
        {
            // Handle 8 is the rotate gizmo; 0-7 scale.
            _anchorDrag = handle == 8 ? AnchorDrag.Rotate : AnchorDrag.Scale;
            _handle = handle;
            _dragBox = AnchorTools.Bounds(_anchors) ?? default;
            _dragStartLocal = local;
            BeginGroup();
            return;
        }

        // Then a bezier control point.
        if (HandleTipAt(screen) is { } tip)
        {
            _handleTarget = tip;
            _anchorDrag = AnchorDrag.Handle;
            BeginGroup();
            return;
        }

        if (hit != null)
        {
            // Alt picks the anchor on its own and pulls it.
            if (keys.HasFlag(KeyModifiers.Alt))
            {
                PickAnchor(hit.Value, add: false);
                _pullTarget = hit;
                _anchorStart = local;
                _anchorDrag = AnchorDrag.Pull;
                BeginGroup();
                return;
            }

            // Pressing a point that is already part of a larger selection must not collapse it:
            // the selection is kept for the drag and the press is resolved on release.
            var onHeld = _anchors.TryGetValue(hit.Value.Stroke, out var heldIndices) && heldIndices.Contains(hit.Value.Index);
            if (!shift && AnchorCount > 1 && onHeld)
            {
                // Resolved on release, so the press can still collapse to this one anchor if no
                // drag follows.
                _pendingSingle = hit;
                BeginAnchorMove(local, hit);
                return;
            }

            PickAnchor(hit.Value, shift);
            BeginAnchorMove(local, hit);
            return;
        }

        // A click on an anchored path's body selects what may be edited there.
        if (TryPickSegment(local, reach, e.ClickCount, shift)) return;

        // A stroke of the cel that is hit gets anchored: the segment under the pointer, else all its points.
        var whole = SelectionTools.HitTest(cel.Strokes, (float)local.X, (float)local.Y, reach);
        if (whole != null)
        {
            // Without Shift, the new path replaces the previous anchoring instead of joining it.
            if (!shift) ClearAnchorsKeepingDrag();
            _paths.Add(whole);
            if (AnchorTools.NearestSegment(whole, (float)local.X, (float)local.Y, reach) is { } along)
            {
                // The segment runs up to AfterIndex: it starts one anchor before.
                var start = (along.AfterIndex - 1 + whole.Count) % whole.Count;
                // On a closed path of 5 points with AfterIndex 0, start is 4 and the pair is [4,
                // 0].
                _anchors[whole] = [start, (start + 1) % whole.Count];
                AnchorSelectionChanged?.Invoke();
                BeginAnchorMove(local, (whole, start));
                return;
            }
            // No segment in reach, so every point is selected and no single anchor is grabbed.
            _anchors[whole] = [.. Enumerable.Range(0, whole.Count)];
            AnchorSelectionChanged?.Invoke();
            BeginAnchorMove(local, null);
            return;
        }

        if (!shift) ClearAnchorsKeepingDrag();
        // Empty space starts a marquee of zero size at the press point.
        _anchorDrag = AnchorDrag.Marquee;
        _marqueeStart = _marqueeEnd = local;
    }

    /// <summary>
    /// Keeps <c>_anchorDrag</c> untouched: the caller is mid-drag, setting up the next one, and a
    /// plain clear would cancel it.
    /// </summary>
    private void ClearAnchorsKeepingDrag()
    {
        _paths.Clear();
        _anchors = [];
        AnchorSelectionChanged?.Invoke();
    }

    private void PickAnchor((Stroke Stroke, int Index) hit, bool add)
    {
        // Without add, pressing an anchor that is already held keeps the selection. With add, a
        // held anchor is toggled off instead of added.
        var held = _anchors.TryGetValue(hit.Stroke, out var h) && h.Contains(hit.Index);
        if (!add && !held) ClearAnchorsKeepingDrag();
        _paths.Add(hit.Stroke);
        if (!_anchors.TryGetValue(hit.Stroke, out var set)) _anchors[hit.Stroke] = set = [];
        if (add && held) set.Remove(hit.Index); else set.Add(hit.Index);
        AnchorSelectionChanged?.Invoke();
    }

    // A click on a segment's body: clicked again, the point itself goes in at that spot;
    // once, the pair is selected for dragging without any point being added.
    private bool TryPickSegment(Point local, float reach, int clicks, bool shift)
    {
        foreach (var stroke in _paths)
        {
            if (AnchorTools.NearestSegment(stroke, (float)local.X, (float)local.Y, reach) is not { } along) continue;
            // Adding Count before the modulo keeps the index non-negative when AfterIndex is 0.
            var start = (along.AfterIndex - 1 + stroke.Count) % stroke.Count;
            // A double click inserts a point and returns without starting a drag.
            if (clicks >= 2)
            {
                ApplyAnchorEdit(AnchorTools.InsertAt(stroke, start, along.X, along.Y));
                return true;
            }
            if (!shift) ClearAnchorsKeepingDrag();
            _paths.Add(stroke);
            _anchors[stroke] = [start, (start + 1) % stroke.Count];
            AnchorSelectionChanged?.Invoke();
            BeginAnchorMove(local, (stroke, start));
            return true;
        }
        return false;
    }

    private void BeginAnchorMove(Point local, (Stroke, int)? grabbed)
    {
        _anchorDrag = AnchorDrag.Move;
        _anchorStart = local;
        _grabbed = grabbed;
        BeginGroup();
    }

    /// <summary>The vector from the anchor to the pointer, its angle snapped while Shift is held.</summary>
    private static System.Numerics.Vector2 VectorFrom(Stroke stroke, int index, Point local, KeyModifiers keys)
    {
        var anchor = stroke.Snapshot().Points[index];
        var vector = new System.Numerics.Vector2(
            (float)local.X - anchor.X,
            (float)local.Y - anchor.Y);
        return keys.HasFlag(KeyModifiers.Shift) ? SnapAngle(vector) : vector;
    }

    private (Stroke Stroke, int Index, bool Out)? HandleTipAt(Point screen)
    {
        foreach (var (stroke, indices) in _anchors)
        {
            var snap = stroke.Snapshot();
            var pts = snap.Points;
            foreach (var i in indices)
            {
                // Stored indices can outlast a stroke that has since lost points, so out-of-range
                // ones are ignored.
                if (i >= pts.Length) continue;
                var (outHandle, inHandle) = (
                    StrokeCurve.OutHandle(pts, snap.Closed, i),
                    StrokeCurve.InHandle(pts, snap.Closed, i));
                // A zero handle means there is none; testing it would grab a tip sitting on the
                // anchor itself. The out handle is tested before the in handle, each within 8
                // screen pixels.
                if (outHandle != System.Numerics.Vector2.Zero &&
                    Distance(LocalToScreen(new Point(pts[i].X + outHandle.X, pts[i].Y + outHandle.Y)),
                             screen) <= 8)
                    return (stroke, i, true);
                if (inHandle != System.Numerics.Vector2.Zero &&
                    Distance(LocalToScreen(new Point(pts[i].X + inHandle.X, pts[i].Y + inHandle.Y)),
                             screen) <= 8)
                    return (stroke, i, false);

                // The tips the neighbours show toward this anchor can be grabbed as well.
                if (NeighborIndex(pts.Length, snap.Closed, i, -1) is var before and >= 0
                    && NeighborTip(pts, snap.Closed, before, true, screen))
                    return (stroke, before, true);
                if (NeighborIndex(pts.Length, snap.Closed, i, 1) is var after and >= 0
                    && NeighborTip(pts, snap.Closed, after, false, screen))
                    return (stroke, after, false);
            }
        }
        return null;
    }

    // The manipulator handle under the pointer: 8 for the rotate gizmo, 0-7 for the size handles,
    // -1 for none.
    private int AnchorHandleAt(Point screen)
    {
        if (AnchorBox() is not { } box) return -1;
        // Rotate is tested first, so it wins where it overlaps a size handle. Every handle is hit
        // within 9 screen pixels.
        if (Distance(RotateHandleScreen(box), screen) <= 9) return 8;
        for (var h = 0; h < 8; h++)
            if (Distance(LocalToScreen(HandleLocal(box, h)), screen) <= 9) return h;
        return -1;
    }
}
