/*
 * Handles pointer, key and wheel input on the canvas and draws the canvas with its overlays. A
 * press runs down a fixed priority chain (pan, overlay handles, then the active tool on the active
 * layer) and stores the winner in `_gesture`. Moves dispatch on that value, or fall back to hover
 * previews when it is None. A release clears it and finishes the gesture, and capture loss cleans
 * up instead. Move-tool path grabs, drag shapes and the click-by-click polyline and arc tools keep
 * their state in fields shared across these handlers. `Render` hands the layers' cels to a custom
 * draw operation and then paints the overlays in a fixed order.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Threading;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Raster;
using SkiaSharp;

namespace AppAnimation2d.App.Controls;

/// <summary>Draws every layer at the current frame; pen, brush and eraser edit the active layer's cel.</summary>
public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    /// <summary>Which handler took the press: the move carries it on and the release finishes it.</summary>
    private enum PointerGesture
    {
        /// <summary>
        /// One value per branch of PressGesture. None means no press is held, so moves fall through
        /// to the hover previews and a release finishes nothing.
        /// </summary>
        None, Pan, Puppet, Hud, Guide, Perspective, Camera, Controller, ImageRig, Image, Attach, Focus,
        Freehand, WholeErase, Raster, Select, Anchor, Move, Pen, Deform, Knife, DragShape, Pivot, Width,
    }

    /// <summary>
    /// Only the press sets this, and the move and capture-lost handlers read it. A release resets
    /// it to None before FinishGesture runs, so any capture loss raised after that point finds no
    /// gesture to clean up.
    /// </summary>
    private PointerGesture _gesture;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Taking keyboard focus on every press is what lets OnKeyDown receive Enter, Escape and
        // Backspace for the click-by-click tools, and the selection keys.
        Focus();
        var point = e.GetCurrentPoint(this);
        var screen = point.Position;
        var keys = e.KeyModifiers;
        // Recorded before dispatch so the brush cursor and hover overlays draw at the press point,
        // even when nothing takes the press.
        _hover = screen;
        _gesture = PressGesture(e, point, screen, keys);
        // The event is marked handled only when a gesture started; presses that nothing took stay
        // unhandled.
        if (_gesture != PointerGesture.None)
            e.Handled = true;
        InvalidateVisual();
    }

    /// <summary>Hands the press to the first thing that takes it: the view (pan), the overlays that
    /// sit over every tool (puppet marks, brush HUD, rulers, perspective, camera, rigs, image,
    /// attach points), then the active tool on the active layer.</summary>
    private PointerGesture PressGesture(PointerPressedEventArgs e, PointerPoint point, Point screen, KeyModifiers keys)
    {
        // Middle button, or left button with Meta, pans from any tool. It is checked before every
        // overlay so a pan can never start a stroke or grab a handle.
        if (point.Properties.IsMiddleButtonPressed
            || (point.Properties.IsLeftButtonPressed && keys.HasFlag(KeyModifiers.Meta)))
        {
            if (InCameraView) return PointerGesture.None;   // the sequence camera's view is fixed
            _panning = true;
            _panStart = screen;
            // The pan is stored as origin plus screen delta. For example, origin (100,50), press
            // at (200,200) and move to (230,190) give a pan of (130,40).
            _panOrigin = _pan;
            e.Pointer.Capture(this);
            return PointerGesture.Pan;
        }
        // Past this point only a left press, or one for which IsPenEraser holds, goes on; right
        // presses and other buttons start nothing.
        if (!point.Properties.IsLeftButtonPressed && !IsPenEraser(point))
            return PointerGesture.None;
        // During playback presses are ignored unless CameraDrawing is set.
        if (IsPlaying && !CameraDrawing) return PointerGesture.None;

        // The order of these checks is the priority. The first handler that returns true owns the
        // press, so a handle under the pointer wins over the tool beneath it.
        if (PuppetPressed(point)) return PointerGesture.Puppet;
        if (HudPressed(point, e)) return PointerGesture.Hud;
        if (TryBeginGuide(screen, keys, e.Pointer)) return PointerGesture.Guide;
        if (TryBeginPerspectiveHandle(screen, e.Pointer)) return PointerGesture.Perspective;
        if (CameraPressed(screen, e)) return PointerGesture.Camera;
        if (ControllerPressed(screen, e)) return PointerGesture.Controller;
        // Only ImageRig and Image take pointer capture in this method; for the other overlays this
        // method captures nothing itself.
        if (ImageRigPressed(point, keys)) { e.Pointer.Capture(this); return PointerGesture.ImageRig; }
        if (ImagePressed(screen, e)) { e.Pointer.Capture(this); return PointerGesture.Image; }
        if (AttachPressed(screen, e)) return PointerGesture.Attach;
        // A Focus-tool press that misses returns None here instead of falling through to the layer
        // tools below.
        if (Tool == ToolKind.Focus)
        {
            if (!FocusPressed(screen, e)) return PointerGesture.None;
            e.Pointer.Capture(this);
            return PointerGesture.Focus;
        }
        // Picking runs before the active-layer test, so it works with no active layer or a locked
        // one.
        if (IsPickClick(keys))
        {
            PickColorAt(screen);
            return PointerGesture.None;
        }

        // Everything below edits the active layer, so a missing or locked layer ends the press.
        if (ActiveLayer is not { } layer || layer.IsLocked) return PointerGesture.None;
        // When RasterPressed takes the press, it becomes a Raster gesture only if a raster edit
        // was left in `_raster`; otherwise the press is already done.
        if (RasterPressed(e, layer, point))
            return _raster is null ? PointerGesture.None : PointerGesture.Raster;

        // Sheet-local coordinates, computed once for the tools below that take them.
        var local = ToLocal(screen);
        switch (Tool)
        {
            case ToolKind.Brush or ToolKind.Eraser or ToolKind.Pencil:
                // The whole-stroke eraser applies unless the press satisfies IsPenEraser. Its
                // BeginGroup is closed by EndGroup on release, or by the default branch on capture
                // loss.
                if (IsWholeEraser && !IsPenEraser(point))
                {
                    BeginGroup();
                    _wholeErase = true;
                    EraseWholeAt(layer, screen);
                    e.Pointer.Capture(this);
                    return PointerGesture.WholeErase;
                }
                // Order matters: the retouch opens first, the current frame's cel is fixed as the
                // target, then magnet and freehand start. Release commits before EndRetouch.
                BeginRetouch(layer);
                _activeCel = layer.Cel(FrameOf(layer));
                BeginMagnet(point, keys);
                BeginFreehand(point);
                e.Pointer.Capture(this);
                return PointerGesture.Freehand;
            // Bucket and Picker act on the click alone and return None, so nothing is captured and
            // the release finishes nothing.
            case ToolKind.Bucket:
                BucketClick(layer, screen);
                return PointerGesture.None;
            case ToolKind.Picker:
                PickColorAt(screen);
                return PointerGesture.None;
            case ToolKind.Select:
                // Select returns a gesture without capturing the pointer here.
                SelectPressed(e, layer);
                return PointerGesture.Select;
            case ToolKind.Anchor:
                AnchorPressed(e, layer);
                e.Pointer.Capture(this);
                return PointerGesture.Anchor;
            case ToolKind.Move or ToolKind.Spacing:
                BeginGroup();
                // The click count is passed so a double-click on a pair's midpoint clears its
                // controller instead of grabbing it (see TryGrabPath).
                BeginMove(screen, layer, e.ClickCount);
                e.Pointer.Capture(this);
                return PointerGesture.Move;
            case ToolKind.Pen:
                _activeCel = layer.Cel(FrameOf(layer));
                PenPressed(local, screen, e);
                return PointerGesture.Pen;
            case ToolKind.Deform or ToolKind.Rig:
                if (!DeformPressed(e, layer)) return PointerGesture.None;
                e.Pointer.Capture(this);
                return PointerGesture.Deform;
            case ToolKind.Knife:
                KnifePressed(e, layer);
                return PointerGesture.Knife;
            case ToolKind.Line or ToolKind.Rectangle or ToolKind.Ellipse or ToolKind.Triangle
                or ToolKind.Polygon or ToolKind.Star:
                _activeCel = layer.Cel(FrameOf(layer));
                // Only the start is kept now. `_active` stays null until the first move builds a
                // preview, so a click with no drag adds nothing on release.
                _dragStart = local;
                _dragging = true;
                _active = null;
                e.Pointer.Capture(this);
                return PointerGesture.DragShape;
            case ToolKind.Polyline:
                _activeCel = layer.Cel(FrameOf(layer));
                // Polyline and Arc keep their points in `_clicks` across presses and return None,
                // so between clicks the moves go to HoverMoved for the rubber-band preview.
                PolylineClick(local, e);
                return PointerGesture.None;
            case ToolKind.Arc:
                _activeCel = layer.Cel(FrameOf(layer));
                ArcClick(local, e);
                return PointerGesture.None;
            case ToolKind.Pivot:
                PivotPressed(screen, e);
                e.Pointer.Capture(this);
                return PointerGesture.Pivot;
            case ToolKind.Width:
                if (!WidthPressed(screen, e)) return PointerGesture.None;
                e.Pointer.Capture(this);
                return PointerGesture.Width;
            default:
                // Morph, Camera (with no handle under the press) and StampPaste take no press on the sheet.
                return PointerGesture.None;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var screen = e.GetPosition(this);
        var keys = e.KeyModifiers;
        _hover = screen;
        switch (_gesture)
        {
            case PointerGesture.Pan:
                // The pan follows the pointer's offset from the press, relative to the pan at
                // press time, so repeated moves do not accumulate drift.
                _pan = new Point(_panOrigin.X + screen.X - _panStart.X, _panOrigin.Y + screen.Y - _panStart.Y);
                break;
            case PointerGesture.Hud: HudMoved(screen); break;
            case PointerGesture.Guide: UpdateGuide(screen); break;
            case PointerGesture.Perspective: DragPerspectiveHandle(screen); break;
            case PointerGesture.Camera: CameraMoved(screen); break;
            case PointerGesture.Controller: ControllerMoved(screen, keys); break;
            case PointerGesture.ImageRig: ImageRigMoved(screen); break;
            case PointerGesture.Image: ImageMoved(ToLocal(screen, false), keys); break;
            case PointerGesture.Attach: AttachMoved(screen); break;
            case PointerGesture.Focus: FocusMoved(screen); break;
            case PointerGesture.Freehand: ContinueFreehand(e); break;
            case PointerGesture.WholeErase:
                if (ActiveLayer is { } erased) EraseWholeAt(erased, screen);
                break;
            case PointerGesture.Raster: RasterMoved(e); break;
            case PointerGesture.Select: SelectMoved(e); break;
            case PointerGesture.Anchor: AnchorMoved(e); break;
            case PointerGesture.Move:
                // ContinueMove also converts this sheet point into the layer's parent space before
                // use.
                if (ActiveLayer is { } moved) ContinueMove(ToSheet(screen), moved);
                break;
            case PointerGesture.Pen: PenMoved(ToLocal(screen), keys); break;
            case PointerGesture.Deform: DeformMoved(e); break;
            case PointerGesture.Knife: KnifeMoved(screen); break;
            case PointerGesture.DragShape:
                // The preview is rebuilt from the start point on every move, so Shift, Alt or
                // Control pressed mid-drag takes effect at once.
                _active = BuildDragShape(ToLocal(screen), keys);
                break;
            case PointerGesture.Pivot: PivotMoved(screen, keys); break;
            case PointerGesture.Width: WidthMoved(screen); break;
            default:
                // With no gesture held, the tools that preview under the pointer follow it.
                HoverMoved(screen, keys);
                break;
        }
        // Redraws on every move, hover included, so the cursor and previews track the pointer.
        InvalidateVisual();
    }

    /// <summary>No press held: the tools that preview under the pointer follow it.</summary>
    private void HoverMoved(Point screen, KeyModifiers keys)
    {
        // With no active layer, neither the previews nor the hover cursor update.
        if (ActiveLayer is null) return;
        switch (Tool)
        {
            case ToolKind.Pen:
                PenMoved(ToLocal(screen), keys);
                break;
            // A polyline or arc preview appears only once its first click is placed; it runs from
            // the placed points to the pointer.
            case ToolKind.Polyline or ToolKind.Arc when _clicks.Count > 0:
                _active = BuildMultiClickPreview(ToLocal(screen), keys);
                break;
            case ToolKind.Width:
                WidthMoved(screen);
                break;
        }
        // Runs for every tool, after any preview has been rebuilt.
        UpdateHoverCursor(screen);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var gesture = _gesture;
        // The gesture is copied and reset before finishing, so any handler called during the
        // finish already sees no gesture held.
        _gesture = PointerGesture.None;
        // While set, OnPointerCaptureLost returns at once, so losing capture inside a finish
        // handler does not also run the capture-lost cleanup.
        _releasing = true;
        try
        {
            FinishGesture(gesture, e);
        }
        finally
        {
            _releasing = false;
        }
        // Capture is released only if this control holds it. Releasing it raises capture loss,
        // which finds `_gesture` already None and returns.
        if (ReferenceEquals(e.Pointer.Captured, this))
            e.Pointer.Capture(null);
        InvalidateVisual();
    }

    private void FinishGesture(PointerGesture gesture, PointerReleasedEventArgs e)
    {
        switch (gesture)
        {
            case PointerGesture.Pan: _panning = false; break;
            case PointerGesture.Hud: HudReleased(); break;
            case PointerGesture.Guide: EndGuide(); break;
            case PointerGesture.Perspective: EndPerspectiveHandle(); break;
            case PointerGesture.Camera: CameraReleased(); break;
            case PointerGesture.Controller: ControllerReleased(); break;
            case PointerGesture.ImageRig: ImageRigReleased(); break;
            case PointerGesture.Image: ImageReleased(); break;
            case PointerGesture.Attach: AttachReleased(); break;
            case PointerGesture.Focus: FocusReleased(); break;
            case PointerGesture.Freehand:
                // The stroke is committed while the retouch is still open, and only then is the
                // retouch closed.
                CommitFreehand();
                EndRetouch();
                break;
            case PointerGesture.WholeErase:
                // Clears the erase flag and closes the group that the press opened with
                // BeginGroup.
                _wholeErase = false;
                EndGroup();
                break;
            case PointerGesture.Raster: RasterReleased(); break;
            case PointerGesture.Select:
                SelectReleased(e);
                // SelectReleased runs first, then a retouch is ended.
                EndRetouch();
                break;
            case PointerGesture.Anchor: AnchorReleased(e); break;
            case PointerGesture.Move:
                // Clears the mode and key so the next BeginMove starts clean. Companions end
                // before the press's group is closed.
                _moveMode = MoveMode.None;
                _moveKey = null;
                EndCompanions();
                EndGroup();
                break;
            case PointerGesture.Pen: PenReleased(); break;
            case PointerGesture.Deform: DeformReleased(); break;
            case PointerGesture.Knife: KnifeReleased(); break;
            case PointerGesture.DragShape:
                // A shape is added only if a move built a preview, the cel was set, and the shape
                // spans more than a pixel. A plain click, or a drag under a pixel, adds nothing
                // but still clears the state.
                if (_active is { } shape && _activeCel is { } cel && IsBigEnough(shape))
                    cel.Add(Shaded(cel, shape));
                CancelShape();
                _active = null;
                _activeCel = null;
                break;
            case PointerGesture.Pivot: PivotReleased(); break;
            case PointerGesture.Width:
                WidthReleased();
                EndRetouch();
                break;
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // A release already in progress is finishing the gesture itself.
        if (_releasing) return;
        // Taken away mid-gesture (a window on top, another pointer): drop what is unfinished.
        switch (_gesture)
        {
            case PointerGesture.Pan: _panning = false; break;
            case PointerGesture.Freehand:
                // A freehand stroke is committed as far as it got rather than dropped.
                CommitFreehand();
                EndRetouch();
                break;
            case PointerGesture.Deform: DeformCaptureLost(); break;
            case PointerGesture.Knife: KnifeCancel(); break;
            case PointerGesture.DragShape: CancelShape(); break;
            case PointerGesture.Raster: RasterReleased(); break;
            case PointerGesture.None: return;
            // Every other gesture, Move and WholeErase included, only closes the group here; its
            // release handler is not called.
            default: EndGroup(); break;
        }
        // Reset so later moves go back to hover previews.
        _gesture = PointerGesture.None;
        InvalidateVisual();
    }

    /// <summary>The keys the click-by-click tools answer: Enter and Escape end the line where it
    /// is, Backspace takes back its last point, Escape drops a knife mid-drag.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already handled by the base class or a child are left alone.
        if (e.Handled) return;
        switch (e.Key)
        {
            // Cases are tested in order, so Escape during a knife drag cancels the knife before
            // the Pen and Polyline cases are reached.
            case Key.Escape when _knifeDrag:
                KnifeCancel();
                break;
            case Key.Escape or Key.Enter when Tool == ToolKind.Pen:
                EndPenWithEscape();
                break;
            // Enter finishes a polyline only with two or more points. With fewer, the guard fails
            // and the key falls to the selection keys.
            case Key.Enter when Tool == ToolKind.Polyline && _clicks.Count >= 2:
                FinishPolyline(close: false);
                break;
            case Key.Escape when Tool is ToolKind.Polyline or ToolKind.Arc && _clicks.Count > 0:
                CancelShape();
                break;
            // With PenCurvature on, Backspace removes the last curvature point; otherwise it
            // removes the pen's last point.
            case Key.Back when Tool == ToolKind.Pen && PenCurvature:
                CurvatureRemoveLast();
                break;
            case Key.Back when Tool == ToolKind.Pen:
                PenRemoveLast();
                break;
            default:
                // The selection's keys (Ctrl+A, Delete, arrows...) while the canvas has the focus.
                if (!HandleSelectionKey(e.Key, e.KeyModifiers)) return;
                break;
        }
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // The hover point is kept while a shape preview, a pan or a multi-click shape is in
        // progress, so the preview stays tied to the last pointer position.
        if (_active is not null || _panning || _clicks.Count > 0) return;
        _hover = null;
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // the sequence camera's view is fixed
        if (InCameraView) return;
        // The focus handler gets the wheel first; zoom applies only when it declines.
        if (FocusWheel(e)) { e.Handled = true; return; }
        // The sheet point under the pointer before zooming, used to re-anchor the view.
        var before = ToSheet(e.GetPosition(this));
        // Each notch multiplies or divides the zoom by 1.1, clamped to MinZoom..MaxZoom.
        Zoom = Math.Clamp(Zoom * (e.Delta.Y > 0 ? 1.1 : 1 / 1.1), MinZoom, MaxZoom);
        // keep the sheet point under the wheel where it was
        _pan = new Point(e.GetPosition(this).X - before.X * Zoom,
                         e.GetPosition(this).Y - before.Y * Zoom);
        // The pan formula implies screen = pan + sheet × Zoom. Example: pointer x 400, pan 0, zoom
        // 1 gives sheet x 400; at zoom 1.1 the pan becomes 400 − 440 = −40, which keeps sheet 400
        // under x 400.
        InvalidateVisual();
    }

    // === shapes ===

    /// <summary>What a press on the selected layer moves, in priority order: its path
    /// (whole key, one controller or one dot of spacing), else its content.</summary>
    private void BeginMove(Point screen, Layer layer, int clickCount)
    {
        // A path grab (key, controller or spacing dot) wins over moving content.
        if (TryGrabPath(screen, layer, clickCount)) return;
        _moveMode = MoveMode.Content;
        // The start is kept in parent space, next to the playhead's offset, and ContinueMove adds
        // the pointer's delta to that offset.
        _moveStart = SheetToParent(layer, ToSheet(screen));
        _moveBase = layer.OffsetAt(FrameOf(layer));
        // Companions are started here and moved by the same delta in ContinueMove.
        BeginCompanions(layer);
    }

    /// <summary>Grabs under the cursor, in this order: a key marker, the pair's
    /// own controller, then the spacing dots.</summary>
    private bool TryGrabPath(Point screen, Layer layer, int clickCount)
    {
        // Path handles can only be grabbed while the controls are shown.
        if (!ShowControls) return false;
        var keys = layer.Keys;
        var playhead = FrameOf(layer);
        var (hx, hy) = layer.OffsetAt(playhead);
        // The playhead's current position on screen, used to tell a key marker from the content
        // sitting on it.
        var here = PathScreen(layer, hx, hy);
        foreach (var key in keys)
        {
            var at = PathScreen(layer, key.X, key.Y);
            // Hit radius is 10 screen pixels.
            if (Distance(at, screen) > 10) continue;
            // A key is grabbed if it is the playhead's own key, or if it sits more than 10 px from
            // where the content is now. A different frame's marker hidden under the content is
            // skipped, so the press moves the content instead.
            if (key.Frame == playhead || Distance(at, here) > 10)
            {
                _moveMode = MoveMode.Key;
                _moveKey = key;
                return true;
            }
        }
        // One midpoint handle per consecutive pair of keys. A double-click clears that pair's
        // controller; a single press drags it. Either way the press is taken.
        for (var k = 0; k < keys.Count - 1; k++)
        {
            var (mx, my) = MotionMath.Midpoint(keys[k], keys[k + 1]);
            if (Distance(PathScreen(layer, mx, my), screen) > 10) continue;
            if (clickCount >= 2) layer.ClearControl(keys[k]);
            else { _moveMode = MoveMode.Control; _moveKey = keys[k]; }
            return true;
        }
        return TryGrabSpacingDot(screen, layer);
    }

    private bool TryGrabSpacingDot(Point screen, Layer layer)
    {
        var keys = layer.Keys;
        for (var k = 0; k < keys.Count - 1; k++)
        for (var f = keys[k].Frame + 1; f < keys[k + 1].Frame; f++)
        {
            var (x, y) = layer.OffsetAt(f);
            if (Distance(PathScreen(layer, x, y), screen) > 10) continue;
            _moveMode = MoveMode.Spacing; _moveKey = keys[k]; _spacingFrame = f;
            return true;
        }
        return false;
    }

    private void ContinueMove(Point sheet, Layer layer)
    {
        sheet = SheetToParent(layer, sheet);
        // Key, Control and Spacing modes subtract the anchor from the pointer. Content works on
        // deltas, so the anchor cancels out.
        var (ax, ay) = layer.Anchor();
        switch (_moveMode)
        {
            case MoveMode.Content:
                // Example: start (100,100), pointer (130,90) and base offset (5,5) give a key at
                // the playhead of (35,−5).
                var dx = (float)(sheet.X - _moveStart.X);
                var dy = (float)(sheet.Y - _moveStart.Y);
                layer.SetKey(FrameOf(layer), _moveBase.X + dx, _moveBase.Y + dy);
                MoveCompanions(dx, dy);
                break;
            case MoveMode.Key when _moveKey is not null:
                layer.SetKey(_moveKey.Frame, (float)sheet.X - ax, (float)sheet.Y - ay);
                break;
            case MoveMode.Control when _moveKey is not null:
            {
                var keys = layer.Keys;
                // The grabbed key is looked up again on every move. If it is gone, or is the last
                // key (which has no pair), nothing changes.
                var k = keys.ToList().IndexOf(_moveKey);
                if (k < 0 || k >= keys.Count - 1) break;
                var (cx, cy) = MotionMath.ControlForMidpoint(
                    _moveKey, keys[k + 1], (float)sheet.X - ax, (float)sheet.Y - ay);
                layer.SetControl(_moveKey, cx, cy);
                break;
            }
            case MoveMode.Spacing when _moveKey is not null:
                DragSpacing(sheet, layer, ax, ay);
                break;
        }
    }

    private void DragSpacing(Point sheet, Layer layer, float ax, float ay)
    {
        var keys = layer.Keys;
        // `a` is the key at the grabbed frame, and `b` is the first listed key with a later frame.
        // Without both, the drag does nothing.
        if (layer.KeyAt(_moveKey!.Frame) is not { } a || keys.FirstOrDefault(k => k.Frame > a.Frame) is not { } b)
            return;
        var progress = MotionMath.ProgressOnPath(a, b, (float)sheet.X - ax, (float)sheet.Y - ay);
        // The grabbed frame's time fraction within the pair: keys at 10 and 20 with frame 13 give
        // 0.3. SpacingFit.Fit receives it together with the pointer's progress along the path.
        var original = (float)(_spacingFrame - a.Frame) / (b.Frame - a.Frame);
        layer.SetCurveForBoth(a, SpacingFit.Fit(a.Curve, original, progress));
    }

    private Stroke? BuildDragShape(Point sheet, KeyModifiers keys)
    {
        // Shift constrains, Alt draws from the centre, and Control turns polygons and stars toward
        // the drag.
        var constrain = keys.HasFlag(KeyModifiers.Shift);
        var fromCenter = keys.HasFlag(KeyModifiers.Alt);
        var turn = keys.HasFlag(KeyModifiers.Control);
        var x = (float)_dragStart.X; var y = (float)_dragStart.Y;
        var x2 = (float)sheet.X; var y2 = (float)sheet.Y;
        StrokePoint[] shape;
        switch (Tool)
        {
            case ToolKind.Line:
                // the magnet may steer the line; otherwise shift constrains it
                shape = MagnetLine(_dragStart, sheet, keys)
                    ?? ShapeFactory.Line(x, y, x2, y2, constrain);
                break;
            case ToolKind.Rectangle:
                shape = ShapeFactory.Rectangle(ShapeFactory.MakeBox(x, y, x2, y2, constrain, fromCenter));
                break;
            case ToolKind.Ellipse:
                shape = ShapeFactory.Ellipse(ShapeFactory.MakeBox(x, y, x2, y2, constrain, fromCenter));
                break;
            case ToolKind.Triangle:
                shape = ShapeFactory.Triangle(ShapeFactory.MakeBox(x, y, x2, y2, constrain, fromCenter));
                break;
            case ToolKind.Polygon or ToolKind.Star:
            {
                // The drag's length is the radius.  Ctrl turns the shape toward the drag.
                var radius = MathF.Sqrt((x2 - x) * (x2 - x) + (y2 - y) * (y2 - y));
                var facing = turn ? ShapeFactory.RotationToward(x2 - x, y2 - y) : 0f;
                shape = Tool == ToolKind.Polygon
                    ? ShapeFactory.Polygon(x, y, radius, PolygonSides, facing)
                    : ShapeFactory.Star(x, y, radius, PolygonSides, facing, 0.45f);
                break;
            }
            default:
                return null;
        }

        // Every shape except Line is built as closed.
        var built = NewShapeStroke(Tool is ToolKind.Rectangle or ToolKind.Ellipse or ToolKind.Triangle or ToolKind.Polygon or ToolKind.Star);
        foreach (var point in shape) built.Add(point);
        return built;
    }

    /// <summary>True when the shape spans more than a pixel either way; a click without a drag does not.</summary>
    private static bool IsBigEnough(Stroke stroke)
    {
        // On an empty stroke the minima stay at MaxValue and the maxima at MinValue, so both spans
        // are negative and the shape counts as too small.
        var snapshot = stroke.Snapshot();
        var pts = snapshot.Points;
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var p in pts)
        {
            minX = MathF.Min(minX, p.X); maxX = MathF.Max(maxX, p.X);
            minY = MathF.Min(minY, p.Y); maxY = MathF.Max(maxY, p.Y);
        }
        // Either axis is enough: a line from (10,10) to (10.5,11.5) spans only 0.5 across but 1.5
        // down, so it is kept.
        return maxX - minX > 1f || maxY - minY > 1f;
    }

    // === tools driven by repeated clicks: polyline, arc ===

    private void PolylineClick(Point sheet, PointerPressedEventArgs e)
    {
        // The first click of a double-click has already added its point, so a double-click with
        // two or more points ends the line without adding another.
        if (_clicks.Count >= 2 && e.ClickCount >= 2)
        {
            // a double-click ends the line, left open
            FinishPolyline(close: false);
            return;
        }
        // A click within 10 screen pixels of the first point closes the shape once there are three
        // points. At zoom 2, a click 4 sheet units away is 8 px and closes it.
        if (_clicks.Count >= 3 && Distance(sheet, _clicks[0]) * Zoom <= 10) { FinishPolyline(close: true); return; }

        // Shift snaps the new point's direction from the previous point; the first point cannot
        // snap.
        var snap = e.KeyModifiers.HasFlag(KeyModifiers.Shift) && _clicks.Count > 0;
        _clicks.Add(snap ? Snap(_clicks[^1], sheet) : sheet);
        _active = BuildMultiClickPreview(sheet, e.KeyModifiers);
    }

    private void FinishPolyline(bool close)
    {
        // With fewer than two points, or no target cel, nothing is added, but the clicks are still
        // cleared.
        if (_clicks.Count >= 2 && _activeCel is not null)
        {
            var line = NewShapeStroke(close);
            foreach (var c in _clicks)
                line.Add(new StrokePoint((float)c.X, (float)c.Y, 1f, PolylineSmooth, null));
            _activeCel.Add(Shaded(_activeCel, line));
        }
        CancelShape();
    }

    private void ArcClick(Point sheet, PointerPressedEventArgs e)
    {
        // The clicks are the centre, then the radius point, then the end; the third click commits
        // the arc.
        _clicks.Add(sheet);
        if (_clicks.Count < 3) { _active = BuildMultiClickPreview(sheet, e.KeyModifiers); return; }

        // The committed arc is built from the third click's position, just as the preview was.
        var arc = BuildMultiClickPreview(sheet, e.KeyModifiers);
        if (arc is not null) _activeCel?.Add(Shaded(_activeCel, arc));
        CancelShape();
    }

    private Stroke? BuildMultiClickPreview(Point sheet, KeyModifiers keys)
    {
        var stroke = NewShapeStroke(false);
        if (Tool == ToolKind.Polyline)
        {
            foreach (var c in _clicks)
                stroke.Add(new StrokePoint((float)c.X, (float)c.Y, 1f, PolylineSmooth, null));
            var end = keys.HasFlag(KeyModifiers.Shift) && _clicks.Count > 0 ? Snap(_clicks[^1], sheet) : sheet;
            stroke.Add(new StrokePoint((float)end.X, (float)end.Y, 1f, PolylineSmooth, null));
            return stroke;
        }
        if (Tool == ToolKind.Arc && _clicks.Count >= 1)
        {
            var centre = _clicks[0];
            // With one click the preview is a line from the centre to the pointer; with two it is
            // an arc ending toward the pointer.
            var radius = _clicks.Count >= 2 ? _clicks[1] : sheet;
            foreach (var p in _clicks.Count >= 2
                ? ShapeFactory.Arc(
                    (float)centre.X, (float)centre.Y,
                    (float)radius.X, (float)radius.Y,
                    (float)sheet.X, (float)sheet.Y)
                : ShapeFactory.Line((float)centre.X, (float)centre.Y, (float)radius.X, (float)radius.Y, false))
                stroke.Add(p);
            return stroke;
        }
        // Tools other than Polyline and Arc have no multi-click preview.
        return null;
    }

    private static Point Snap(Point from, Point to)
    {
        var snapped = ShapeFactory.SnapDirection((float)from.X, (float)from.Y, (float)to.X, (float)to.Y);
        return new Point(snapped.X, snapped.Y);
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Resets every multi-click, pen and curvature field. `_preview` is cleared only when a pen
    /// base was set, and `_active` is kept while a freehand tool is current.
    /// </summary>
    private void CancelShape()
    {
        EndMagnet();
        _clicks.Clear();
        if (_penBase is not null) _preview = null;
        _penBase = null;
        _penAbsorb.Clear();
        _pen.Clear();
        _penDragging = false;
        _penGrab = PenGrab.None;
        _penClosing = false;
        _curve.Clear();
        _curveCorners.Clear();
        _dragging = false;
        if (!IsFreehandTool) _active = null;
        InvalidateVisual();
    }

    // === drawing ===

    public override void Render(DrawingContext context)
    {
        // the work area around the sheet
        context.DrawRectangle(WorkAreaBrush(), null, new Rect(Bounds.Size));

        // With no project, only the work area and the overlays below are drawn.
        if (Project is { } displayed)
        {
            // the sequence camera's view; nothing when the project has no sequence
            var sequence = CameraViewMatrix();
            // The cels go to a custom draw operation together with the view's pan, zoom, sheet
            // size and background.
            context.Custom(new CanvasDrawOperation(
                new Rect(Bounds.Size),
                BuildItems(displayed),
                _renderer,
                _pan,
                Zoom,
                displayed.Canvas.Width,
                displayed.Canvas.Height,
                SketchMode || AnimaticView ? StoryPaper : new SKColor(displayed.Canvas.Background),
                sequence,
                sequence.HasValue ? null : PerspectiveOverlay(),
                (float)GhostOpacity,
                IsPlaying || PerformanceBudget.For(displayed.PerformanceProfile).DraftEffects,
                _effectCache));

            // In the camera's view every overlay is skipped; only the brush cursor is drawn, and
            // only while drawing through the camera.
            if (sequence.HasValue)
            {
                if (CameraDrawing) DrawBrushCursor(context);
                return;
            }
        }

        // Overlays paint in this order, so each later one sits on top of the earlier ones.
        DrawSafeZone(context);
        DrawSheetLabel(context);
        DrawMotionPath(context);
        DrawSelection(context);
        DrawKnife(context);
        DrawPuppetMarks(context);
        DrawImageRig(context);
        DrawAnchors(context);
        DrawDeform(context);
        DrawController(context);
        DrawAttach(context);
        DrawPivot(context);
        DrawFocus(context);
        DrawBrushCursor(context);
        DrawHud(context);
        DrawPenOverlay(context);
        DrawPenCues(context);
        DrawEditCue(context);
        DrawWidthOverlay(context);
        DrawCurvatureOverlay(context);
        DrawImageEdit(context);
        DrawCameraOverlay(context);
        DrawCanvasOverlay(context);
        DrawPosing(context);
        DrawAgentOverlay(context);
    }

    /// <summary>The layer's motion path, with a marker per motion key and per frame
    /// in between, so the spacing shows on the canvas; with the spacing tool, a
    /// handle at each pair's midpoint.</summary>
    private void DrawMotionPath(DrawingContext context)
    {
        // Hidden during playback, when controls are off, or when the active layer has no motion.
        if (ActiveLayer is not { } layer || !layer.HasMotion || Project is null || IsPlaying || !ShowControls) return;
        var keys = layer.Keys;
        var markerBrush = new SolidColorBrush(Color.Parse("#FF8A3D"));
        var trace = new Pen(new SolidColorBrush(Color.Parse("#FF8A3D"), 0.85), 1.6, new DashStyle([5, 4], 0));
        var outline = new Pen(new SolidColorBrush(Colors.Black, 0.35), 3.4);

        // Each pair of keys is traced as 33 samples along its path (t = 0, 1/32, …, 1).
        for (var k = 0; k < keys.Count - 1; k++)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                for (var seg = 0; seg <= 32; seg++)
                {
                    var (x, y) = MotionMath.PathPoint(keys[k], keys[k + 1], seg / 32f);
                    var sheet = PathScreen(layer, x, y);
                    if (seg == 0) ctx.BeginFigure(sheet, false);
                    else ctx.LineTo(sheet);
                }
                ctx.EndFigure(false);
            }
            // The dark, wider outline goes first so the dashed trace stays readable on any
            // background.
            context.DrawGeometry(null, outline, geometry);
            context.DrawGeometry(null, trace, geometry);
        }

        // every frame's position along it — the slow-ins show as crowding, the
        // slow-outs as space apart
        var dot = Tool == ToolKind.Spacing ? 3.6 : 2.6;
        // One dot per frame from the first key's frame to the last key's frame; the dot at the
        // current frame is larger and filled white.
        for (var frame = keys[0].Frame; frame <= keys[^1].Frame; frame++)
        {
            var (x, y) = layer.OffsetAt(frame);
            var onPlayhead = frame == CurrentFrame;
            context.DrawEllipse(
                onPlayhead ? Brushes.White : new SolidColorBrush(Color.Parse("#FFD7B0")),
                new Pen(Brushes.Black, 0.8),
                PathScreen(layer, x, y),
                onPlayhead ? 5 : dot, onPlayhead ? 5 : dot);
        }

        // Key markers are drawn after the frame dots so they sit on top.
        foreach (var key in keys)
            context.DrawEllipse(markerBrush, new Pen(Brushes.White, 2), PathScreen(layer, key.X, key.Y), 7, 7);

        if (Tool != ToolKind.Spacing) return;

        // Diamond handles are drawn at the same pair midpoints that TryGrabPath tests.
        for (var k = 0; k < keys.Count - 1; k++)
        {
            var (mx, my) = MotionMath.Midpoint(keys[k], keys[k + 1]);
            var at = PathScreen(layer, mx, my);
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(new Point(at.X, at.Y - 7), true);
                ctx.LineTo(new Point(at.X + 7, at.Y));
                ctx.LineTo(new Point(at.X, at.Y + 7));
                ctx.LineTo(new Point(at.X - 7, at.Y));
                ctx.EndFigure(true);
            }
            context.DrawGeometry(new SolidColorBrush(Color.Parse("#3D9BFF")), new Pen(Brushes.White, 1.8), geometry);
        }
    }

    /// <summary>The sheet's cels, in the order they should be drawn — one per
    /// layer, bottom-most first.</summary>
    private List<DrawItem> BuildItems(AnimationProject project)
    {
        // Sketch and animatic views build their own lists.
        if (SketchMode) return BuildSketchItems();
        if (AnimaticView) return BuildAnimaticItems(project);

        // one per layer, bottom-most first, with room for the onion skins
        var items = new List<DrawItem>(project.Layers.Count * (OnionCount + 1));
        var onion = OnionCount > 0;
        WrapperBuild? wrapper = null;
        // the slot each content layer painted, for the joins pass below
        var contentRanges = new List<(int Slot, Layer Layer)>(project.Layers.Count);
        // Layers are ordered at the fractional current time, sub-frame included.
        foreach (var layer in project.LayersInDrawOrder(CurrentFrame + (float)CurrentSubFrame))
        {
            // Onion skins go in once, just before the first layer that is not a colour card. They
            // land above colour cards and below the drawing, or after everything when every layer
            // is a colour card.
            if (onion && !layer.IsColorCard) { AddOnion(items, project); onion = false; }
            AddWrapped(items, project, layer, ref wrapper);
            // Layers that are not drawn directly still pass through AddWrapped above.
            if (!project.IsDrawnDirectly(layer)) continue;
            if (!IsShown(project, layer)) continue;
            var from = items.Count;
            AddFocused(items, project, layer);
            // The slot recorded is the last item this layer added, and only if it added any.
            if (items.Count > from) contentRanges.Add((items.Count - 1, layer));
        }
        if (onion) AddOnion(items, project);
        if (wrapper is not null) FinishWrapped(project, wrapper);
        AddLiveOnTop(items);
        if (ShowsStoryGhost) AddStoryGhost(items, project);
        ApplyArtView(items);
        ApplyJoins(project, items, contentRanges);
        NoteRestPose();
        return items;
    }

    /// <summary>Whether a layer reaches the drawing: visible under the solo rule, and connected.</summary>
    private static bool IsShown(AnimationProject project, Layer layer) =>
        IsLayerVisible(project, layer) && project.IsLayerConnected(layer);

    /// <summary>
    /// While any layer is soloed, only visible solo layers are shown.
    /// </summary>
    private static bool IsLayerVisible(AnimationProject project, Layer layer) =>
        layer.IsVisible && (!project.SoloActive || layer.IsSolo);

    /// <summary>The stroke as the linked palette resolves it — the stroke itself when
    /// there is no palette.</summary>
    private static StrokeSnapshot Resolve(Palette? palette, StrokeSnapshot s) => palette?.Resolve(s) ?? s;

    /// <summary>Adds a layer's cel at `time`, appending `extra` (the stroke being
    /// drawn) or, when `preview` is given, swapping in each stroke's replacement.
    /// `deformed` turns on the puppet bend for that one frame.
    /// Skipped only when there is nothing at all to draw.</summary>
    private static void AddCel(
        ICollection<DrawItem> items, Layer layer, float time, Stroke? extra, SKColor? tint,
        IReadOnlyDictionary<Stroke, Stroke>? preview = null, MorphOptions? morphPreview = null,
        bool deformed = false)
    {
        // The small epsilon absorbs float error: a time of 4.99996 floors to cel 5, not 4.
        var cel = (int)MathF.Floor(time + 1E-4f);
        var document = layer.PeekCel(cel);
        // the palette's assigned colour in place of each stroke's own
        var palette = layer.LinkedPalette;
        // Without a preview, the layer's own snapshot at this time is used. With one, the cel's
        // strokes are taken directly, each swapped for its live replacement where one exists.
        var strokes = preview is null
            ? layer.Snapshot(time, deformed)
            : document.Strokes.Select(s =>
                Resolve(palette, (preview.TryGetValue(s, out var live) ? live : s).Snapshot())).ToArray();
        // The stroke being drawn is appended after the cel's strokes and resolved through the same
        // palette.
        if (extra is not null) strokes = [.. strokes, Resolve(palette, extra.Snapshot())];
        // A morph preview fills in only when the cel has no strokes.
        if (morphPreview is not null && strokes.Length == 0)
            if (layer.MorphPreview(cel, morphPreview) is { } built) strokes = built;
        var transform = layer.TotalTransformAt(time);
        // the picture and the card only when untinted
        var image = tint is null ? layer.Image : null;
        var card = tint is null ? layer.Card : 0u; // 0 = no colour card
        // a raster drawing's own pixels, when the cel holds them
        var pixels = layer.IsRaster ? (layer.PeekRaster(cel) is { HasPixels: true } sheet ? sheet : null) : null;
        // Items with no strokes, picture, card or raster pixels are left out.
        if (strokes.Length > 0 || image is not null || card != 0 || pixels is not null)
            items.Add(new DrawItem(strokes, tint, transform, layer.OpacityAt(time), image, card, pixels));
    }

    // === brush cursor ===

    /// <summary>A circle that shows the current brush size, outlined white and
    /// black for contrast.</summary>
    private void DrawBrushCursor(DrawingContext context)
    {
        if (_hover is not { } at || _panning || IsPlaying || !IsFreehandTool) return;
        // Half the brush size in screen scale, never under 2 px: size 10 at scale 3 gives a radius
        // of 15.
        var radius = Math.Max(FreehandSize * ViewScale() / 2, 2);
        context.DrawEllipse(null, new Pen(Brushes.White, 2.5), at, radius, radius);
        context.DrawEllipse(null, new Pen(Brushes.Black, 1.0), at, radius, radius);
    }

    public bool PenCurvature
    {
        get => GetValue(PenCurvatureProperty);
        set => SetValue(PenCurvatureProperty, value);
    }

    /// <summary>Click, click, and clicking near the first point closes it.</summary>
    private void CurvaturePressed(Point local, Point screen, PointerPressedEventArgs e)
    {
        // A double-click ends an open curve once two points exist.
        if (e.ClickCount >= 2 && _curve.Count >= 2) { FinishCurvature(false); return; }
        // A click within 10 screen pixels of the first point closes the curve once three points
        // exist.
        if (_curve.Count >= 3 && Distance(LocalToScreen(ToPoint(_curve[0])), screen) <= 10) { FinishCurvature(true); return; }
        // Alt on a point toggles it between smooth and corner
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && CurvePointAt(screen) is { } corner)
        {
            // `_curveCorners` runs parallel to `_curve`, one flag per point, so the toggle updates
            // the point's own flag.
            _curveCorners[corner] = !_curveCorners[corner];
            SetCurvaturePreview(local, e.KeyModifiers);
            return;
        }
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && _curve.Count > 0) local = Snap(ToPoint(_curve[^1]), local);
        // Each new point is added as smooth, keeping the two lists the same length.
        _curve.Add(new Vector2((float)local.X, (float)local.Y));
        _curveCorners.Add(false);
        SetCurvaturePreview(null, e.KeyModifiers);
    }
}
