using System;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Rig;

namespace AppAnimation2d.App.Controls;

/// <summary>The drawing surface: freehand strokes, rulers and guides, reference-image editing
/// and whole-image rig input.</summary>
public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    private void BeginFreehand(PointerPoint point)
    {
        var erasing = Tool == ToolKind.Eraser || IsPenEraser(point);
        if (!erasing && Tool == ToolKind.Pencil)
        {
            BeginPencil(point);
            return;
        }

        // The stabiliser distances are given in screen pixels converted to sheet units. A length
        // of 20 at zoom 2 becomes 10. The last argument is one screen pixel in sheet units.
        var start = _stabilizer.Begin(
            ToStrokePoint(point),
            (float)(StabilizerLength / ViewScale()),
            (float)Smoothing,
            (float)(1 / ViewScale()));
        _active = new Stroke(
            erasing ? BrushColor.ToUInt32() : WithOpacity(BrushColor.ToUInt32(), BrushOpacity),
            (float)BrushSize,
            erasing,
            swatchId: erasing ? 0 : BrushSwatchId,
            style: erasing ? default : BrushStyle,
            art: DrawArt,
            shade: erasing ? default : ShadeAt(_activeCel, start.X, start.Y));
        _active.Add(start);
    }

    private void ContinueFreehand(PointerEventArgs e)
    {
        if (_active is null) return;
        foreach (var sample in e.GetIntermediatePoints(this))
        {
            // Samples the magnet rejects are dropped, so they never reach the stabiliser.
            if (MagnetPoint(sample) is not { } point) continue;
            foreach (var settled in _stabilizer.Push(point))
            {
                // The arc fill is given the stroke before the settled point is added to it.
                AddArcFill(_active, settled);
                _active.Add(settled);
            }
        }
    }

    /// <summary>The settled line, shaped by the vector finishing tools, with its distances in
    /// sheet units at the current zoom. A pencil stroke is finished by the pencil instead.</summary>
    private Stroke FinishFreehand(Stroke stroke)
    {
        if (Tool == ToolKind.Pencil && !stroke.IsEraser)
            return FinishPencil(stroke);

        // The stabiliser still holds the last stretch of the line; settle it before finishing.
        foreach (var settled in _stabilizer.Finish())
            stroke.Add(settled);

        // The snap reach is six screen pixels in sheet units, so 3 at zoom 2.
        var snap = (float)(6 / ViewScale());

        // Fit tolerance and anchor span, in sheet units at this zoom.
        var (fitTolerance, anchorSpan) = FitScale(Smoothing);
        return StrokeFinish.Apply(stroke, ActiveLayer, FrameOf(ActiveLayer),
            new StrokeFinishOptions(
                Simplify: SimplifyStrokes,
                Snap: SnapToStrokes,
                SnapTolerance: snap,
                AutoTaper: AutoTaperStrokes,
                FitTolerance: fitTolerance,
                CornerSpan: anchorSpan));
    }

    /// <summary>The fit thresholds in sheet units: the tolerance follows the fidelity setting,
    /// the anchor span follows the smoothing slider with an eight-pixel floor.</summary>
    private (float Tolerance, float Span) FitScale(double smoothing)
    {
        var zoom = ViewScale();
        // Fidelity 0 gives 0.5 screen pixels and 1 gives 4. At fidelity 0.5 and zoom 2 this is
        // 2.25 / 2 = 1.125 sheet units.
        var tolerance = (0.5 + 3.5 * Math.Clamp(Fidelity, 0d, 1d)) / zoom;
        // The span never drops below 8 screen pixels, so at zoom 4 it is at least 2 sheet units.
        var span = Math.Max(8d, smoothing * WidthReachPixels * 0.75) / zoom;
        return ((float)tolerance, (float)span);
    }

    private void CommitFreehand()
    {
        if (_active is null || !IsFreehandTool) return;
        // Smoothing reshapes the cel from the gathered line. The stroke itself is never finished
        // or added.
        if (IsSmoothing)
        {
            foreach (var settled in _stabilizer.Finish())
                _active.Add(settled);
            if (_activeCel is { } smoothed)
                ApplySmooth(smoothed, _active);
            EndMagnet();
            _active = null;
            _activeCel = null;
            return;
        }

        var stroke = FinishFreehand(_active);
        EndMagnet();
        // The cel is kept locally and the active fields cleared before the cel is edited.
        var cel = _activeCel;
        _active = null;
        _activeCel = null;
        if (!stroke.IsEraser)
        {
            if (cel is not null && IsBlobbing)
                ApplyBlob(cel, stroke);
            else if (cel is not null && !TryEditByDrawing(cel, stroke))
                cel.Add(Shaded(cel, stroke));
            WarnIfOutside(stroke);
            return;
        }

        // The eraser stroke is sealed before its points are snapshotted into the erase path.
        stroke.Seal();
        if (cel is not null)
            EraseOnArt(cel, EraserPath.From(stroke.Snapshot()));
    }

    public void ChangeSelectionStyle(Func<StrokeStyle, StrokeStyle> change)
    {
        if (Tool == ToolKind.Selection)
            ApplyStyleToSelection(s => s.Derive(style: change(s.Style)));
    }

    /// <summary>The dash pattern of a selected stroke, with its gap.</summary>
    public void ChangeSelectionDash(float dash, float gap)
    { if (Tool == ToolKind.Selection) ApplyStyleToSelection(s => s.Derive(style: s.Style with { Dash = dash, Gap = gap })); }

    /// <summary>Size a selection's ends from its shape.</summary>
    public void AutoTaperSelection()
    { if (Tool == ToolKind.Selection) ApplyStyleToSelection(s => s.Derive(style: AutoTaper.Suggest(s.Snapshot()))); }

    /// <summary>
    /// Operator precedence makes this (scaled top bits &lt;&lt; KnifeTrail) | low 24 bits. Only the
    /// bits from KnifeTrail upward are multiplied by the clamped opacity and rounded. The low 24
    /// bits pass through untouched.
    /// </summary>
    private static uint WithOpacity(uint argb, double opacity) =>
        (uint)Math.Round((argb >> KnifeTrail) * Math.Clamp(opacity, 0, 1)) << KnifeTrail | (argb & 0xFFFFFFu);

    private static bool IsPenEraser(PointerPoint point) =>
        point.Pointer.Type == PointerType.Pen && point.Properties.IsEraser;

    private IBrush RulerBrush => ThemePaint.Brush(this, "AppSurfaceAltBrush");
    private IBrush RulerText => ThemePaint.Brush(this, "AppTextMutedBrush");

    private IPen TickPen => ThemePaint.Pen(this, "AppBorderSoftBrush");
    private IPen EdgePen => ThemePaint.Pen(this, "AppBorderBrush");
    private IPen CursorPen => ThemePaint.Pen(this, "AppAccentBrush");

    /// <summary>The open work's canvas settings, where the rulers and guides live.</summary>
    private CanvasSettings? Settings => Project?.Canvas;

    /// <summary>How far into the canvas the rulers reach - zero when they are off, so the sheet
    /// can run to the viewport's edges.</summary>
    private double RulerInset => RulersShown ? RulerSize : 0;

    /// <summary>Rulers apply to the working artwork, not to a rotated or mirrored page.</summary>
    private bool RulersShown => Settings is { ShowRulers: true } && !IsRotated && Viewport?.Mirrored != true;

    /// <summary>Pull a point onto the nearest guide, when guides are snapping.</summary>
    private Point SnapSheet(Point sheet)
    {
        var settings = Settings;
        if (settings is not { SnapToGuides: true } || settings.Guides.Count == 0)
            return sheet;
        // The snap reach is seven screen pixels in sheet units.
        var (x, y) = settings.Snap((float)sheet.X, (float)sheet.Y, (float)(7 / Zoom));
        return new Point(x, y);
    }

    /// <summary>Take a guide off a ruler, or move an existing one.</summary>
    /// <remarks>Both open an undo group, so a whole drag undoes as one step.</remarks>
    private bool TryBeginGuide(Point screen, KeyModifiers modifiers, IPointer pointer)
    {
        var settings = Settings;
        if (settings is null || IsPlaying) return false;

        // The press must be on exactly one ruler. The corner square, where both bars overlap, and
        // the open canvas both fail this test. A press on the left bar makes a vertical guide.
        if (RulersShown && (screen.Y < RulerSize) != (screen.X < RulerSize))
        {
            // A press on a ruler is not yet a guide; pulling it off the ruler makes one.
            _guideMode = GuideMode.Pending;
            _guideVertical = screen.X < RulerSize;
        }
        else if (settings.ShowGuides && modifiers.HasFlag(KeyModifiers.Control))
        {
            var sheet = ToSheet(screen);
            var index = settings.FindGuide((float)sheet.X, (float)sheet.Y, (float)(5 / Zoom));
            // A Control-press away from any guide is not claimed, and no group is opened.
            if (index < 0) return false;
            _guideMode = GuideMode.Moving;
            _guideIndex = index;
            _guideVertical = settings.Guides[index].IsVertical;
        }
        else
        {
            return false;
        }

        // One step either way, so the whole pull undoes as one
        BeginGroup();
        pointer.Capture(this);
        return true;
    }

    /// <summary>Place the guide under the pointer, adding it to the guide list the moment the
    /// pull takes it off the ruler.</summary>
    /// <remarks>The guide is not in the list until then, so a pull that starts and finishes on
    /// the ruler leaves no trace at all.</remarks>
    private void UpdateGuide(Point screen)
    {
        var settings = Settings;
        if (settings is null) return;
        var sheet = ToSheet(screen);
        var position = (float)(_guideVertical ? sheet.X : sheet.Y);
        var along = _guideVertical ? screen.X : screen.Y;
        if (_guideMode == GuideMode.Pending)
        {
            // A pull must get more than 24 screen pixels from the ruler's edge before a guide is
            // created. A short tug off a ruler adds nothing.
            if (along <= 24) return;
            _guideIndex = settings.AddGuide(_guideVertical, position);
            // A negative index means the guide was refused. The group is closed here and the mode
            // dropped, so later moves do nothing.
            if (_guideIndex < 0) { _guideMode = GuideMode.None; EndGroup(); return; }
            _guideMode = GuideMode.Moving;
            return;
        }

        // This is only tracked once a guide exists. EndGuide and DrawGuides both read it to remove
        // the guide and to show the removal pen.
        _guideOverRuler = along < RulerSize;
        settings.MoveGuide(_guideIndex, position);
    }

    /// <summary>Let go, removing the guide if the drag ended over a ruler.</summary>
    private void EndGuide()
    {
        if (_guideMode == GuideMode.Moving && _guideOverRuler)
            Settings?.RemoveGuide(_guideIndex);
        _guideMode = GuideMode.None;
        // Resetting the index to -1 means no guide matches it in DrawGuides afterwards.
        _guideIndex = -1;
        _guideOverRuler = false;
        EndGroup();
        InvalidateVisual();
    }

    /// <summary>The guides and rulers the artwork is drawn against - drawn over the sheet, so
    /// they read as editing aids rather than as marks on the drawing.</summary>
    private void DrawCanvasOverlay(DrawingContext context)
    {
        var settings = Settings;
        if (settings is null) return;

        DrawPerspectiveHandles(context);
        if (settings.ShowGuides) DrawGuides(context, settings);
        if (RulersShown) DrawRulers(context);
    }

    /// <summary>Guides across the whole viewport at their sheet coordinate.</summary>
    private void DrawGuides(DrawingContext context, CanvasSettings settings)
    {
        var guides = settings.Guides;
        for (var i = 0; i < guides.Count; i++)
        {
            var guide = guides[i];
            var pen = _guideMode == GuideMode.Moving && _guideIndex == i && _guideOverRuler
                ? GuideRemovePen
                : GuidePen;
            if (guide.IsVertical)
            {
                var x = _pan.X + guide.Position * Zoom;
                context.DrawLine(pen, new Point(x, 0), new Point(x, Bounds.Height));
            }
            else
            {
                var y = _pan.Y + guide.Position * Zoom;
                context.DrawLine(pen, new Point(0, y), new Point(Bounds.Width, y));
            }
        }
    }

    /// <summary>The finest ruler step whose ticks land at least sixty screen pixels apart.</summary>
    private double RulerStep()
    {
        // RulerSteps is read as finest first. Zoom 0.5 with steps 100 and 200 gives 50 px, which
        // is too close, so 200 (100 px) is used. If none reach 60 px, the coarsest is used.
        foreach (var step in RulerSteps)
            if (step * Zoom >= 60)
                return step;
        return RulerSteps[^1];
    }

    /// <summary>The two ruler bars with ticks and numbers, and the pointer's position marked on
    /// each.</summary>
    private void DrawRulers(DrawingContext context)
    {
        context.DrawRectangle(RulerBrush, null, new Rect(0, 0, Bounds.Width, RulerSize));
        context.DrawRectangle(RulerBrush, null, new Rect(0, 0, RulerSize, Bounds.Height));
        context.DrawLine(EdgePen, new Point(0, RulerSize), new Point(Bounds.Width, RulerSize));
        context.DrawLine(EdgePen, new Point(RulerSize, 0), new Point(RulerSize, Bounds.Height));

        var major = RulerStep();
        // The minor spacing is in screen pixels, one fifth of a major step.
        var minor = major * Zoom / 5;

        // Numbers on the left bar are turned through ninety degrees so they stand in the
        // column they name.
        var start = ToSheet(new Point(RulerSize, 0));
        // Start at the major step at or before the sheet position under the ruler's inner edge. A
        // tick partly hidden by the corner still starts its minor ticks in view.
        for (var x = Math.Floor(start.X / major) * major;
            _pan.X + x * Zoom <= Bounds.Width;
            x += major)
        {
            var px = _pan.X + x * Zoom;
            DrawTicks(context, px, minor, vertical: false, RulerSize);
            // Labels whose tick is under the corner are not drawn.
            if (px >= RulerSize)
                context.DrawText(Label((int)x), new Point(px + 3, 1));
        }

        start = ToSheet(new Point(0, RulerSize));
        for (var y = Math.Floor(start.Y / major) * major;
            _pan.Y + y * Zoom <= Bounds.Height;
            y += major)
        {
            var py = _pan.Y + y * Zoom;
            DrawTicks(context, py, minor, vertical: true, RulerSize);
            if (py >= RulerSize)
            {
                var text = Label((int)y);
                // The label is turned a quarter-turn about the origin, which puts it left of x =
                // 0. Shifting it by its height plus one brings it back inside the bar, three
                // pixels below the tick.
                using (context.PushTransform(Matrix.CreateRotation(Math.PI / 2)
                           * Matrix.CreateTranslation(text.Height + 1, py + 3)))
                    context.DrawText(text, new Point(0, 0));
            }
        }

        // The pointer's own position, so a snapped point can be checked against the ruler
        if (_hover is { } h)
        {
            context.DrawLine(CursorPen, new Point(h.X, 0), new Point(h.X, RulerSize));
            context.DrawLine(CursorPen, new Point(0, h.Y), new Point(RulerSize, h.Y));
        }
    }

    /// <summary>Five tick marks from one major step, the first full-length; ticks that would
    /// fall under the ruler corner are skipped.</summary>
    private void DrawTicks(DrawingContext context, double at, double minorStep, bool vertical, double size)
    {
        for (var i = 0; i < 5; i++)
        {
            var m = at + minorStep * i;
            // Ticks inside the ruler band, under the corner, are skipped.
            if (m < size) continue;
            var length = i == 0 ? size : size * 0.3;
            if (vertical)
                context.DrawLine(TickPen, new Point(size - length, m), new Point(size, m));
            else
                context.DrawLine(TickPen, new Point(m, size - length), new Point(m, size));
        }
    }

    private FormattedText Label(int value)
    {
        // The colour this is drawn in is part of what the cache holds, so a change of theme
        // re-renders rather than handing back the previous one's ink.
        if (!ReferenceEquals(_labelsBrush, RulerText))
        {
            _labels.Clear();
            _labelsBrush = RulerText;
        }

        if (_labels.TryGetValue(value, out var cached))
            return cached;
        // The cache is bounded by emptying it whole once it reaches LabelCacheMax entries.
        if (_labels.Count >= LabelCacheMax)
            _labels.Clear();
        var text = new FormattedText(
            value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            RulerFont,
            10,
            RulerText);
        _labels[value] = text;
        return text;
    }

    public bool EditImage
    {
        get => GetValue(EditImageProperty);
        set => SetValue(EditImageProperty, value);
    }

    /// <summary>The reference image the interactive tools act on.</summary>
    /// <remarks>Only on a layer that is not locked, so a tool that cannot act on it never looks
    /// as though it could.</remarks>
    private ReferenceImage? EditableImage =>
        EditImage && !IsPlaying && ActiveLayer is { IsLocked: false } layer ? layer.Image : null;

    /// <summary>The matrix that turns an image's pixels, not yet offset.</summary>
    private static Matrix3x2 Turn(ReferenceImage i) =>
        Matrix3x2.CreateRotation(i.Rotation * MathF.PI / 180f);

    /// <summary>An image's own pixel, carried into the layer's coordinates.</summary>
    private static Vector2 ImageToLocal(ReferenceImage i, Vector2 pixel) =>
        new Vector2(i.X, i.Y) + Vector2.Transform(pixel * i.Scale, Turn(i));

    /// <summary>A point in the layer's coordinates, carried back into the image's own pixels.</summary>
    private static Vector2 LocalToImage(ReferenceImage i, Vector2 local)
    {
        // A pure rotation always has an inverse, so the result of Invert is not checked.
        Matrix3x2.Invert(Turn(i), out var back);
        return Vector2.Transform(local - new Vector2(i.X, i.Y), back) / i.Scale;
    }

    /// <summary>The four corners, clockwise from the top-left, in image pixels.</summary>
    private static Vector2 CornerPixel(ReferenceImage i, int corner) => corner switch
    {
        0 => Vector2.Zero,
        2 => new(i.Width, 0),
        4 => new(i.Width, i.Height),
        _ => new(0, i.Height)
    };

    private static Vector2 CenterPixel(ReferenceImage i) => new(i.Width / 2f, i.Height / 2f);

    /// <summary>The handle that turns it: a stalk above the middle of the top edge.</summary>
    private Vector2 RotateHandleLocal(ReferenceImage i)
    {
        var top = ImageToLocal(i, new Vector2(i.Width / 2f, 0));
        var up = Vector2.TransformNormal(new Vector2(0, -1), Turn(i));
        return top + up * (float)(30 / Zoom);
    }

    private static Point ToPoint(Vector2 v) => new(v.X, v.Y);

    /// <summary>Take hold of an image if the press is on it.</summary>
    private bool ImagePressed(Point screen, PointerPressedEventArgs e)
    {
        if (EditableImage is not { } i) return false;

        var local = ToLocal(screen, false);
        _imageBase = i;
        _imageStart = local;
        _imageDrag = ImageDrag.None;

        // The turn handle is tested first, so it wins where it overlaps a corner. Each grab radius
        // is 10 screen pixels.
        if (Distance(LocalToScreen(ToPoint(RotateHandleLocal(i))), screen) <= 10)
        {
            _imageDrag = ImageDrag.Rotate;
        }
        else
        {
            for (var corner = 0; corner < 8; corner += 2)
            {
                if (Distance(LocalToScreen(ToPoint(ImageToLocal(i, CornerPixel(i, corner)))), screen)
                    > 10) continue;
                _imageDrag = ImageDrag.Scale;
                _imageCorner = corner;
                break;
            }
        }

        if (_imageDrag == ImageDrag.None)
        {
            var pixel = LocalToImage(i, new Vector2((float)local.X, (float)local.Y));
            // The move grab is tested in image pixels, so a turned or scaled image is hit over its
            // real area.
            if (pixel.X >= 0 && pixel.Y >= 0 && pixel.X <= i.Width && pixel.Y <= i.Height)
                _imageDrag = ImageDrag.Move;
        }

        // A press off the image is still claimed, but nothing is captured and no group opens.
        if (_imageDrag == ImageDrag.None) return true;

        BeginGroup();
        e.Pointer.Capture(this);
        return true;
    }

    /// <summary>Carry the drag in progress - moving, sizing or turning, whichever was grabbed.</summary>
    private void ImageMoved(Point local, KeyModifiers keys)
    {
        if (_imageBase is not { } start || ActiveLayer is not { } layer) return;
        var pointer = new Vector2((float)local.X, (float)local.Y);

        switch (_imageDrag)
        {
            case ImageDrag.Move:
                layer.PlaceImage(
                    (float)(start.X + local.X - _imageStart.X),
                    (float)(start.Y + local.Y - _imageStart.Y),
                    start.Scale);
                break;

            case ImageDrag.Scale:
                ScaleImage(layer, start, pointer, keys.HasFlag(KeyModifiers.Alt));
                break;

            case ImageDrag.Rotate:
                RotateImage(layer, start, pointer, keys.HasFlag(KeyModifiers.Shift));
                break;
        }
    }

    /// <summary>The corner opposite the grabbed one stays put, and the image scales evenly
    /// with the pointer. Holding Alt scales about the middle instead, so the centre stays put.</summary>
    private void ScaleImage(Layer layer, ReferenceImage start, Vector2 pointer, bool fromCenter)
    {
        var anchor = fromCenter ? CenterPixel(start) : CornerPixel(start, (_imageCorner + 4) % 8);
        var pivot = ImageToLocal(start, anchor);
        var along = ImageToLocal(start, CornerPixel(start, _imageCorner)) - pivot;

        // The pointer projected onto the line from the anchor to the grabbed corner.
        var ratio = Vector2.Dot(pointer - pivot, along) / Math.Max(1e-6f, Vector2.Dot(along, along));
        var scale = Math.Clamp(start.Scale * ratio, 0.02f, 8f);

        // Hold the anchor still at the new scale.
        var place = pivot - Vector2.Transform(anchor * scale, Turn(start));
        layer.PlaceImage(place.X, place.Y, scale);
    }

    /// <summary>The whole image turns about its own centre. Holding Shift clicks the turn to
    /// fifteen-degree steps.</summary>
    private void RotateImage(Layer layer, ReferenceImage start, Vector2 pointer, bool snap)
    {
        var pivot = ImageToLocal(start, CenterPixel(start));
        var from = new Vector2((float)_imageStart.X, (float)_imageStart.Y) - pivot;
        var to = pointer - pivot;

        // This is the start angle plus the change in the pointer's bearing about the centre, in
        // degrees. Moving from straight right of the centre to straight below it adds 90, which is
        // clockwise on screen.
        var angle = start.Rotation
                    + (MathF.Atan2(to.Y, to.X) - MathF.Atan2(from.Y, from.X)) * 180f / MathF.PI;
        // The snap applies to the absolute angle, not to the change. An image at 7 degrees jumps
        // to 0 or 15.
        if (snap) angle = MathF.Round(angle / 15f) * 15f;

        // Hold the centre still: carry the scaled half-diagonal out at the new angle.
        var place = pivot - Vector2.Transform(
            CenterPixel(start) * start.Scale,
            Matrix3x2.CreateRotation(angle * MathF.PI / 180f));
        layer.PlaceImage(place.X, place.Y, start.Scale, angle);
    }

    private void ImageReleased()
    {
        _imageDrag = ImageDrag.None;
        _imageBase = null;
        EndGroup();
        InvalidateVisual();
    }

    /// <summary>The outline and handles, drawn over the artwork.</summary>
    private void DrawImageEdit(DrawingContext context)
    {
        if (EditableImage is not { } i) return;

        var corners = new Point[4];
        for (var c = 0; c < 4; c++)
            corners[c] = LocalToScreen(ToPoint(ImageToLocal(i, CornerPixel(i, c * 2))));

        for (var c = 0; c < 4; c++)
            context.DrawLine(GizmoPen, corners[c], corners[(c + 1) % 4]);

        var top = LocalToScreen(ToPoint(ImageToLocal(i, new Vector2(i.Width / 2f, 0))));
        var handle = LocalToScreen(ToPoint(RotateHandleLocal(i)));
        context.DrawLine(AnchorEdge, top, handle);
        context.DrawEllipse(PenHandleFill, new Pen(Brushes.White, 1.6), handle, 6, 6);

        foreach (var corner in corners)
        {
            context.DrawRectangle(Brushes.White, AnchorEdge, new Rect(
                corner.X - 5, corner.Y - 5,
                10, 10), 2, 2);
        }
    }

    /// <summary>The rig session currently driving this canvas; null outside whole-image
    /// editing, where every rig arm below stays out of the way.</summary>
    public ImageRigSession? ImageRig
    {
        get => _imageRig;
        set
        {
            // Setting the same session again must not subscribe a second time. The old session is
            // unhooked before it is replaced.
            if (ReferenceEquals(_imageRig, value)) return;
            if (_imageRig is not null) _imageRig.Changed -= InvalidateVisual;
            _imageRig = value;
            // The drag and paint state of the previous session are dropped with it.
            _rigBitmapVersion = -1;
            _rigDrag = null;
            _rigPainting = false;
            if (value is not null) value.Changed += InvalidateVisual;
            InvalidateVisual();
        }
    }

    /// <summary>Where a point on the screen falls on the edited layer - the frame every joint
    /// and painted region is placed in.</summary>
    private Vector2 RigLocal(Point screen)
    {
        // The null-forgiving operator holds because every caller shown checks _imageRig first.
        var p = SheetToLayer(_imageRig!.Layer, ToSheet(screen));
        return new((float)p.X, (float)p.Y);
    }

    /// <summary>The rig acts on a left press before any drawing does: picking a view, taking
    /// hold of a joint or painting, by the session's mode. Shift paints as an eraser.</summary>
    private bool ImageRigPressed(PointerPoint point, KeyModifiers modifiers)
    {
        if (_imageRig is not { } rig || !point.Properties.IsLeftButtonPressed) return false;
        var local = RigLocal(point.Position);
        switch (rig.Mode)
        {
            case ImageRigMode.EditViews:
                rig.PickView(local);
                return true;
            case ImageRigMode.EditJoints:
                // The grab reach is 12 screen pixels. A miss leaves _rigDrag null, yet the press
                // is still claimed.
                _rigDrag = rig.JointAt(local, (float)(12 / Zoom));
                return true;
            case ImageRigMode.PaintRegions:
            case ImageRigMode.Merge:            // the assign step paints over the grown pieces too
                _rigPainting = true;
                _rigErase = modifiers.HasFlag(KeyModifiers.Shift);
                rig.Paint(local, _rigErase);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Carries a joint that was taken hold of, paints while the brush is down, or
    /// keeps the hover-highlighted joint in step with the pointer; the highlight and the paint
    /// brush's hover are repaints here.</summary>
    private bool ImageRigMoved(Point screen)
    {
        if (_imageRig is not { } rig) return false;
        var local = RigLocal(screen);
        if (_rigDrag is { } joint)
        {
            rig.MoveJoint(joint, local);
            return true;
        }

        if (_rigPainting)
        {
            rig.Paint(local, _rigErase);
            return true;
        }

        if (rig.Mode == ImageRigMode.EditJoints)
        {
            var hot = rig.JointAt(local, (float)(12 / Zoom));
            if (hot != rig.HotJoint)
            {
                rig.HotJoint = hot;
                InvalidateVisual();
            }
        }
        else if (rig.Mode is ImageRigMode.PaintRegions or ImageRigMode.Merge)
        {
            // Paint modes repaint on every move so the brush hover follows the pointer.
            InvalidateVisual();
        }

        // Hovering is not claimed, so other move handling still runs.
        return false;
    }

    private bool ImageRigReleased()
    {
        // A release is only claimed when a joint drag or painting was under way.
        if (_rigDrag is null && !_rigPainting) return false;
        _rigDrag = null;
        _rigPainting = false;
        return true;
    }
}
