using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    // ----- Multi-layer selection ------------------------------------------

    /// <summary>The enclosing rectangle of a box carried into sheet or layer space.</summary>
    private Box BoundsOf(Layer layer, Box box, bool toSheet)
    {
        // All four corners are carried across, because a tilted layer turns the box so any corner
        // can end up at an extreme.
        Span<Point> corners =
        [
            new(box.Left,  box.Top), new(box.Right, box.Top),
            new(box.Right, box.Bottom), new(box.Left, box.Bottom),
        ];
        // These seeds are always replaced, since the loop runs over four corners.
        float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
        foreach (var corner in corners)
        {
            var p = toSheet ? LayerToSheet(layer, corner) : SheetToLayer(layer, corner);
            left = System.Math.Min(left, (float)p.X);
            top = System.Math.Min(top, (float)p.Y);
            right = System.Math.Max(right, (float)p.X);
            bottom = System.Math.Max(bottom, (float)p.Y);
        }
        return new Box(left, top, right, bottom);
    }

    /// <summary>
    /// Re-expresses a transform given in sheet space in one layer's own
    /// coordinate space, so strokes on layers at different tilts and offsets are
    /// all carried by the same on-screen motion.
    /// </summary>
    private Matrix3x2 ToLayerSpace(Layer layer, Matrix3x2 sheet)
    {
        var toLayer = LayerMatrix(layer);
        // System.Numerics applies matrices to row vectors from left to right, so a layer point
        // goes through LayerMatrix, then the sheet motion, then back through the inverse. Swapping
        // the order would move strokes on a tilted layer along the wrong axes.
        return toLayer * sheet * Inverse(toLayer);
    }

    /// <summary>Strokes a transform produces, grouped by the layer they sit on.</summary>
    private void PreviewMulti(Matrix3x2 sheet)
    {
        // A fresh map on every call means each drag position is worked out from the untouched
        // selected strokes. It never builds on the previous preview.
        _multiPreview = new();
        foreach (var (layer, strokes) in _multi)
            _multiPreview[layer] = SelectionTools.Apply(strokes, ToLayerSpace(layer, sheet));
    }

    /// <summary>
    /// Commits the previewed transform to the document, keeping the selection on
    /// the transformed strokes rather than the originals so it can be dragged or
    /// nudged again without having to re-pick.
    /// </summary>
    private void CommitMulti()
    {
        // With no preview there is nothing to commit; a release without a drag ends here.
        if (_multiPreview is not { } preview) return;

        foreach (var (layer, mapping) in preview)
        {
            if (mapping.Count == 0) continue;
            var cel = layer.PeekCel(FrameOf(layer));
            // A layer with no cel on its current frame is skipped and keeps its old selection.
            if (cel is null) continue;

            cel.ReplaceStrokes(mapping, false);
            // The selection moves to the new strokes; the originals are no longer in the cel.
            _multi[layer] = new HashSet<Stroke>(mapping.Values);
        }

        SelectionChanged?.Invoke();
        // Cleared last so drawing goes back to the document, which now holds the result.
        _multiPreview = null;
    }

    /// <summary>Applies a transform to every stroke of every selected layer, as one edit.</summary>
    private void ApplyMulti(Matrix3x2 sheet)
    {
        if (!HasMulti) return;
        // The preview and commit sit in one group, so each call undoes as one step.
        BeginGroup();
        PreviewMulti(sheet);
        CommitMulti();
        EndGroup();
        InvalidateVisual();
    }

    private void FlipMulti(bool horizontal)
    {
        if (MultiBox() is { } box)
            ApplyMulti(SelectionTools.Flip(horizontal, box));
    }

    /// <summary>Erases every selected stroke, on every layer it sits on, as one edit.</summary>
    private void DeleteMulti()
    {
        if (!HasMulti) return;
        var selection = _multi;
        // The selection is swapped out before removal, so nothing stays selected that is no longer
        // in a cel.
        _multi = new Dictionary<Layer, HashSet<Stroke>>();

        BeginGroup();
        foreach (var (layer, strokes) in selection)
            layer.PeekCel(FrameOf(layer))?.RemoveStrokes(strokes.ToArray());
        EndGroup();

        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>Pastes every selected stroke in place, so it can be moved afterwards.</summary>
    private void DuplicateMultiInPlace()
    {
        // The pairs are copied first because the loop writes back into _multi while it runs.
        foreach (var (layer, strokes) in _multi.ToList())
        {
            var cel = layer.PeekCel(FrameOf(layer));
            if (cel is null) continue;

            var copies = strokes.Select(s => s.Derive()).ToList();
            cel.AddRange(copies);
            // The copies, not the originals, become the selection, so the drag that follows
            // carries the copies.
            _multi[layer] = new HashSet<Stroke>(copies);
        }
    }

    /// <summary>The transformed stroke for each selected one, while a transform is being dragged.</summary>
    private Dictionary<Stroke, Stroke>? MultiPreviewFor(Layer layer) =>
        _multiPreview?.GetValueOrDefault(layer);

    private bool HasMultiClipboard => _multiClipboard is { Count: > 0 };

    /// <summary>Copies the selected strokes, per layer, remembering the frame they came from.</summary>
    private void CopyMulti()
    {
        // Each set is copied to an array, so later changes to the selection leave the clipboard as
        // it was.
        _multiClipboard = _multi.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray());
        _multiClipFrame = CurrentFrame;
        // The single-layer clipboard is emptied so a paste takes these strokes.
        _strokeClipboard = null;
        _pasteCount = 0;
    }

    /// <summary>
    /// Pastes the copied strokes back onto the layers they came from. Pasting on
    /// the frame they were copied from steps each paste further along.
    /// </summary>
    private void PasteMulti()
    {
        if (Project is not { } project || _multiClipboard is not { } clipboard) return;

        // The count goes up before the multiply, so on the copy frame the first paste lands one
        // PasteStep along and the third lands three steps along. On any other frame copies land in
        // place.
        float offset = CurrentFrame != _multiClipFrame ? 0f : PasteStep * ++_pasteCount;
        var pasted = new Dictionary<Layer, HashSet<Stroke>>();

        BeginGroup();
        foreach (var (layer, strokes) in clipboard)
        {
            // Layers locked or removed from the project since the copy are passed over.
            if (layer.IsLocked || !project.Layers.Contains(layer)) continue;

            var copies = strokes.Select(s => s.Transformed(SelectionTools.Translate(offset, offset))).ToList();
            layer.Cel(FrameOf(layer)).AddRange(copies);
            pasted[layer] = new HashSet<Stroke>(copies);
        }
        EndGroup();

        Tool = ToolKind.Select;
        // _multi is assigned after ClearSelection, so whatever that clears, the pasted copies end
        // up selected.
        ClearSelection();
        _multi = pasted;
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>Copies every selected stroke one paste step along and selects the copies.</summary>
    private void DuplicateMulti()
    {
        var duplicated = new Dictionary<Layer, HashSet<Stroke>>();

        BeginGroup();
        foreach (var (layer, strokes) in _multi)
        {
            var cel = layer.PeekCel(FrameOf(layer));
            if (cel is null) continue;

            var copies = strokes.Select(s => s.Transformed(SelectionTools.Translate(PasteStep, PasteStep))).ToList();
            cel.AddRange(copies);
            duplicated[layer] = new HashSet<Stroke>(copies);
        }
        EndGroup();

        _multi = duplicated;
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    private Point SheetToScreen(Point sheet) => LayerToScreen(null, sheet);

    /// <summary>
    /// The handle under the point, with the handle above the box
    /// (8) reserved for rotation.
    /// </summary>
    private int MultiHandleAt(Point screen)
    {
        if (MultiBox() is not { } box) return -1;

        // The rotate handle sits above the top edge centre
        var top = SheetToScreen(HandleLocal(box, 1));
        // Kept 30 screen pixels above the top-centre handle, the same offset DrawMultiSelection
        // draws it at. Being in screen pixels, it sits the same distance away at any zoom.
        var rotate = new Point(top.X, top.Y - 30);
        // The rotate handle is tested before the other eight, so it wins if they overlap.
        if (Distance(rotate, screen) <= 9) return 8;

        for (int handle = 0; handle < 8; handle++)
        {
            var p = SheetToScreen(HandleLocal(box, handle));
            if (Distance(p, screen) <= 9) return handle;
        }
        return -1;
    }

    private bool InsideMulti(Point screen)
    {
        if (MultiBox() is not { } box) return false;
        var topLeft = SheetToScreen(new Point(box.Left, box.Top));
        var bottomRight = SheetToScreen(new Point(box.Right, box.Bottom));
        return screen.X >= topLeft.X && screen.X <= bottomRight.X
            && screen.Y >= topLeft.Y && screen.Y <= bottomRight.Y;
    }

    private void MultiPressed(PointerPressedEventArgs e)
    {
        var screen = e.GetPosition(this);
        var sheet = ToSheet(screen);
        var keys = e.KeyModifiers;
        bool add = keys.HasFlag(KeyModifiers.Shift);
        // With the pointer captured, moves and the release still arrive when the drag leaves the
        // control.
        e.Pointer.Capture(this);

        // An existing selection's handles are checked first, so scaling and
        // rotating work without a click first.
        if (HasMulti)
        {
            int handle = MultiHandleAt(screen);
            if (handle >= 0)
            {
                BeginMultiDrag(sheet, handle == 8 ? SelectDrag.Rotate : SelectDrag.Scale, handle);
                return;
            }
        }

        // A stroke under the cursor, whichever layer it sits on. A stroke is an
        // object, so clicking one picks it up rather than starting a rubber band.
        if (HitAnyLayer(screen) is var hit and not null)
        {
            if (add)
            {
                ToggleInMulti(hit.Value.Item1, hit.Value.Item2);
            }
            else if (!MultiContains(hit.Value.Item1, hit.Value.Item2))
            {
                _multi = new Dictionary<Layer, HashSet<Stroke>>
                {
                    [hit.Value.Item1] = [hit.Value.Item2],
                };
                SelectionChanged?.Invoke();
            }

            // Picking up a selected stroke starts moving it straight away.
            if (MultiContains(hit.Value.Item1, hit.Value.Item2))
                BeginMultiMove(sheet, keys);
            return;
        }

        // Grabbing inside an existing selection moves it.
        if (HasMulti && InsideMulti(screen))
        {
            BeginMultiMove(sheet, keys);
            return;
        }

        // Empty space: shift keeps the selection and starts a rubber band.
        if (!add) ClearMulti();
        _selectDrag = SelectDrag.Marquee;
        _marqueeStart = _marqueeEnd = sheet;
    }

    /// <summary>
    /// Picks a selection up and starts dragging it; with Alt held the strokes
    /// are duplicated in place first and the copies are dragged.
    /// </summary>
    private void BeginMultiMove(Point sheet, KeyModifiers keys)
    {
        BeginGroup();
        if (keys.HasFlag(KeyModifiers.Alt)) DuplicateMultiInPlace();
        BeginMultiDrag(sheet, SelectDrag.Move, handle: -1);
    }

    private void BeginMultiDrag(Point sheet, SelectDrag drag, int handle)
    {
        BeginGroup();
        _dragBox = MultiBox().GetValueOrDefault();
        _dragStartLocal = sheet;
        _handle = handle;
        _selectDrag = drag;
    }

    private void MultiMoved(PointerEventArgs e)
    {
        var screen = e.GetPosition(this);
        var local = ToSheet(screen);
        var keys = e.KeyModifiers;

        switch (_selectDrag)
        {
            case SelectDrag.Marquee:
                _marqueeEnd = local;
                break;

            case SelectDrag.Move:
            {
                // The offset is measured from where the drag began, not from the last move,
                // matching PreviewMulti's work from the originals.
                float dx = (float)(local.X - _dragStartLocal.X);
                float dy = (float)(local.Y - _dragStartLocal.Y);
                // Holding Shift keeps the drag to one axis.
                if (keys.HasFlag(KeyModifiers.Shift))
                {
                    // The larger component is kept; on a tie dx is dropped and the move stays
                    // vertical.
                    if (System.Math.Abs(dx) > System.Math.Abs(dy)) dy = 0; else dx = 0;
                }
                PreviewMulti(SelectionTools.Translate(dx, dy));
                break;
            }

            case SelectDrag.Scale:
                PreviewMulti(ScaleMatrix(local, keys));
                break;

            case SelectDrag.Rotate:
                PreviewMulti(RotateMatrix(local, keys));
                break;

            // With no drag under way, moving the pointer only updates the hover cursor.
            default:
                UpdateHoverCursor(screen);
                break;
        }
        InvalidateVisual();
    }

    private void MultiReleased(PointerReleasedEventArgs e)
    {
        if (_selectDrag == SelectDrag.Marquee)
        {
            // Shift-drag adds to the selection.
            FinishMultiMarquee(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        }
        else if (_selectDrag is SelectDrag.Move or SelectDrag.Scale or SelectDrag.Rotate)
        {
            CommitMulti();
        }
        EndGroup();
        _selectDrag = SelectDrag.None;
        InvalidateVisual();
    }

    /// <summary>
    /// Selects the strokes on every layer that fall in the rectangle being
    /// dragged out. A drag too small to be more than a click selects nothing.
    /// </summary>
    private void FinishMultiMarquee(bool add)
    {
        // The sheet distance is multiplied by Zoom to get screen pixels. At zoom 2 a drag of 1
        // sheet unit is 2 pixels, still a click. Both axes must be under 3, so a long, thin drag
        // still counts.
        bool isClick = System.Math.Abs(_marqueeEnd.X - _marqueeStart.X) * Zoom < 3
                    && System.Math.Abs(_marqueeEnd.Y - _marqueeStart.Y) * Zoom < 3;
        if (isClick) return;

        var box = new Box((float)System.Math.Min(_marqueeStart.X, _marqueeEnd.X),
                          (float)System.Math.Min(_marqueeStart.Y, _marqueeEnd.Y),
                          (float)System.Math.Max(_marqueeStart.X, _marqueeEnd.X),
                          (float)System.Math.Max(_marqueeStart.Y, _marqueeEnd.Y));

        // Dragging to the left, the convention across animation software, keeps
        // strokes it only grazes; dragging right selects what it fully covers.
        PickInBox(box, _marqueeEnd.X < _marqueeStart.X, add);
    }

    private bool HandleMultiKey(Key key, KeyModifiers keys)
    {
        bool ctrl = keys.HasFlag(KeyModifiers.Control);
        // Shift makes an arrow nudge 10 sheet units instead of 1.
        float step = keys.HasFlag(KeyModifiers.Shift) ? 10f : 1f;

        // Ctrl+A is handled before the multi-selection checks: it works even with
        // nothing selected yet - that is the point of it.
        if (key == Key.A && ctrl)
        {
            SelectAllInLayers();
            return true;
        }

        if (!HasMulti) return false;

        switch (key)
        {
            case Key.C when ctrl: CopyMulti(); return true;
            case Key.D when ctrl: DuplicateMulti(); return true;
            case Key.Back or Key.Delete: DeleteMulti(); return true;
            case Key.Escape:       ClearMulti(); return true;

            // Each press goes through ApplyMulti, so every nudge is its own undo step.
            case Key.Left:  ApplyMulti(SelectionTools.Translate(-step, 0)); return true;
            case Key.Right: ApplyMulti(SelectionTools.Translate(step, 0)); return true;
            case Key.Up:    ApplyMulti(SelectionTools.Translate(0, -step)); return true;
            case Key.Down:  ApplyMulti(SelectionTools.Translate(0, step)); return true;
        }
        return false;
    }

    private void DrawMultiSelection(DrawingContext context)
    {
        var blue = new SolidColorBrush(Color.Parse("#3D9BFF"));

        if (_selectDrag == SelectDrag.Marquee)
        {
            // Green marks a leftward drag, the one that also takes strokes it only grazes, in line
            // with PickInBox.
            var touching = _marqueeEnd.X < _marqueeStart.X;
            var accent = Color.Parse(touching ? "#34D399" : "#3D9BFF");
            var rect = new Rect(SheetToScreen(_marqueeStart), SheetToScreen(_marqueeEnd)).Normalize();
            context.DrawRectangle(new SolidColorBrush(accent, 0.14),
                new Pen(new SolidColorBrush(accent), 1.4, new DashStyle([5, 3], 0)), rect);
        }

        if (MultiBox() is not { } box) return;
        var measure = new Rect(SheetToScreen(new Point(box.Left, box.Top)),
                               SheetToScreen(new Point(box.Right, box.Bottom)));
        // A wide white line under the dashed blue keeps the box visible on dark and light artwork
        // alike.
        context.DrawRectangle(null, new Pen(Brushes.White, 3), measure);
        context.DrawRectangle(null, new Pen(blue, 1.4, new DashStyle([5, 3], 0)), measure);

        // The rotate handle hangs above the top edge, joined by a stem
        var topCentre = SheetToScreen(HandleLocal(box, 1));
        var rotateHandle = new Point(topCentre.X, topCentre.Y - 30);
        context.DrawLine(new Pen(blue, 1.2), topCentre, rotateHandle);
        context.DrawEllipse(new SolidColorBrush(Color.Parse("#FF8A3D")),
            new Pen(Brushes.White, 1.6), rotateHandle, 6, 6);

        var handleFill = Brushes.White;
        var handlePen = new Pen(blue, 1.6);
        for (int handle = 0; handle < 8; handle++)
        {
            // Each handle is a 9-pixel square centred on its point. The hit radius in
            // MultiHandleAt is 9, larger than the square.
            var p = SheetToScreen(HandleLocal(box, handle));
            context.DrawRectangle(handleFill, handlePen,
                new Rect(p.X - 4.5, p.Y - 4.5, 9, 9), 2, 2);
        }
    }

    public Layer? SelectionLayer => _selectionLayer;
}
