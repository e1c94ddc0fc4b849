using System;
using System.Collections.Generic;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Rendering;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using System.Numerics;
using SkiaSharp;

namespace AppAnimation2d.App.Controls;

public partial class DrawingCanvasControl
{
    void AddArcFill(Stroke stroke, StrokePoint next)
    {
        if (!_magnetOn || _magnet.Locked is not GuideCurve { IsCircle: true } arc || _magnetLast is not { } last || stroke.Count == 0) return;
        // Fill only when the last magnet position lies on the circle, within half a screen pixel
        // of its projection.
        if (Vector2.Distance(arc.Project(last), last) * Zoom > 0.5) return;

        var points = stroke.Snapshot().Points;
        var p = points[^1];
        // The arc lives in sheet space, so both ends are mapped there before projecting, and
        // ToLocalPoint maps the results back.
        var from = ToVector(LayerToSheet(ActiveLayer, new Point(p.X, p.Y)));
        var to = ToVector(LayerToSheet(ActiveLayer, new Point(next.X, next.Y)));

        // Fill in points along the arc, finer than the stroke itself, so the
        // arc reads as curved instead of chorded.
        var segments = (int)(Vector2.Distance(from, to) * Zoom / 3);
        for (int i = 1; i < Math.Min(segments, 256); i++)
        {
            var t = (float)i / segments;
            // Pressure ramps linearly from the last point to the incoming one.
            var local = ToLocalPoint(arc.Project(Vector2.Lerp(from, to, t)), p.Pressure + (next.Pressure - p.Pressure) * i / segments);
            stroke.Add(local);
        }
    }

    // =====================================================================
    //  Line tool
    // =====================================================================
    /// <summary>
    /// The magnet-bent line as layer-local points, or null when Shift or
    /// Control asks for a plain straight line or no magnet look is set.
    /// </summary>
    StrokePoint[] MagnetLine(Point localStart, Point localEnd, KeyModifiers keys)
    {
        if (keys.HasFlag(KeyModifiers.Shift) || keys.HasFlag(KeyModifiers.Control) || MagnetLook is not { } look) return null;

        var a = LayerToSheet(ActiveLayer, localStart);
        var b = LayerToSheet(ActiveLayer, localEnd);
        // The tolerance is 4 screen pixels expressed in sheet units.
        var curve = PerspectiveLine.Build(VisibleGuide, ToVector(a), ToVector(b), look.Strength, (float)(4 / Zoom));

        var points = new StrokePoint[curve.Length];
        for (int i = 0; i < curve.Length; i++)
        {
            var local = SheetToLayer(ActiveLayer, new Point(curve[i].X, curve[i].Y));
            // Magnet lines carry full pressure on every point.
            points[i] = new StrokePoint((float)local.X, (float)local.Y, 1f, false, null);
        }
        return points;
    }

    // =====================================================================
    //  Magnet drawing: the locked guide curve, ghosted over the sheet.
    // =====================================================================
    void DrawMagnetPreview(DrawingContext context)
    {
        // Only a locked curve with the magnet switched on is ghosted.
        if (!_magnetOn || _magnet.Locked is not { } curve || Host is not { } host) return;

        var pen = new Pen(new SolidColorBrush(Color.FromUInt32(host.PerspectiveLook.Color), 0.85), 2)
        { DashStyle = new DashStyle(new double[] { 6, 4 }, 0) };

        if (curve.IsCircle)
        {
            var c = SheetToScreenPoint(curve.Origin);
            context.DrawEllipse(null, pen, c, curve.Radius * Zoom, curve.Radius * Zoom);
        }
        else
        {
            // Off screen on both ends so it reads like the infinite line it is.
            var reach = (float)(Math.Max(Bounds.Width, Bounds.Height) * 3 / Zoom);
            context.DrawLine(pen, SheetToScreenPoint(curve.Origin - curve.Direction * reach), SheetToScreenPoint(curve.Origin + curve.Direction * reach));
        }
    }

