using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    private void MovePenGrab(Point local, KeyModifiers keys)
    {
        // The drag vector from the anchor, in layer units. The 3 px threshold is in screen pixels.
        var length = new Vector2((float)(local.X - _penAnchor.X), (float)(local.Y - _penAnchor.Y));
        // Too small a drag is no handle at all — the click stays a straight segment.
        if (!_penGrabMoved && length.Length() * Zoom <= 3) return;
        // Once set, this stays set, so moving back near the anchor does not undo the handle.
        _penGrabMoved = true;
        if (keys.HasFlag(KeyModifiers.Shift)) length = SnapAngle(length);

        var previous = _pen[^1];
        var held = previous.Handles;
        // Alt breaks the handle apart (Illustrator's Alt-drag).
        var mode = keys.HasFlag(KeyModifiers.Alt) ? HandleMode.Retracted : held?.Mode;
        // Missing handles start at zero. In sets the incoming handle. Anchor starts a fresh
        // outgoing pair or mirrors the held one. Retract always mirrors. Any other grab keeps the
        // held mode unless Alt is down.
        var handles = _penGrab switch
        {
            PenGrab.In => (held ?? new AnchorHandles(0, 0, 0, 0, default)).WithIn(length, mode),
            PenGrab.Anchor => held is null ? AnchorHandles.FromOut(length) : held.WithOut(length, HandleMode.Mirrored),
            PenGrab.Retract => (held ?? new AnchorHandles(0, 0, 0, 0, default)).WithOut(length, HandleMode.Mirrored),
            _ => (held ?? new AnchorHandles(0, 0, 0, 0, default)).WithOut(length, mode),
        };
        _pen[^1] = previous with { Handles = handles };
        // The preview has no cursor point while a handle is being pulled.
        SetPenPreview(null);
    }

    private void PenReleased()
    {
        // A close gesture always finishes as a closed path, whether dragged or not.
        if (_penClosing)
        {
            _penClosing = false;
            FinishPen(true);
            return;
        }

        // A click cannot be a mirrored-handle drag. Convert the newly-created
        // temporary handle into Illustrator's independent cusp handle instead
        // of making the anchor jump behind the mouse.
        if (_penGrab == PenGrab.Retract && !_penGrabMoved && _pen.Count > 0
            && _pen[^1].Handles is { } cusp)
        {
            // Keeps the incoming handle, zeroes the outgoing one and marks them retracted.
            _pen[^1] = _pen[^1] with { Handles = new AnchorHandles(cusp.InX, cusp.InY, 0, 0, HandleMode.Retracted) };
            SetPenPreview(_hover is { } at ? ToLocal(at) : null);
        }

        // A click on an anchor (never dragged) cuts the handles — the
        // pen's corner point.
        if (_penGrab == PenGrab.Anchor && !_penGrabMoved && _pen.Count > 0)
        {
            _pen[^1] = _pen[^1] with { Handles = null };
            SetPenPreview(_hover is { } at ? ToLocal(at) : null);
        }

        _penGrab = PenGrab.None;
        _penDragging = false;
    }

    /// <summary>
    /// What the pen would leave behind now: the stroke being joined keeps its
    /// own style and everything in it — only the points change.
    /// </summary>
    private Stroke? BuildPenPreview(Point? cursor)
    {
        if (_pen.Count == 0) return null;
        var points = new List<StrokePoint>(_pen);
        // The cursor is appended as a trailing rubber-band point.
        if (cursor is { } at) points.Add(new StrokePoint((float)at.X, (float)at.Y));
        if (_penBase is not null) return _penBase.WithPoints(points.ToArray());

        var stroke = NewShapeStroke(false);
        foreach (var point in points) stroke.Add(point);
        return stroke;
    }

    private void SetPenPreview(Point? cursor)
    {
        var stroke = BuildPenPreview(cursor);
        // A joined stroke is previewed in its own place instead of as a new line.
        if (_penBase is not null && stroke is not null)
        {
            _preview = new Dictionary<Stroke, Stroke> { [_penBase] = stroke };
            _active = null;
            return;
        }
        _active = stroke;
    }

    /// <summary>
    /// A click on an open line's end: with nothing placed yet the pen picks
    /// that line up and goes on from it; mid-path the pen runs into it and
    /// the two become one.
    /// </summary>
    private bool TryContinueOrJoin(Point local)
    {
        if (_activeCel is not { } cel) return false;
        var tolerance = 8 / Zoom;
        // The first open stroke in cel order with an end within 8 screen px wins. Erasers, closed
        // strokes, single points and the base itself are passed over.
        foreach (var stroke in cel.Strokes)
        {
            if (stroke.IsEraser || stroke.Closed || stroke.Count < 2 || ReferenceEquals(stroke, _penBase)) continue;
            var points = stroke.Snapshot().Points;
            var atEnd = Distance(new Point(points[^1].X, points[^1].Y), local) <= tolerance;
            var atStart = Distance(new Point(points[0].X, points[0].Y), local) <= tolerance;
            if (!atEnd && !atStart) continue;

            if (_pen.Count == 0)
            {
                _penBase = stroke;
                // When picking a line up, points are ordered so the clicked end comes last and
                // drawing continues from it. If both ends are in reach, the end is preferred.
                _pen.AddRange(atEnd ? points.ToArray() : points.ToArray().ReversedPath());
                SetPenPreview(_hover is { } at ? ToLocal(at) : null);
            }
            else
            {
                // When joining, the clicked end comes first so it meets the last pen point. The
                // absorbed stroke is removed in FinishPen.
                _pen.AddRange(atStart ? points.ToArray() : points.ToArray().ReversedPath());
                _penAbsorb.Add(stroke);
                FinishPen(false);
            }
            return true;
        }
        return false;
    }

    private void DrawPenOverlay(DrawingContext context)
    {
        if (Tool != ToolKind.Pen || _pen.Count == 0) return;

        for (var i = 0; i < _pen.Count; i++)
        {
            var point = _pen[i];
            var screen = LocalToScreen(new Point(point.X, point.Y));
            var last = i == _pen.Count - 1;
            // Only the newest anchor shows its handles.
            if (point.Handles is { } handles && last)
            {
                // Handles are stored as offsets from their anchor.
                foreach (var end in new[]
                {
                    new Point(point.X + handles.OutX, point.Y + handles.OutY),
                    new Point(point.X + handles.InX, point.Y + handles.InY),
                })
                {
                    var tip = LocalToScreen(end);
                    context.DrawLine(AnchorEdge, screen, tip);
                    context.DrawEllipse(PenHandleFill, new Pen(Brushes.White, 1.4), tip, 4, 4);
                }
            }
            IBrush fill = last ? AnchorFill : Brushes.White;
            context.DrawRectangle(fill, AnchorEdge, new Rect(screen.X - 3.5, screen.Y - 3.5, 7, 7));
        }

        // Over the first anchor of a path that can close, a ring says so.
        if (_pen.Count >= 3 && _hover is { } pointer)
        {
            var first = LocalToScreen(new Point(_pen[0].X, _pen[0].Y));
            if (Distance(first, pointer) <= 10)
                context.DrawEllipse(null, new Pen(PenHandleFill, 2), first, 8, 8);
        }
    }

    public PencilOptions Pencil
    {
        get => GetValue(PencilProperty);
        set => SetValue(PencilProperty, value);
    }

    private bool IsFreehandTool => Tool is ToolKind.Brush or ToolKind.Eraser or ToolKind.Pencil;

    private double FreehandSize => Tool != ToolKind.Pencil ? BrushSize : Pencil.Size;

    private void BeginPencil(PointerPoint point)
    {
        var pencil = Pencil;
        // Stabilizer lengths are divided by the view scale so they stay constant on screen.
        var first = _stabilizer.Begin(ToStrokePoint(point), (float)(StabilizerLength / ViewScale()),
            (float)pencil.Smoothing, (float)(1 / ViewScale()));
        _active = PencilSmooth
            ? SmoothTrailStroke()
            : new Stroke(BrushColor.ToUInt32(), (float)pencil.Size, false, false, 0, true, BrushSwatchId, 0, false,
                pencil.Style, DrawArt, ShadeAt(_activeCel, first.X, first.Y));
        _active.Add(first);
    }

    /// <summary>
    /// Shapes an incoming pencil stroke with whatever is nearest it — a lead
    /// end taken over at that exact point, a ready sequin laid on, a line
    /// stopping where another meets it. Anything already shaped is left as
    /// it is.
    /// </summary>
    private Stroke FinishPencil(Stroke stroke)
    {
        // No lag left: the line ends where the hand stopped.
        foreach (var point in _stabilizer.Finish()) stroke.Add(point);
        var (fit, tolerance) = FitScale(Pencil.Smoothing);
        // Order matters: flush the stabilizer, fix the ends, shape against nearby targets, then
        // simplify. Without an active layer, shaping is skipped.
        var finished = StrokeFinish.Ends(stroke);
        if (ActiveLayer is { } layer)
        {
            var zoom = ViewScale();
            // The snap reaches are 12 and 28 screen pixels.
            finished = PencilShaper.Finish(finished, Pencil,
                FreehandSnap.Targets(layer, FrameOf(layer)), (float)(12 / zoom), (float)(28 / zoom));
        }
        return StrokeFinish.Simplify(finished, true, fit, tolerance);
    }

    private void BeginPenClose(PointerPressedEventArgs e)
    {
        _penClosing = true;
        _penAnchor = new Point(_pen[0].X, _pen[0].Y);
        _penGrabMoved = false;
        e.Pointer.Capture(this);
    }

    /// <summary>
    /// Pulling while closing bends the closing corner; with Alt only its
    /// incoming handle follows the drag.
    /// </summary>
    private void MovePenClose(Point local, KeyModifiers keys)
    {
        var length = new Vector2((float)(local.X - _penAnchor.X), (float)(local.Y - _penAnchor.Y));
        if (!_penGrabMoved && length.Length() * Zoom <= 3) return;
        _penGrabMoved = true;
        if (keys.HasFlag(KeyModifiers.Shift)) length = SnapAngle(length);

        var first = _pen[0];
        var opening = first.Handles ?? new AnchorHandles(0, 0, 0, 0, default);
        _pen[0] = first with
        {
            Handles = keys.HasFlag(KeyModifiers.Alt)
                ? opening.WithIn(-length, HandleMode.Retracted)
                : AnchorHandles.FromOut(length),
        };

        // The preview must show the closing corner too — otherwise the
        // first segment doesn't change under the hand until the stroke is
        // actually joined, and the pull looks like a lie.
        var baked = BuildPenPreview(null);
        // With a base, BuildPenPreview already produced the whole picture
        // (other strokes rebent, the last one cut). Stamping only the
        // pen-drawn bent over that would drop the rebend and ghost a
        // seamless closing line across the artwork — the exact "line
        // through the strokes" a pull is meant to avoid.
        _active = _penBase is not null
            ? null
            : baked?.WithPoints(_pen.ToArray(), closed: true);
        if (_penBase is not null && baked is not null)
        {
            _preview = new Dictionary<Stroke, Stroke>
            {
                [_penBase] = baked.WithPoints(_pen.ToArray(), closed: true),
            };
        }
        InvalidateVisual();
    }

    /// <summary>Snaps a handle to the nearest 45° while its length stays.</summary>
    private static Vector2 SnapAngle(Vector2 v)
    {
        const float step = MathF.PI / 4f;
        // (3, 4) at 53.1° snaps to 45°, keeping length 5: about (3.54, 3.54).
        var angle = MathF.Round(MathF.Atan2(v.Y, v.X) / step) * step;
        return new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * v.Length();
    }

    private void EndPenWithEscape()
    {
        // With curvature the line gets dragged, not thrown away — Escape
        // still keeps what's there.
        if (PenCurvature) { FinishCurvature(false); return; }
        // A path of fewer than two points is discarded.
        if (_pen.Count >= 2) FinishPen(false);
        else CancelShape();
    }

    private void FinishPen(bool close)
    {
        if (_pen.Count >= 2 && _activeCel is { } cel)
        {
            // Replacing the base, adding a stroke and removing absorbed strokes share one history
            // group when there is a project.
            using (Project?.History.Group())
            {
                if (_penBase is not null)
                {
                    // The stroke being joined keeps its own style — joining
                    // is not a reason for it to change colour.
                    _preview = null;
                    cel.ReplaceStrokes(new Dictionary<Stroke, Stroke>
                    {
                        [_penBase] = _penBase.WithPoints(_pen.ToArray(), closed: close ? true : null),
                    });
                }
                else
                {
                    var stroke = NewShapeStroke(close);
                    foreach (var point in _pen) stroke.Add(point);
                    cel.Add(Shaded(cel, stroke));
                }
                if (_penAbsorb.Count > 0) cel.RemoveStrokes(_penAbsorb);
            }
        }
        // The pen state is reset on every path, including when nothing was written.
        CancelShape();
    }

    private void PenRemoveLast()
    {
        if (_pen.Count == 0) return;
        // Nothing past the stroke being joined: the base is the line, and it
        // still needs both its ends.
        if (_penBase is not null && _pen.Count <= _penBase.Count) return;
        _pen.RemoveAt(_pen.Count - 1);
        SetPenPreview(_hover is { } at ? ToLocal(at) : null);
    }

    private void DrawPenCues(DrawingContext context)
    {
        if (Tool != ToolKind.Pen || PenCurvature) return;
        // The cues point at what the next click would do, so they keep quiet
        // while a gesture is live.
        if (_hover is not { } pointer || _penDragging || _penClosing) return;
        var pen = PenCue;

        if (_pen.Count > 0)
        {
            var anchor = LocalToScreen(new Point(_pen[^1].X, _pen[^1].Y));
            // Near the last anchor, if it has a non-zero outgoing handle, a short bar is drawn
            // under it.
            if (_pen[^1].Handles is { Out: var hOut } && hOut != Vector2.Zero
                && Distance(anchor, pointer) <= 8)
                context.DrawLine(pen, new Point(anchor.X - 5, anchor.Y + 9), new Point(anchor.X + 5, anchor.Y + 9));
            return;
        }

        if (OpenEndAt(ToLocal(pointer)) is { } open)
        {
            var mark = LocalToScreen(open);
            context.DrawEllipse(null, pen, mark, 7, 7);
            context.DrawLine(pen, new Point(mark.X + 9, mark.Y - 9),
                new Point(mark.X + 15, mark.Y - 15));
        }
    }

    /// <summary>
    /// Where a drawn line's end sits, on the active cel. Looking up to a few
    /// pixels either side lets the line begin on it too.
    /// </summary>
    private Point? OpenEndAt(Point local)
    {
        var cel = ActiveLayer?.PeekCel(FrameOf(ActiveLayer));
        if (cel is null) return null;
        var tolerance = 8 / Zoom;
        foreach (var stroke in cel.Strokes)
        {
            // Only an open line can be resumed.
            if (stroke.IsEraser || stroke.Closed || stroke.Count < 2) continue;
            var points = stroke.Snapshot().Points;
            // The start is checked before the end, so on a very short line the start wins.
            if (Distance(new Point(points[0].X, points[0].Y), local) <= tolerance)
                return new Point(points[0].X, points[0].Y);
            if (Distance(new Point(points[^1].X, points[^1].Y), local) <= tolerance)
                return new Point(points[^1].X, points[^1].Y);
        }
        return null;
    }

    // MARK: - Perspective

    /// <summary>
    /// Where the box and handles are held: the document being edited, or
    /// Settings for the starting angle of a new one.
    /// </summary>
    public IPerspectiveHost? PerspectiveHost
    {
        get => GetValue(PerspectiveHostProperty);
        set => SetValue(PerspectiveHostProperty, value);
    }

    /// <summary>
    /// Falls back to Settings when no document host is set.
    /// </summary>
    private IPerspectiveHost? Host => PerspectiveHost ?? Settings;

    /// <summary>
    /// Where the guide lies now, on the canvas — its box and its rule ride the
    /// camera's move.
    /// </summary>
    private Matrix3x2 GuideMatrix
        => Host is { } host && Project is { } project
            ? project.PerspectiveMatrixAt(host, CurrentFrame)
            : Matrix3x2.Identity;

    /// <summary>The guide as it is on screen — also what new drawing follows.</summary>
    private PerspectiveGuide? VisibleGuide
        => Host is { Perspective: { } guide, PerspectiveLook.Visible: true } host
            ? (Project is { } project ? project.GuideShownAt(guide, SceneTime) : guide).Transformed(GuideMatrix)
            : null;

    private Action<SKCanvas>? PerspectiveOverlay()
    {
        if (VisibleGuide is not { } perspective || Settings is not { } settings
            || Host is not { } host) return null;

        // Values are copied into locals so the returned callback does not read control state
        // later, when it runs.
        var look = host.PerspectiveLook;
        var area = new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height);
        var toScreen = SKMatrix.CreateScaleTranslation((float)Zoom, (float)Zoom,
            (float)_pan.X, (float)_pan.Y);
        var zoom = (float)Zoom;
        var size = MathF.Max(settings.Width, settings.Height);
        var renderer = _perspective;
        return canvas => renderer.Draw(canvas, area, toScreen, zoom,
            perspective, look, size);
    }

    /// <summary>
    /// Sheet → screen, for drawing the handles — which live in sheet space the
    /// working matrix is already folded into.
    /// </summary>
    private Point SheetToScreenPoint(Vector2 p) => new(_pan.X + p.X * Zoom, _pan.Y + p.Y * Zoom);

    private void DrawPerspectiveHandles(DrawingContext context)
    {
        if (VisibleGuide is not { } guide || Host is not { } host) return;
        var color = Color.FromUInt32(host.PerspectiveLook.Color);

        DrawHorizon(context, guide, color);
        DrawBox(context, guide, color);
        DrawMagnetPreview(context);
        // Handles are drawn last, over the horizon, box and magnet preview. Hovered or dragged
        // handles grow from 7 to 9 px.
        foreach (var (point, index) in guide.Handles().Select((p, i) => (p, i)))
        {
            var screen = SheetToScreenPoint(point);
            var active = index == _perspectiveHover || index == _perspectiveHandle;
            var radius = active ? 9.0 : 7.0;
            context.DrawEllipse(null, HandleShadow, screen, radius, radius);
            context.DrawEllipse(new SolidColorBrush(color), HandleRing, screen, radius, radius);
        }
    }

    private void DrawHorizon(DrawingContext context, PerspectiveGuide guide, Color color)
    {
        // The rule runs through the guide's first point.
        Vector2? eye = guide.Kind switch
        {
            PerspectiveKind.Isometric => null,
            _ => guide.Points.Length > 0 ? guide.Points[0] : null,
        };
        if (eye is null) return;
        var eyePoint = eye.Value;
        // A long stretch along its direction — enough to read as an unbounded
        // rule without reaching for an unbounded artboard.
        var span = PerspectiveGuide.Rotate(Vector2.UnitX, guide.Horizon)
            * (float)(Math.Max(Bounds.Width, Bounds.Height) * 4 / Zoom);
        var brush = new SolidColorBrush(color, 0.9);
        var pen = new Pen(brush, 1.6, new DashStyle([8, 5], 0));
        context.DrawLine(pen, SheetToScreenPoint(eyePoint - span), SheetToScreenPoint(eyePoint + span));
    }

    private void DrawBox(DrawingContext context, PerspectiveGuide guide, Color color)
    {
        if (guide.Box is not { } box) return;
        var corners = box.Corners();
        var hidden = box.HiddenCorner();
        var line = new Pen(new SolidColorBrush(color, 1), 2);
        var back = new Pen(new SolidColorBrush(color, 0.45), 1.2, new DashStyle([4, 3], 0));
        foreach (var (a, b) in PerspectiveBox.Edges)
        {
            // Edges with a missing corner are skipped. Edges touching the hidden corner are drawn
            // dashed and faint.
            if (corners[a] is not { } from || corners[b] is not { } to) continue;
            context.DrawLine(a == hidden || b == hidden ? back : line, SheetToScreenPoint(from), SheetToScreenPoint(to));
        }
        // The anchor, drawn last so it sits in front of the lines and can be
        // told apart from the corners at a glance.
        var anchor = SheetToScreenPoint(box.Anchor);
        var half = _boxDrag || _boxHover ? 8 : 6;
        context.DrawRectangle(new SolidColorBrush(Colors.White), new Pen(new SolidColorBrush(color), 2),
            new Rect(anchor.X - half, anchor.Y - half, half * 2, half * 2), 3, 3);
    }
}
