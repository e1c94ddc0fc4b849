/*
 * Turns pointer drags, commands and keys into edits of the single-layer stroke selection, and
 * draws that selection's frame. Scale and rotate drags become matrices built from the drag box,
 * the grabbed handle and the drag start point. On release, a marquee drag picks strokes and a
 * move, scale or rotate drag writes its preview into the selection cel. Edits replace strokes in
 * the cel, rebuild _selection from the new strokes and raise SelectionChanged. Most commands
 * forward to a multi-layer counterpart when multi mode or a multi selection is active.
 */
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl
{
    /// <summary>
    /// Handles 0 to 7 run around the box, so (handle + 4) % 8 is the opposite handle; that handle
    /// is the fixed anchor, or the centre when Alt is held. Even handles are corners: with Shift
    /// each axis scales freely, otherwise the pointer is projected onto the handle vector for one
    /// uniform factor. For example, h = (100, 50) and p = (150, 75) give 18750 / 12500 = 1.5.
    /// Handles 1 and 5 scale only Y, and 3 and 7 scale only X.
    /// </summary>
    private Matrix3x2 ScaleMatrix(Point local, KeyModifiers keys)
    {
        Box box = _dragBox;
        Point pivot = new(box.CenterX, box.CenterY);
        Point handle = HandleLocal(box, _handle);
        Point opposite = keys.HasFlag(KeyModifiers.Alt)
            ? pivot
            : HandleLocal(box, (_handle + 4) % 8);
        double hx = handle.X - opposite.X, hy = handle.Y - opposite.Y;
        double px = local.X - opposite.X, py = local.Y - opposite.Y;
        double sx = 1, sy = 1;
        if (_handle % 2 == 0)
        {
            if (keys.HasFlag(KeyModifiers.Shift))
            {
                sx = Ratio(px, hx);
                sy = Ratio(py, hy);
            }
            else sx = sy = (px * hx + py * hy) / System.Math.Max(0.001, hx * hx + hy * hy);
        }
        else if (_handle is 1 or 5) sy = Ratio(py, hy);
        else sx = Ratio(px, hx);
        return SelectionTools.Scale((float)sx, (float)sy, (float)opposite.X, (float)opposite.Y);
    }

    /// <summary>
    /// Returns 1 (no scale) when the handle lies within 0.001 of the anchor on that axis, which
    /// avoids a division by zero or a huge factor.
    /// </summary>
    private static double Ratio(double a, double b) => System.Math.Abs(b) < 0.001 ? 1 : a / b;

    /// <summary>
    /// The angle is how far the pointer has swept around the box centre since the drag began. With
    /// Shift it snaps to steps of PI/12 (15 degrees), so 0.3 rad / 0.2618 rounds to 1 and gives 15
    /// degrees.
    /// </summary>
    private Matrix3x2 RotateMatrix(Point local, KeyModifiers keys)
    {
        float cx = _dragBox.CenterX, cy = _dragBox.CenterY;
        double start = System.Math.Atan2(_dragStartLocal.Y - cy, _dragStartLocal.X - cx);
        double now = System.Math.Atan2(local.Y - cy, local.X - cx);
        double angle = now - start;
        if (keys.HasFlag(KeyModifiers.Shift))
            angle = System.Math.Round(angle / (System.Math.PI / 12)) * (System.Math.PI / 12);
        return SelectionTools.Rotate((float)angle, cx, cy);
    }

    /// <summary>
    /// Ends the active selection gesture: finish the marquee or commit the transform,
    /// and close the history group it ran in.
    /// </summary>
    private void SelectReleased(PointerReleasedEventArgs e)
    {
        // Multi-layer mode has its own release path, which also owns group closing.
        if (MultiMode)
        {
            MultiReleased(e);
            return;
        }
        switch (_selectDrag)
        {
            case SelectDrag.Marquee:
                FinishMarquee(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                break;
            case SelectDrag.Move or SelectDrag.Scale or SelectDrag.Rotate:
                CommitPreview();
                break;
        }
        // The history group is closed on every single-layer release, even when no drag was active.
        EndGroup();
        _selectDrag = SelectDrag.None;
        InvalidateVisual();
    }

    /// <summary>Picks the strokes caught by a drag and selects them on the active layer.</summary>
    private void FinishMarquee(bool add)
    {
        Layer? layer = ActiveLayer;
        DrawingDocument? cel = layer?.PeekCel(FrameOf(layer));
        // A drag smaller than 3 screen pixels on both axes counts as a click, so the existing
        // selection is kept. Zoom converts local distance to screen pixels.
        if (layer is null || cel is null
            || (System.Math.Abs(_marqueeEnd.X - _marqueeStart.X) * Zoom < 3
                && System.Math.Abs(_marqueeEnd.Y - _marqueeStart.Y) * Zoom < 3)) return;
        Box box = new((float)System.Math.Min(_marqueeStart.X, _marqueeEnd.X),
            (float)System.Math.Min(_marqueeStart.Y, _marqueeEnd.Y),
            (float)System.Math.Max(_marqueeStart.X, _marqueeEnd.X),
            (float)System.Math.Max(_marqueeStart.Y, _marqueeEnd.Y));
        // Dragging right-to-left passes true for the crossing flag; the drawing code also shows
        // this case in a different colour.
        var hit = SelectionTools.InBox(cel.Strokes, box, _marqueeEnd.X < _marqueeStart.X);
        // Shift extends the selection only when it already belongs to this layer; otherwise the
        // hit strokes replace it.
        SetSelection(layer, add && ReferenceEquals(_selectionLayer, layer)
            ? _selection.Concat(hit) : hit);
    }

    /// <summary>Writes a live drag's preview back into the selection cel.</summary>
    private void CommitPreview()
    {
        // The preview maps each original stroke to its transformed copy. It is written only when
        // it is non-empty and a cel exists, but it is always cleared so a later release cannot
        // apply it again.
        if (_preview is { Count: > 0 } preview && SelectionCel is { } cel)
        {
            cel.ReplaceStrokes(preview);
            _selection = [.. preview.Values];
            SelectionChanged?.Invoke();
        }
        _preview = null;
    }

    private void UpdateHoverCursor(Point screen)
    {
        if (Tool != ToolKind.Select) return;
        // -1 means no handle, and 8 is the rotate knob. When no handle is under the pointer, a
        // SizeAll cursor still shows over the selection or over any layer's stroke.
        int h = HasSelection ? HandleAt(screen) : HasMulti ? MultiHandleAt(screen) : -1;
        Cursor = new Cursor(h switch
        {
            0 or 4 => StandardCursorType.TopLeftCorner,
            2 or 6 => StandardCursorType.TopRightCorner,
            1 => StandardCursorType.TopSide,
            5 => StandardCursorType.BottomSide,
            3 => StandardCursorType.RightSide,
            7 => StandardCursorType.LeftSide,
            8 => StandardCursorType.Hand,
            _ => HasSelection && InsideSelection(screen) || HasMulti && InsideMulti(screen)
                ? StandardCursorType.SizeAll
                : HitAnyLayer(screen).HasValue
                    ? StandardCursorType.SizeAll
                    : StandardCursorType.Arrow,
        });
    }

    public void CopySelection()
    {
        if (HasMulti) { CopyMulti(); return; }
        if (!HasSelection) return;
        // Clearing the multi clipboard makes the next paste use these strokes. Resetting the count
        // makes the first paste land one step away.
        _multiClipboard = null;
        _strokeClipboard = [.. _selection];
        _pasteCount = 0;
    }

    public void PasteSelection()
    {
        if (HasMultiClipboard)
        {
            PasteMulti();
            return;
        }
        if (_strokeClipboard is not { Length: > 0 } || ActiveLayer is not { IsLocked: false } layer) return;
        // The offset grows with each paste, so the third paste of the same clipboard lands 3 *
        // PasteStep from the copied strokes.
        _pasteCount++;
        float offset = PasteStep * _pasteCount;
        List<Stroke> pasted = [.. _strokeClipboard.Select(s => s.Transformed(
            SelectionTools.Translate(offset, offset)))];
        layer.Cel(FrameOf(layer)).AddRange(pasted);
        // Switching to Select makes the pasted strokes show with handles right away.
        Tool = ToolKind.Select;
        SetSelection(layer, pasted);
    }

    public void DuplicateSelection()
    {
        if (HasMulti) { DuplicateMulti(); return; }
        if (!HasSelection || SelectionCel is not { } cel || _selectionLayer is not { } layer)
            return;
        // Copies are placed one step from their originals in the same cel and become the new
        // selection.
        List<Stroke> copies = [.. _selection.Select(s =>
            s.Transformed(SelectionTools.Translate(PasteStep, PasteStep)))];
        cel.AddRange(copies);
        SetSelection(layer, copies);
    }

    public void DeleteSelection()
    {
        if (HasMulti) { DeleteMulti(); return; }
        if (!HasSelection || SelectionCel is not { } cel) return;
        // The removal list is captured before ClearSelection, so it does not depend on what
        // clearing leaves in _selection.
        List<Stroke> dead = [.. _selection];
        ClearSelection();
        cel.RemoveStrokes(dead);
    }

    public void FlipSelection(bool horizontal)
    {
        if (HasMulti) { FlipMulti(horizontal); return; }
        if (CurrentBox() is not { } box) return;
        ApplyMatrix(SelectionTools.Flip(horizontal, box));
    }

    public void ReorderSelection(bool toFront)
    {
        if (HasSelection && SelectionCel is { } cel)
            cel.Reorder(_selection, toFront);
    }

    private void ApplyMatrix(Matrix3x2 matrix)
    {
        if (!HasSelection || SelectionCel is not { } cel) return;
        // The old-to-new map lets the cel swap strokes in place. _selection must then hold the new
        // instances, because the old ones are no longer in the cel.
        var map = SelectionTools.Apply(_selection, matrix);
        cel.ReplaceStrokes(map);
        _selection = [.. map.Values];
        SelectionChanged?.Invoke();
    }

    private void ApplyStyleToSelection(Func<Stroke, Stroke> change)
    {
        if (!HasSelection || SelectionCel is not { } cel) return;
        var map = _selection.ToDictionary(s => s, change);
        cel.ReplaceStrokes(map);
        _selection = [.. map.Values];
        SelectionChanged?.Invoke();
    }

    public bool HandleSelectionKey(Key key, KeyModifiers keys)
    {
        // Deform keys get the first chance, and the anchor tool has its own clipboard and key
        // handling. Only after those does the Select tool's handling run.
        if (HandleDeformKey(key)) return true;
        if (Tool == ToolKind.DeformAnchors)
            return HandleAnchorClipboard(key, keys) || HandleAnchorKey(key, keys);
        if (Tool != ToolKind.Select) return false;
        if (MultiMode && HandleMultiKey(key, keys)) return true;
        bool ctrl = keys.HasFlag(KeyModifiers.Control);
        // Holding Shift makes an arrow-key nudge move 10 units instead of 1.
        float step = keys.HasFlag(KeyModifiers.Shift) ? 10f : 1f;
        switch (key)
        {
            // Select-all and paste work without a selection; every key after the check below needs
            // one.
            case Key.A when ctrl:
                SelectAll();
                return true;
            case Key.V when ctrl && HasClipboard:
                PasteSelection();
                return true;
        }
        if (!HasSelection) return false;
        switch (key)
        {
            case Key.C when ctrl:
                CopySelection();
                return true;
            case Key.D when ctrl:
                DuplicateSelection();
                return true;
            case Key.Delete or Key.Back:
                DeleteSelection();
                return true;
            case Key.Escape:
                ClearSelection();
                return true;
            case Key.Left:
                ApplyMatrix(SelectionTools.Translate(-step, 0));
                return true;
            case Key.Right:
                ApplyMatrix(SelectionTools.Translate(step, 0));
                return true;
            case Key.Up:
                ApplyMatrix(SelectionTools.Translate(0, -step));
                return true;
            case Key.Down:
                ApplyMatrix(SelectionTools.Translate(0, step));
                return true;
        }
        return false;
    }

    /// <summary>Draws the marquee, the selection frame, its rotate knob and its eight handles.</summary>
    private void DrawSelection(DrawingContext context)
    {
        if (Tool != ToolKind.Select || IsPlaying) return;
        if (MultiMode)
        {
            DrawMultiSelection(context);
            return;
        }
        if (_selectDrag == SelectDrag.Marquee)
        {
            Point start = LocalToScreen(_marqueeStart);
            Point end = LocalToScreen(_marqueeEnd);
            // Green marks a crossing drag (right-to-left) and blue an enclosing drag, matching the
            // flag sent to InBox.
            Color color = Color.Parse(_marqueeEnd.X < _marqueeStart.X ? "#34D399" : "#3D9BFF");
            context.DrawRectangle(new SolidColorBrush(color, 0.14),
                new Pen(new SolidColorBrush(color), 1.4, new DashStyle([5, 3], 0)),
                new Rect(start, end).Normalize());
        }
        // The frame is drawn only while the selection belongs to the active layer.
        if (!HasSelection || !ReferenceEquals(_selectionLayer, ActiveLayer)
            || CurrentBox() is not { } box) return;
        Rect rect = new(LocalToScreen(new Point(box.Left, box.Top)),
            LocalToScreen(new Point(box.Right, box.Bottom)));
        // A wide white line under the dashed blue one keeps the frame visible on any background.
        context.DrawRectangle(null, new Pen(Brushes.White, 3), rect);
        context.DrawRectangle(null,
            new Pen(new SolidColorBrush(Color.Parse("#3D9BFF")), 1.4, new DashStyle([5, 3], 0)),
            rect);
        // The knob is joined by a line to the top-middle handle, index 1.
        Point knob = RotateHandleScreen(box);
        Point top = LocalToScreen(HandleLocal(box, 1));
        context.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#3D9BFF")), 1.2), top, knob);
        context.DrawEllipse(new SolidColorBrush(Color.Parse("#FF8A3D")), new Pen(Brushes.White, 1.6),
            knob, 6, 6);
        Pen handlePen = new(new SolidColorBrush(Color.Parse("#3D9BFF")), 1.6);
        for (int i = 0; i < 8; i++)
        {
            Point p = LocalToScreen(HandleLocal(box, i));
            // Each handle is a 9 by 9 rounded square centred on its handle point.
            context.DrawRectangle(Brushes.White, handlePen, new Rect(p.X - 4.5, p.Y - 4.5, 9, 9), 2, 2);
        }
    }
}