    // =====================================================================
    //  Move manipulator: the corners are scale knobs, a knob above the top
    //  rotates about the middle, and the inside drags the whole thing.
    // =====================================================================

    /// <summary>
    /// Whether the manipulator is drawn and answers a grab.
    /// </summary>
    public bool ShowManipulator
    {
        get => GetValue(ShowManipulatorProperty);
        set => SetValue(ShowManipulatorProperty, value);
    }

    /// <summary>
    /// The deformed rig's bounds, padded by a screen-constant margin. The same
    /// pad is the grab margin, so the box and its handles hit the same place
    /// they draw.
    /// </summary>
    bool ManipulatorBox(out Vector2 min, out Vector2 max)
    {
        // Out parameters must be assigned before the early return.
        min = max = default;
        if (!ShowManipulator || !ShowControls || IsPlaying) return false;

        if (_deformRig is not { } rig || !RigManipulator.TryBounds(rig, out min, out max)) return false;

        // Screen-constant so the bracket reads as a cage whatever the zoom.
        var pad = new Vector2(HitTester.PixelsToWorld(12, (float)Zoom));
        min -= pad;
        max += pad;
        return true;
    }

    /// <summary>The rotation knob sits a touch further off than the box does.</summary>
    Vector2 RotateKnob(Vector2 min, Vector2 max) => new((min.X + max.X) / 2, min.Y - HitTester.PixelsToWorld(26, (float)Zoom));

    /// <summary>Which handle of the box the press landed on, starting the gesture.</summary>
    bool ManipulatorPressed(DeformRig rig, Vector2 local, float radius)
    {
        if (!ManipulatorBox(out var min, out var max)) return false;

        // The rotate knob is tested first, then corners, then the interior. A press on a corner
        // therefore scales instead of moving, even though the corner also lies inside the box.
        if (Vector2.Distance(local, RotateKnob(min, max)) <= radius)
        {
            _manipGrab = ManipGrab.Rotate;
            _manipPivot = (min + max) / 2;
            // Only the change from this starting angle is applied while moving, so the grab point
            // on the knob does not cause a jump.
            _manipAngle = Angle(local - _manipPivot);
        }
        else if (RigManipulator.CanScale(rig) && NearCorner(local, min, max, radius, out var corner))
        {
            // The opposite corner stays put while this one follows the pointer.
            _manipGrab = ManipGrab.Scale;
            _manipCorner = corner;
            // Adding both corners and subtracting the grabbed one gives the diagonally opposite
            // corner, e.g. min (0,0), max (10,4), grabbed (10,0) gives a pivot of (0,4).
            _manipPivot = min + max - corner;
        }
        else if (local.X >= min.X && local.X <= max.X && local.Y >= min.Y && local.Y <= max.Y)
        {
            _manipGrab = ManipGrab.Move;
        }
        else return false;

        _manipStart = local;
        _manip.Begin(rig);
        return true;
    }

    static bool NearCorner(Vector2 local, Vector2 min, Vector2 max, float radius, out Vector2 corner)
    {
        // Corners run round the box in order, and the first one within the radius wins when they
        // overlap at small sizes.
        Vector2[] corners = [min, new(max.X, min.Y), max, new(min.X, max.Y)];
        foreach (var c in corners)
        {
            if (Vector2.Distance(local, c) > radius) continue;
            corner = c;
            return true;
        }
        corner = default;
        return false;
    }

    static float Angle(Vector2 v) => MathF.Atan2(v.Y, v.X);

    void ManipulatorMoved(Vector2 local, KeyModifiers modifiers)
    {
        var snap = modifiers.HasFlag(KeyModifiers.Shift);
        // Every transform is measured from the press, not from the previous move. Any grab other
        // than Rotate or Scale translates.
        var transform = _manipGrab switch
        {
            ManipGrab.Rotate => Matrix3x2.CreateRotation(Turn(Angle(local - _manipPivot) - _manipAngle, snap), _manipPivot),
            ManipGrab.Scale => ScaleTo(local, snap),
            _ => Matrix3x2.CreateTranslation(local - _manipStart),
        };
        _manip.Apply(transform);
    }

