using System;
using System.Collections.Generic;
using System.Numerics;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Rendering;
using SkiaSharp;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl
{
    // Drags the anchor selection: every move rebuilds the edit from where the drag began.
    private void AnchorMoved(PointerEventArgs e)
    {
        Point position = e.GetPosition(this);
        Point local = ToLocal(position);
        KeyModifiers keys = e.KeyModifiers;
        switch (_anchorDrag)
        {
            case AnchorDrag.Marquee:
                _marqueeEnd = local;
                break;
            case AnchorDrag.Move:
                // A click, not a drag, changes no bend — and snapping would recut one to the grid.
                if (_anchorEdit is not null || Distance(local, _anchorStart) * Zoom >= 3)
                {
                    (float dx, float dy) = MoveDelta(local, keys);
                    // Once an edit exists, the 3-pixel threshold no longer gates, so dragging back
                    // to the start still updates the preview to a near-zero move.
                    SetAnchorEdit(AnchorTools.Move(_anchors, dx, dy));
                }
                break;
            case AnchorDrag.Scale:
                SetAnchorEdit(AnchorTools.Transform(_anchors, ScaleMatrix(local, keys)));
                break;
            case AnchorDrag.Rotate:
                SetAnchorEdit(AnchorTools.Transform(_anchors, RotateMatrix(local, keys)));
                break;
            case AnchorDrag.Handle:
                if (_handleTarget is var (stroke, index, outgoing))
                {
                    Vector2 handle = VectorFrom(stroke, index, local, keys);
                    AnchorEdit grown = AnchorTools.SetHandle(stroke, index, outgoing, handle,
                        keys.HasFlag(KeyModifiers.Alt) ? HandleMode.Free : null);
                    // SetHandle hands back a new stroke, so the anchor selection keyed by the old
                    // stroke is copied onto it. Without this the selected anchors would drop out
                    // after the drag. The copy keeps the two edits from sharing one set.
                    if (_anchors.TryGetValue(stroke, out HashSet<int> mine)
                        && grown.Replaced.TryGetValue(stroke, out Stroke made))
                    {
                        grown.Selection[made] = new HashSet<int>(mine);
                    }
                    SetAnchorEdit(grown);
                }
                break;
            case AnchorDrag.Pull:
                if (_pullTarget is var (path, anchor))
                {
                    Vector2 handle = VectorFrom(path, anchor, local, keys);
                    // A pull under 3 screen pixels makes no edit, so on release _anchorEdit is
                    // still null and the click falls through to toggling smooth and corner.
                    if (handle.Length() * Zoom > 3) SetAnchorEdit(AnchorTools.PullHandles(path, anchor, handle));
                }
                break;
        }
        InvalidateVisual();
    }

    private (float Dx, float Dy) MoveDelta(Point local, KeyModifiers keys)
    {
        // The delta is taken from where the drag began, not from the last move, so each move
        // builds the whole edit afresh and nothing accumulates.
        double dx = local.X - _anchorStart.X;
        double dy = local.Y - _anchorStart.Y;
        // The grabbed bend, not the cursor, lands on the snap — so the selection moves by
        // exactly what puts that point where one click would put it.
        if (_grabbed is var (path, anchor))
        {
            var points = path.Snapshot().Points;
            // An index past the path's points falls back to the raw cursor delta.
            if (anchor < points.Length)
            {
                Point wanted = SnapLocal(new Point(points[anchor].X + dx, points[anchor].Y + dy));
                dx = wanted.X - points[anchor].X;
                dy = wanted.Y - points[anchor].Y;
            }
        }
        // Shift keeps only the larger axis, applied after snapping. For example, (5, -2) becomes
        // (5, 0). A tie zeroes dx.
        if (keys.HasFlag(KeyModifiers.Shift)) { if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0; }
        return ((float)dx, (float)dy);
    }

    /// <summary>Shows what the drag would leave behind; the real edit waits until the mouse lets go.</summary>
    private void SetAnchorEdit(AnchorEdit edit)
    {
        _anchorEdit = edit;
        // An edit that replaces nothing clears the preview, so the document shows as it is.
        _preview = edit.Replaced.Count > 0 ? edit.Replaced : null;
    }

    private void AnchorReleased(PointerReleasedEventArgs e)
    {
        AnchorDrag drag = _anchorDrag;
        _anchorDrag = AnchorDrag.None;
        // Branch order matters: a marquee finishes first, then a real edit, then a pull click
        // toggles, and only then a pending single click narrows the selection.
        if (drag == AnchorDrag.Marquee) { FinishAnchorMarquee(e.KeyModifiers.HasFlag(KeyModifiers.Shift)); }
        else if (_anchorEdit is { } edit)
        {
            _preview = null;
            ApplyAnchorEdit(edit);
        }
        else if (_pullTarget is var (path, anchor))
        {
            // A click, not a drag, toggles the anchor between smooth and corner.
            ApplyAnchorEdit(AnchorTools.ToggleSmooth(new Dictionary<Stroke, HashSet<int>> { [path] = new() { anchor } }));
        }
        else if (_pendingSingle is var (keep, where))
        {
            _anchors = new Dictionary<Stroke, HashSet<int>> { [keep] = new() { where } };
            AnchorSelectionChanged?.Invoke();
        }

        // Every release clears all drag state, whichever branch ran, so the next press starts with
        // none.
        _pendingSingle = null;
        _pullTarget = null;
        _handleTarget = null;
        _preview = null;
        _anchorEdit = null;
        _grabbed = null;
        EndGroup();
        InvalidateVisual();
    }

    private void FinishAnchorMarquee(bool add)
    {
        DrawingDocument? cel = AnchorCel;
        if (cel is null) return;
        // A click or a shake selects nothing — it must not throw the selection away.
        if (Math.Abs(_marqueeEnd.X - _marqueeStart.X) * Zoom < 3 && Math.Abs(_marqueeEnd.Y - _marqueeStart.Y) * Zoom < 3) return;

        // The box is built from min and max, so a marquee dragged up or to the left selects the
        // same as one dragged down-right.
        var box = new Box((float)Math.Min(_marqueeStart.X, _marqueeEnd.X), (float)Math.Min(_marqueeStart.Y, _marqueeEnd.Y),
                          (float)Math.Max(_marqueeStart.X, _marqueeEnd.X), (float)Math.Max(_marqueeStart.Y, _marqueeEnd.Y));
        // Without Shift the marquee replaces the selection; with it, the marquee adds.
        if (!add) ClearAnchorsKeepingDrag();
        foreach ((Stroke stroke, HashSet<int> indices) in AnchorTools.InBox(cel.Strokes, box))
        {
            _paths.Add(stroke);
            // A stroke not yet selected gets its own set before its indices are merged in.
            if (!_anchors.TryGetValue(stroke, out HashSet<int>? mine)) _anchors[stroke] = mine = new HashSet<int>();
            mine.UnionWith(indices);
        }
        AnchorSelectionChanged?.Invoke();
    }

    private void ApplyAnchorEdit(AnchorEdit edit)
    {
        DrawingDocument? cel = AnchorCel;
        if (cel is null || Project is null || ActiveLayer is { IsLocked: true }) return;

        // Replacing and removing write one undo step.
        _applyingAnchors = true;
        using (Project.History.Group())
        {
            // Replacements are written before removals, inside one history group.
            if (edit.Replaced.Count > 0) cel.ReplaceStrokes(edit.Replaced);
            if (edit.Removed.Count > 0) cel.RemoveStrokes(edit.Removed);
        }
        _applyingAnchors = false;

        // Only strokes already in _paths are swapped for their replacements, so the path set keeps
        // pointing at strokes that are in the cel.
        foreach ((Stroke old, Stroke made) in edit.Replaced)
        {
            if (_paths.Remove(old)) _paths.Add(made);
        }
        foreach (Stroke path in edit.Removed)
        {
            _paths.Remove(path);
        }
        // An empty selection gets a fresh dictionary rather than the edit's.
        _anchors = edit.Selection.Count > 0
            ? edit.Selection
            : new Dictionary<Stroke, HashSet<int>>();
        AnchorSelectionChanged?.Invoke();
        InvalidateVisual();
    }

    public int HiddenArts
    {
        get => GetValue(HiddenArtsProperty);
        set => SetValue(HiddenArtsProperty, value);
    }

    public bool DimOtherArts
    {
        get => GetValue(DimOtherArtsProperty);
        set => SetValue(DimOtherArtsProperty, value);
    }

    /// <summary>A key of what the view changes about the arts, so a cached view is reused while it holds.</summary>
    private int ArtViewKey => HiddenArts | (DimOtherArts ? (1 << 8) | ((int)DrawArt << 9) : 0);

    /// <summary>Dims and hides arts in the drawn items (README #7.5, #7.7).</summary>
    private void ApplyArtView(List<DrawItem> items)
    {
        // Bits 0-7 are the hidden arts, bit 8 is dimming, and DrawArt sits from bit 9 only while
        // dimming. For example, hidden 0b101 with dimming and DrawArt 2 gives 5 | 256 | 1024 =
        // 1285. A key of 0 hides and dims nothing, so items pass through untouched.
        int key = ArtViewKey;
        if (key == 0) return;

        for (int i = 0; i < items.Count; i++)
        {
            DrawItem item = items[i];
            // A mask or an effect wraps a whole layer, so its art is not one the view can change.
            if (item.Mask != null || item.Effect != null || item.Strokes.Length == 0) continue;

            // A cached view counts only under the same key; a changed key recomputes and
            // overwrites the entry.
            StrokeSnapshot[] viewed = _artViews.TryGetValue(item.Strokes, out ArtView cached) && cached.Key == key
                ? cached.Strokes
                : Viewed(item.Strokes, key);
            // This is a reference comparison: an unchanged array leaves the item as it was.
            if (viewed != item.Strokes) items[i] = item with { Strokes = viewed };
        }
    }

    private StrokeSnapshot[] Viewed(StrokeSnapshot[] strokes, int key)
    {
        var kept = new List<StrokeSnapshot>(strokes.Length);
        foreach (StrokeSnapshot stroke in strokes)
        {
            if ((HiddenArts & (1 << (int)stroke.Art)) != 0) continue;
            kept.Add(DimOtherArts && stroke.Art != DrawArt ? Faded(stroke) : stroke);
        }

        // The source array comes back as is only when nothing was hidden and nothing is dimmed,
        // which lets the reference test in ApplyArtView skip rewriting the item. While dimming,
        // this is always a new array.
        StrokeSnapshot[] viewed = kept.Count == strokes.Length && !DimOtherArts ? strokes : kept.ToArray();
        // The source array is the cache key.
        _artViews.AddOrUpdate(strokes, new ArtView(key, viewed));
        return viewed;
    }

    private static StrokeSnapshot Faded(StrokeSnapshot stroke) => stroke with
    {
        Color = Fade(stroke.Color),
        FillColor = stroke.FillColor == 0 ? 0u : Fade(stroke.FillColor),
    };

    /// <summary>Scales a color's alpha by the dim factor, keeping its hue.</summary>
    private static uint Fade(uint argb) => (argb & 0xFFFFFFu)
        | ((uint)(((argb >> KnifeTrail) & 0xFFu) * DimAlpha) << KnifeTrail);

    public NodeId ActiveAttach
    {
        get => GetValue(ActiveAttachProperty);
        set => SetValue(ActiveAttachProperty, value);
    }

    /// <summary>Starts reaching with the attach the controller feeds, remembering how far the press is from its end.</summary>
    private bool BeginReach(AnimationProject project, NodeId controller, Point screen)
    {
        var attach = new NodeId[1];
        // Only the first input on port 0 is read; if that is not an attach, no reach starts.
        if (project.Graph.InputsOf(controller, 0, attach) == 0 || !project.IsAttach(attach[0])) return false;
        _reachAttach = attach[0];
        _reachFlipped = false;
        Vector2 end = Vector2.Transform(project.AttachOf(_reachAttach).Anchor.Rest,
            project.AttachMatrixAt(_reachAttach, CurrentFrame));
        // The offset keeps the bone's end from jumping to the cursor on the first move.
        _reachOffset = end - ToVector(ToSheet(screen));
        return true;
    }

    private void ReachMoved(AnimationProject project, Point screen, KeyModifiers keys)
    {
        // Flip is passed only on the move where Shift's state differs from the remembered one, so
        // pressing Shift flips once and releasing it flips back, instead of flipping on every move
        // while held.
        bool flip = keys.HasFlag(KeyModifiers.Shift) != _reachFlipped;
        if (flip) _reachFlipped = !_reachFlipped;
        project.ReachAttach(_reachAttach, ToVector(ToSheet(screen)) + _reachOffset, CurrentFrame, flip);
        InvalidateVisual();
    }

    /// <summary>The active attach while it still is one in the project (README #14.1) — none otherwise, so a
    /// stale selection cannot offer a handle the canvas would ignore.</summary>
    private NodeId LiveAttach
    {
        get
        {
            AnimationProject? project = Project;
            return project is not null && project.IsAttach(ActiveAttach) ? ActiveAttach : NodeId.None;
        }
    }

    /// <summary>The layer a bone's first arm belongs to — the one a reach or a bend works on.</summary>
    private static Layer? AttachArm(AnimationProject project, NodeId attach)
    {
        var arm = new NodeId[1];
        // The arm is the first input on port 0; with no input there is no arm and no handle.
        return project.Graph.InputsOf(attach, 0, arm) > 0 ? project.OwnerLayerOf(arm[0]) : null;
    }

    /// <summary>Where a bone's rest end is on the sheet, under the arm's motion now.</summary>
    private Point AttachScreen(AnimationProject project, NodeId attach)
    {
        System.Numerics.Vector2 sheet = System.Numerics.Vector2.Transform(
            project.AttachOf(attach).Anchor.Rest, project.AttachMatrixAt(attach, CurrentFrame));
        return new Point(_pan.X + sheet.X * Zoom, _pan.Y + sheet.Y * Zoom);
    }

    /// <summary>The handle a bone's joint is dragged by (README #14.3), shown only for a live attach with an arm.</summary>
    private void DrawAttach(DrawingContext context)
    {
        NodeId attach = LiveAttach;
        if (attach.IsNone || Project is not { } project || AttachArm(project, attach) is null) return;
        Point anchor = AttachScreen(project, attach);
        context.DrawEllipse(null, AttachShadow, anchor, 7, 7);
        context.DrawEllipse(AttachFill, AttachRing, anchor, 7, 7);
    }

    /// <summary>Grabbing the joint, so the move is ONE undo step (README #14.2). True when the
    /// press began a drag.</summary>
    private bool AttachPressed(Point screen, PointerPressedEventArgs e)
    {
        NodeId attach = LiveAttach;
        if (attach.IsNone || Project is not { } project || AttachArm(project, attach) is null) return false;
        // The hit radius is 11 screen pixels, wider than the 7-pixel handle drawn, so the handle
        // is easier to grab.
        if (Distance(AttachScreen(project, attach), screen) > 11) return false;
        // This opens the group that AttachReleased closes, so every SetAttach during the drag
        // undoes together.
        BeginGroup();
        _attachDragging = true;
        e.Pointer.Capture(this);
        return true;
    }

    /// <summary>Moves the joint's rest position under the pointer, through the arm's current shape (README #14.3).</summary>
    private void AttachMoved(Point screen)
    {
        NodeId attach = LiveAttach;
        if (!_attachDragging || attach.IsNone || Project is not { } project
            || AttachArm(project, attach) is not { } arm) return;
        AttachSettings settings = project.AttachOf(attach);
        Matrix3x2 frame = settings.Shape(arm.AttachAt(CurrentFrame, settings.Anchor)).FromRest;
        // The point goes screen to sheet to layer, then through the inverse of the arm's current
        // shape. The joint stays under the pointer in today's pose but is stored in rest
        // coordinates.
        System.Numerics.Vector2 rest = System.Numerics.Vector2.Transform(ToVector(SheetToLayer(arm, ToSheet(screen))), Inverse(frame));
        project.SetAttach(attach, settings with { X = rest.X, Y = rest.Y }, "attach.anchor");
        InvalidateVisual();
    }

    private void AttachReleased()
    {
        if (!_attachDragging) return;
        _attachDragging = false;
        EndGroup();
        InvalidateVisual();
    }

    public event Action<double>? PencilSizeRequested;

    private bool HudPressed(PointerPoint point, PointerPressedEventArgs e)
    {
        KeyModifiers keys = e.KeyModifiers;
        if (!point.Properties.IsLeftButtonPressed || !IsFreehandTool
            || !keys.HasFlag(KeyModifiers.Alt) || !keys.HasFlag(KeyModifiers.Control)) return false;
        _hud = true;
        _hudStart = point.Position;
        _hudSize = FreehandSize;
        _hudOpacity = BrushOpacity;
        e.Pointer.Capture(this);
        InvalidateVisual();
        return true;
    }

    private void HudMoved(Point screen)
    {
        double across = screen.X - _hudStart.X;
        double up = screen.Y - _hudStart.Y;
        // Size grows exponentially: SizeDoubling pixels to the right doubles it and as many to the
        // left halves it. For example, starting at 10 and moving 2 × SizeDoubling right gives 40.
        double size = _hudSize * Math.Pow(2, across / SizeDoubling);
        // The pencil's size belongs to the option bar, so it is asked for rather than set.
        if (Tool == ToolKind.Pencil) PencilSizeRequested?.Invoke(Math.Round(Math.Clamp(size, 0.5, WidthReachPixels), 1));
        else BrushSize = Math.Round(Math.Clamp(size, SettingsLimits.MinBrushSize, SettingsLimits.MaxBrushSize));
        // Screen Y grows downward, so dragging up raises opacity.
        if (Tool == ToolKind.Brush) BrushOpacity = Math.Round(Math.Clamp(_hudOpacity - up / OpacityRange, MinZoom, 1), 2);
        InvalidateVisual();
    }

    private bool HudReleased()
    {
        if (!_hud) return false;
        _hud = false;
        InvalidateVisual();
        return true;
    }

    private void DrawHud(DrawingContext context)
    {
        if (!_hud) return;
        var center = _hudStart;
        // The ring never shrinks below 2 pixels, so a tiny brush still shows.
        double radius = Math.Max(FreehandSize * ViewScale() / 2, 2);
        double alpha = Tool == ToolKind.Brush ? BrushOpacity : 1;
        context.DrawEllipse(new SolidColorBrush(BrushColor, alpha),
            new Pen(Brushes.White, 1.5), center, radius, radius);
        context.DrawEllipse(null, new Pen(Brushes.Black, 1), center, radius + 1.5, radius + 1.5);
        string label = Tool == ToolKind.Brush
            ? $"{BrushSize:F0} px · {BrushOpacity:P0}"
            : $"{FreehandSize:0.#} px";
        var formatted = new FormattedText(label, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface(FontFamily.Default, weight: FontWeight.SemiBold),
            CameraGrab, Brushes.White);
        var origin = new Point(center.X + radius + 10, center.Y - formatted.Height / 2);
        context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.65), null,
            new Avalonia.Rect(origin.X - 6, origin.Y - 3,
                formatted.Width + 12, formatted.Height + 6),
            4, 4);
        context.DrawText(formatted, origin);
    }

    /// <summary>Set from the document (README #9.7): the fill options the bucket takes.</summary>
    public FillOptions? BucketOptions
    {
        get => GetValue(BucketOptionsProperty);
        set => SetValue(BucketOptionsProperty, value);
    }

    /// <summary>Raised after each bucket fill (README #9.9, #10).</summary>
    public event Action<BucketResult>? BucketCompleted;

    /// <summary>Pours one color into a closed shape (README #9.1), or flood-fills the open area between strokes.</summary>
    private void BucketClick(Layer layer, Point screen)
    {
        CanvasSettings? settings = Settings;
        if (settings is null) return;

        Point sheet = ToSheet(screen);
        // A click outside the sheet pours nothing.
        if (sheet.X < 0 || sheet.Y < 0 || sheet.X >= settings.Width || sheet.Y >= settings.Height) return;

        DrawingDocument cel = layer.Cel(FrameOf(layer));
        Matrix3x2 placement = LayerMatrix(layer);
        float left = placement.M31, top = placement.M32;
        // A layer that only moves keeps its offset; any other placement maps the click into the layer.
        if (!OnlyTranslates(placement))
        {
            sheet = SheetToLayer(layer, sheet);
            left = 0; top = 0;
        }
        // The shade is sampled in layer coordinates, which is why the offset is taken away.
        StrokeShade print = BucketShade(cel, (float)sheet.X - left, (float)sheet.Y - top);
        BucketResult result = BucketFill.Apply(cel,
            left, top, settings.Width, settings.Height,
            (float)sheet.X, (float)sheet.Y,
            BrushColor.ToUInt32(), BucketOptions ?? FillOptions.Default, BrushSwatchId, DrawArt, print);
        BucketCompleted?.Invoke(result);
        InvalidateVisual();
    }

    /// <summary>The stroke shade a pour at this point takes while drawing the color art (README #8.1);
    /// a pour that finds none says so.</summary>
    private StrokeShade BucketShade(DrawingDocument cel, float x, float y)
    {
        if (DrawArt != ArtLayer.ColorMatte) return default;
        StrokeShade print = default;
        // A miss still pours, with the default shade, after ShadeMissed is raised.
        if (ShadeTarget.TryAt(cel.Strokes, x, y, ShadeMode, ShadeOneColor, out print)) return print;
        ShadeMissed?.Invoke();
        return print;
    }

    /// <summary>Through the camera the grey stops being empty space (README #4.3) — it IS the frame being cut.</summary>
    public bool ThroughCamera
    {
        get => GetValue(ThroughCameraProperty);
        set => SetValue(ThroughCameraProperty, value);
    }

    /// <summary>Whether the camera is selected, so its frame and handles show (README #4.9).</summary>
    public bool CameraSelected
    {
        get => GetValue(CameraSelectedProperty);
        set => SetValue(CameraSelectedProperty, value);
    }

    /// <summary>The time the camera is read at, sub-frame included (README #4.6).</summary>
    private float CameraTime => CurrentFrame + (float)CurrentSubFrame;

    /// <summary>Whether the canvas shows what the film will keep (README #4.3): the camera is on and either
    /// looked through or playing, outside sketch mode.</summary>
    private bool InCameraView => Project is { IsCameraOn: true } && (ThroughCamera || IsPlaying) && !SketchMode;

    /// <summary>Whether a drawing tool works through the camera while paused (README #4.9).</summary>
    private bool CameraDrawing => !IsPlaying && InCameraView && Tool is ToolKind.Brush or ToolKind.Pencil or ToolKind.Eraser or ToolKind.Eyedropper;

    /// <summary>How big a sheet pixel lands on the screen: through the camera the scale of its view matrix,
    /// otherwise <see cref="Zoom"/>.</summary>
    private double ViewScale() => CameraViewMatrix() is (SKMatrix view, _) ? Math.Sqrt(view.ScaleX * view.ScaleX + view.SkewY * view.SkewY) : Zoom;

    /// <summary>Maps a screen point back through the camera's view onto the sheet; none when the canvas is
    /// not looking through the camera.</summary>
    private Point? ThroughCameraToSheet(Point screen)
    {
        // A view that cannot be inverted maps nothing, just as when not looking through the
        // camera.
        if (CameraViewMatrix() is not (SKMatrix view, _) || !view.TryInvert(out SKMatrix inverse)) return null;
        SKPoint point = inverse.MapPoint((float)screen.X, (float)screen.Y);
        return new Point(point.X, point.Y);
    }

    /// <summary>The view matrix AND its on-screen rectangle for the camera — ONE answer, so what is
    /// drawn and what a press maps back through cannot drift apart (README #4.6). The shot's aspect is kept,
    /// fitted into the control.</summary>
    private (SKMatrix View, SKRect Rect)? CameraViewMatrix()
    {
        if (!InCameraView || Project is not { } project) return null;
        CameraView cut = project.ViewAt(CameraTime);
        // The 0.94 factor leaves 3% free on each side. For example, a 1000×600 control and a
        // 1920×1080 shot give min(0.521, 0.556) × 0.94 ≈ 0.490, a 940×529 rectangle at (30, 36).
        double fit = Math.Min(Bounds.Width / cut.OutputWidth, Bounds.Height / cut.OutputHeight) * 0.94;
        var fitted = ((float)(cut.OutputWidth * fit), (float)(cut.OutputHeight * fit));
        var left = (float)(Bounds.Width - fitted.Item1) / 2f;
        var top = (float)(Bounds.Height - fitted.Item2) / 2f;
        // With PreConcat, the camera's view applies first and the centring shift second.
        SKMatrix move = SKMatrix.CreateTranslation(left, top);
        return (move.PreConcat(FrameExporter.ViewMatrix(cut, fitted.Item1, fitted.Item2)),
                new SKRect(left, top, left + fitted.Item1, top + fitted.Item2));
    }

    private Point SheetToScreen(float x, float y) => new Point(_pan.X + x * Zoom, _pan.Y + y * Zoom);
}