    /// <summary>
    /// Snapping rounds to the nearest whole multiple of RotateStep.
    /// </summary>
    static float Turn(float angle, bool snap) => snap ? MathF.Round(angle / RotateStep) * RotateStep : angle;

    /// <summary>Scales off the fixed corner, evenly when Shift asks for it.</summary>
    Matrix3x2 ScaleTo(Vector2 local, bool uniform)
    {
        // A corner level with the pivot on either axis would divide by nothing.
        var from = _manipCorner - _manipPivot;
        var to = local - _manipPivot;
        // With corner offset (10,4) and pointer offset (5,8), the factors are x 0.5 and y 2.
        var x = MathF.Abs(from.X) > 1e-3f ? to.X / from.X : 1;
        var y = MathF.Abs(from.Y) > 1e-3f ? to.Y / from.Y : 1;
        // Uniform scaling takes the factor with the larger magnitude and keeps its sign, e.g. x
        // 0.5 and y -2 both become -2. A negative factor mirrors the rig once the pointer crosses
        // the pivot.
        if (uniform) x = y = MathF.Abs(x) > MathF.Abs(y) ? x : y;
        return Matrix3x2.CreateScale(x, y, _manipPivot);
    }

    void EndManipulator()
    {
        _manip.End();
        _manipGrab = ManipGrab.None;
    }

    /// <summary>
    /// The box around the deformed bounds with square corner knobs, and the
    /// round rotate knob above the middle.
    /// </summary>
    void DrawManipulator(DrawingContext context)
    {
        if (!ManipulatorBox(out var min, out var max)) return;

        // Each corner is mapped on its own, so the outline is drawn as a four-point figure rather
        // than a Rect.
        ReadOnlySpan<Point> corners =
        [
            DeformScreen(min),
            DeformScreen(new Vector2(max.X, min.Y)),
            DeformScreen(max),
            DeformScreen(new Vector2(min.X, max.Y)),
        ];
        var geometry = new StreamGeometry();
        using (var sink = geometry.Open())
        {
            sink.BeginFigure(corners[0], isFilled: false);
            for (int i = 1; i < corners.Length; i++) sink.LineTo(corners[i]);
            sink.EndFigure(isClosed: true);
        }
        context.DrawGeometry(null, ManipBoxPen, geometry);

        var knob = DeformScreen(RotateKnob(min, max));
        context.DrawLine(ManipPen, DeformScreen(new Vector2((min.X + max.X) / 2, min.Y)), knob);
        context.DrawEllipse(ManipBrush, ManipKnobEdge, knob, 5, 5);

        // Corner knobs only where the rig can be scaled.
        if (!RigManipulator.CanScale(_deformRig)) return;
        foreach (var c in corners)
            context.DrawRectangle(PointFill, ManipPen, new Rect(c.X - 4, c.Y - 4, 8, 8));
    }

    // =====================================================================
    //  Live strokes and onion skin, including their exposure resolution.
    // =====================================================================

    /// <summary>
    /// Adds a layer's drawing at that layer's own shown time. A cel that is
    /// not exposed or sits behind the camera draws nothing.
    /// </summary>
    void AddLive(List<DrawItem> target, Layer layer)
    {
        var (innerTime, gone) = ShownTime(layer);
        if (gone || IsBehindCamera(layer)) return; // hidden and unexposed cels draw nothing at all

        // When LiveOnTop holds, the in-flight stroke is left out here and AddLiveOnTop appends it
        // after every cel.
        var active = layer == ActiveLayer && !LiveOnTop ? _active : null;
        // Marks where this layer's items start, so depth and look touch only them.
        var before = target.Count;
        // On the active layer a deform preview wins over the edit preview, and that wins over the
        // multi-layer preview.
        IReadOnlyDictionary<Stroke, Stroke> preview = layer != ActiveLayer
            ? MultiPreviewFor(layer)
            : DeformPreview ?? _preview ?? MultiPreviewFor(layer);
        var morph = MorphPreview ? MorphOptions ?? MorphOptions.Default : null;
        AddCel(target, layer, innerTime, active, null, preview, morph, !ShowsRestPose(layer));
        ApplyDepth(target, before, layer);  // every live item, including the in-flight stroke
        ApplyLook(target, before, layer);   // the live stroke at the camera too
    }

    /// <summary>
    /// True only when a non-eraser stroke is in flight and its layer sits
    /// under an effect node; the stroke is then drawn after every cel.
    /// </summary>
    bool LiveOnTop => _active is { IsEraser: false } && ActiveLayer is { } layer
        && Project is { } project && HasEffect(project, layer);

    /// <summary>True if any wrapper node above the layer is an effect.</summary>
    static bool HasEffect(AnimationProject project, Layer layer)
    {
        foreach (var id in project.WrapperChainOf(layer))
            if (project.IsEffect(id)) return true;
        return false;
    }

    /// <summary>
    /// Appends the active layer's in-flight stroke at its current exposure, after
    /// every cel. Used only when <see cref="LiveOnTop"/> is true.
    /// </summary>
    void AddLiveOnTop(List<DrawItem> items)
    {
        if (!LiveOnTop) return;
        var layer = ActiveLayer!;
        var (innerTime, _) = ShownTime(layer);
        var snapshots = new[] { Resolve(layer.LinkedPalette, _active!.Snapshot()) };
        // Same chain as a cel: layer transform at its inner time, then depth, then the camera
        // look, in that order.
        var tick = layer.TotalTransformAt(innerTime) * DepthOf(layer) * LookOf(layer).Matrix;
        var translucency = layer.OpacityAt(innerTime) * LookOf(layer).Opacity;
        items.Add(new DrawItem(snapshots, null, tick, translucency, null, 0, null, null, null, null, null));
    }

    public MorphOptions MorphOptions
    {
        get => GetValue(MorphOptionsProperty);
        set => SetValue(MorphOptionsProperty, value);
    }

    public OnionLook OnionLook
    {
        get => GetValue(OnionLookProperty);
        set => SetValue(OnionLookProperty, value);
    }

    /// <summary>Redraws whenever the onion look changes.</summary>
    static bool RegisterOnion() { AffectsRender<DrawingCanvasControl>(OnionLookProperty); return true; }

    /// <summary>
    /// Zero while playing or with onion skin off.
    /// </summary>
    int OnionCount => OnionSkin && !IsPlaying ? OnionLook.Before + OnionLook.After : 0;

    /// <summary>
    /// Other frames of each shown layer's drawing, tinted with the onion
    /// look's colours for the frames before and after.
    /// </summary>
    void AddOnion(List<DrawItem> items, AnimationProject project)
    {
        var look = OnionLook;
        foreach (var layer in project.Layers)
        {
            if (!IsShown(project, layer) || layer.IsColorCard || IsBehindCamera(layer)) continue;

            var deformed = !ShowsRestPose(layer);
            var before = items.Count;
            // Frames are added from farthest to nearest, so nearer frames land later in the list.
            // Frames after the current one follow all those before it. The current frame itself is
            // never added.
            for (var d = look.Before; d >= 1; d--)
                AddOnionCel(items, project, layer, CurrentFrame - d, Tint(look.PreviousColor, look.AlphaAt(d, look.Before)), deformed);

            for (var d = look.After; d >= 1; d--)
                AddOnionCel(items, project, layer, CurrentFrame + d, Tint(look.NextColor, look.AlphaAt(d, look.After)), deformed);
            ApplyDepth(items, before, layer);
            ApplyLook(items, before, layer);
        }
    }

    static void AddOnionCel(List<DrawItem> items, AnimationProject project, Layer layer, int frame, SKColor tint, bool deformed)
    {
        // A layer that isn't exposed at that project frame contributes nothing.
        var (time, gone) = project.LocalTimeOf(layer, frame);
        if (!gone) AddCel(items, layer, time, null, tint, null, null, deformed);
    }

    /// <summary>
    /// Only the RGB bytes of argb are kept and the given alpha replaces its own, e.g. 0xFF3366CC
    /// gives 0x33, 0x66, 0xCC.
    /// </summary>
    static SKColor Tint(uint argb, byte alpha) => new((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, alpha);

    // =====================================================================
    //  Blob brush
    // =====================================================================
    /// <summary>
    /// Whether brush strokes are merged into the strokes they touch as one blob.
    /// </summary>
    public bool BlobBrush
    {
        get => GetValue(BlobBrushProperty);
        set => SetValue(BlobBrushProperty, value);
    }

    bool IsBlobbing => Tool == ToolKind.Brush && BlobBrush;

    // =====================================================================
    //  Pathfinder: union / subtract / intersect over a selection
    // =====================================================================

    /// <summary>
    /// Combines the shape strokes in the active cel's selection with the chosen
    /// path operation. Needs at least two selected shapes.
    /// </summary>
    public void ApplyPathfinder(PathOperation op)
    {
        if (Tool != ToolKind.Select || SelectionCel is not { } cel) return;

        var shapes = new List<Stroke>();
        foreach (var stroke in cel.Strokes)
            if (_selection.Contains(stroke) && Pathfinder.IsShape(stroke)) shapes.Add(stroke);

        // Fewer than two shapes leaves the cel and selection untouched, as does a null result.
        if (shapes.Count < 2) return;

        var combined = Pathfinder.Apply(shapes, op);
        if (combined is null) return;

        ReplaceInPlace(cel, shapes, combined);

        // Selection now points at the combined strokes.
        _selection = new HashSet<Stroke>(combined);
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Merges the brush stroke into the cel; the merged blob takes the place of
    /// the first stroke it swallowed, so relative Z order holds.
    /// </summary>
    void ApplyBlob(DrawingDocument cel, Stroke paint)
    {
        var blob = BlobMerge.Merge(cel.Strokes, paint);
        if (blob.Added.Count == 0) return;

        // A blob that swallowed nothing is appended on top.
        if (blob.Removed.Count == 0)
        {
            cel.AddRange(blob.Added);
            return;
        }
        ReplaceInPlace(cel, blob.Removed, blob.Added);
    }

    /// <summary>
    /// Replaces the given strokes with the new ones, keeping the replacements where the earliest original was so relative Z order holds.
    /// </summary>
    static void ReplaceInPlace(DrawingDocument cel, IReadOnlyCollection<Stroke> old, IReadOnlyList<Stroke> added)
    {
        // With strokes A B C D, old {B, D} and added [X], the result is A X C. Old strokes that
        // aren't in the cel are ignored, and if none of them are, the added strokes are never
        // inserted.
        var oldSet = new HashSet<Stroke>(old);
        var rebuilt = new List<Stroke>(cel.Strokes.Count + added.Count);
        bool inserted = false;

        foreach (var s in cel.Strokes)
        {
            if (!oldSet.Contains(s)) rebuilt.Add(s);
            else if (!inserted) { rebuilt.AddRange(added); inserted = true; }
        }

        cel.ReplaceWith(rebuilt);
    }

    // =====================================================================
    //  Pen tool
    // =====================================================================
    void PenPressed(Point local, Point screen, PointerPressedEventArgs e)
    {
        if (PenCurvature) { CurvaturePressed(local, screen, e); return; }

        // A double click finishes an open path only once it has at least two points.
        if (e.ClickCount >= 2 && _pen.Count >= 2)
        {
            if (_pen.Count >= 2 && Distance(
                new Point(_pen[^1].X, _pen[^1].Y),
                new Point(_pen[^2].X, _pen[^2].Y)) * Zoom < 6)
                _pen.RemoveAt(_pen.Count - 1);   // the second click's down adds one
            FinishPen(close: false);
            return;
        }

        // Clicking an existing end continues from there rather than starting over.
        if (TryContinueOrJoin(local))
        {
            e.Pointer.Capture(this);
            return;
        }

        // Clicking a point already placed moves it or pulls one of its handles,
        // without starting a new point on top of it.
        if (TryGrabPenHandle(screen, e)) return;

        // Closing needs at least three points and a press within 10 screen pixels of the first
        // point.
        if (_pen.Count >= 3)
        {
            var first = LocalToScreen(new Point(_pen[0].X, _pen[0].Y));
            if (Distance(first, screen) <= 10)
            {
                BeginPenClose(e);
                return;
            }
        }

        // Shift snaps the new point to straight angles off the last point.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && _pen.Count > 0)
            local = Snap(new Point(_pen[^1].X, _pen[^1].Y), local);

        _pen.Add(new StrokePoint((float)local.X, (float)local.Y));
        _penDragging = true;
        // Each new point starts with no frozen incoming handle.
        _penFrozenIn = null;
        _penAnchor = local;
        e.Pointer.Capture(this);
        SetPenPreview(null);
    }

    void PenMoved(Point local, KeyModifiers keys)
    {
        if (PenCurvature)
        {
            SetCurvaturePreview(local, keys);
            return;
        }

        if (_penClosing) { MovePenClose(local, keys); return; }
        if (_penGrab != PenGrab.None && _pen.Count > 0) { MovePenGrab(local, keys); return; }

        if (_penDragging && _pen.Count > 0)
        {
            var drag = new Vector2((float)(local.X - _penAnchor.X), (float)(local.Y - _penAnchor.Y));
            // Drags under 3 screen pixels leave the handles as they were, so a plain click makes a
            // corner point.
            if (drag.Length() * Zoom > 3)
            {
                if (keys.HasFlag(KeyModifiers.Shift)) drag = SnapAngle(drag);

                if (keys.HasFlag(KeyModifiers.Alt))
                {
                    // Bezier: the out handle is the drag. Alt held also freezes
                    // the incoming handle at whatever point it already had.
                    var fixedIn = _penFrozenIn ??= _pen[^1].Handles?.In ?? Vector2.Zero;
                    var last = _pen[^1];
                    _pen[^1] = last with { Handles = new AnchorHandles(fixedIn.X, fixedIn.Y, drag.X, drag.Y, HandleMode.Free) };
                }
                else
                {
                    _penFrozenIn = null;
                    var last = _pen[^1];
                    _pen[^1] = last with { Handles = AnchorHandles.FromOut(drag) };
                }
            }
            SetPenPreview(null);
        }
        else
        {
            SetPenPreview(local);
        }
    }

    bool TryGrabPenHandle(Point screen, PointerPressedEventArgs e)
    {
        if (_pen.Count == 0) return false;
        var last = _pen[^1];
        // Reset first so a miss leaves no stale grab from an earlier press.
        _penGrab = PenGrab.None;

        if (last.Handles is { } handles)
        {
            // Only the last point is grabbable. The out handle is checked before the in handle,
            // and the anchor only when neither handle is hit.
            if (Distance(LocalToScreen(new Point(last.X + handles.OutX, last.Y + handles.OutY)), screen) <= 8)
                _penGrab = PenGrab.Out;
            else if (Distance(LocalToScreen(new Point(last.X + handles.InX, last.Y + handles.InY)), screen) <= 8)
                _penGrab = PenGrab.In;
        }

        if (_penGrab == PenGrab.None && Distance(LocalToScreen(new Point(last.X, last.Y)), screen) <= 8)
            _penGrab = e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? PenGrab.Retract : PenGrab.Anchor;

        if (_penGrab == PenGrab.None) return false;

        _penGrabMoved = false;
        _penDragging = false;
        _penAnchor = new Point(last.X, last.Y);
        e.Pointer.Capture(this);
        return true;
    }
}
