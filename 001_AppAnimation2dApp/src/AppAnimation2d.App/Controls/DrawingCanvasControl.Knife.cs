/*
 * Draws the image-rig overlay, merges runs of neighbouring patch items, runs the knife tool,
 * converts points between layer, parent, sheet and screen space, and drives the perspective
 * magnet. The rig overlay is a cached bitmap that is rebuilt only when the session's Version
 * changes. A knife drag starts in KnifePressed, grows _knifePath in KnifeMoved and ends in
 * KnifeReleased or KnifeCancel. Scrub mode cuts during the drag, inside a group opened on press
 * and closed on release or cancel. The other modes cut once on release. The coordinate helpers use
 * total or parent transform, then depth, then look; when a layer has a plane, the plane path
 * replaces the affine matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Rig;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    /// <summary>
    /// The bitmap overlay is painted first, so view frames, skeleton and brush circle land on top
    /// of it. The brush colour index wraps with the modulo: with 8 colours, BrushBone 9 uses colour
    /// 1. The brush radius is multiplied by Zoom to give its on-screen size.
    /// </summary>
    private void DrawImageRig(DrawingContext context)
    {
        var rig = _imageRig;
        if (rig is null || rig.Mode == ImageRigMode.Off)
            return;
        DrawRigOverlay(context, rig);
        if (rig.Mode == ImageRigMode.Slice)
            DrawRigViews(context, rig);
        if (rig.Mode == ImageRigMode.Characterize)
            DrawRigSkeleton(context, rig);
        if (rig.Mode is ImageRigMode.Brush or ImageRigMode.Merge && _hover is { } pointer)
        {
            // 刷指當前骨的色。
            var pen = new Pen(new SolidColorBrush(
                Color.FromUInt32(ImageRigSession.PieceColors[rig.BrushBone % ImageRigSession.PieceColors.Length])),
                1.5);
            var radius = rig.BrushRadius * Zoom;
            context.DrawEllipse(null, pen, pointer, radius, radius);
        }
    }

    private void DrawRigOverlay(DrawingContext context, ImageRigSession rig)
    {
        // The bitmap is rebuilt only when the session's Version differs from the last one seen.
        if (_rigBitmapVersion != rig.Version)
            RebuildRigBitmap(rig);
        if (_rigBitmap is null)
            return;
        var m = LayerMatrix(rig.Layer);
        var matrix = new Matrix(m.M11, m.M12, m.M21, m.M22, m.M31, m.M32);
        // The layer matrix comes first, then zoom, then pan, which is the same chain LayerToScreen
        // applies to single points.
        using (context.PushTransform(matrix * Matrix.CreateScale(Zoom, Zoom) * Matrix.CreateTranslation(_pan.X, _pan.Y)))
        using (context.PushRenderOptions(new RenderOptions
        {
            BitmapInterpolationMode = Avalonia.Media.Imaging.BitmapInterpolationMode.None,
        }))
            context.DrawImage(_rigBitmap, new Rect(_rigBox.X, _rigBox.Y, _rigBox.W - _rigBox.X, _rigBox.H - _rigBox.Y));
    }

    /// <summary>
    /// RebuildRigBitmap refills the cached bitmap from rig.Overlay, which also fills box with the
    /// area the overlay covers. A null overlay leaves no bitmap, so DrawRigOverlay draws nothing.
    /// </summary>
    private void RebuildRigBitmap(ImageRigSession rig)
    {
        _rigBitmapVersion = rig.Version; // 空窗亦記
        (int X, int Y, int W, int H) box = default;
        var overlay = rig.Overlay(ref box);
        if (overlay is null)
        {
            _rigBitmap = null;
            return;
        }
        var w = box.W - box.X;
        var h = box.H - box.Y;
        // A new bitmap is allocated only when the pixel size changes; otherwise the existing one
        // is overwritten in place.
        if (_rigBitmap is null || _rigBitmap.PixelSize.Width != w || _rigBitmap.PixelSize.Height != h)
        {
            _rigBitmap?.Dispose();
            _rigBitmap = new WriteableBitmap(new PixelSize(w, h), new Avalonia.Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Premul);
        }
        _rigBox = box;
        using var fb = _rigBitmap.Lock();
        // Copies row by row because the framebuffer stride (RowBytes) can be wider than one row of
        // source pixels. Each row moves w elements starting at offset y * w in overlay.
        for (var y = 0; y < h; y++)
            System.Runtime.InteropServices.Marshal.Copy(
                overlay, y * w, fb.Address + y * fb.RowBytes, w);
    }

    private void DrawRigViews(DrawingContext context, ImageRigSession rig)
    {
        for (var i = 0; i < rig.Views.Count; i++)
        {
            var (x0, y0, x1, y1) = rig.Views[i];
            // Each corner is mapped on its own, so a view rectangle under rotation or perspective
            // is drawn as a closed quadrilateral.
            var geo = new PolylineGeometry(new[]
            {
                LayerToScreen(rig.Layer, new Point(x0, y0)),
                LayerToScreen(rig.Layer, new Point(x1, y0)),
                LayerToScreen(rig.Layer, new Point(x1, y1)),
                LayerToScreen(rig.Layer, new Point(x0, y1)),
            }, true);
            // Only the selected view gets RigViewPen; every other view uses RigOtherViewPen.
            context.DrawGeometry(null, i == rig.SelectedView ? RigViewPen : RigOtherViewPen, geo);
        }
    }

    private void DrawRigSkeleton(DrawingContext context, ImageRigSession rig)
    {
        // Each bone shape is a sequence of segments in layer space, and each segment is converted
        // to screen space before it is drawn.
        foreach (var bone in PixelPlanner.Shapes(rig.Pose, SkeletonTemplate.Biped))
            foreach (var (from, to) in bone)
                context.DrawLine(RigBonePen,
                    LayerToScreen(rig.Layer, new Point(from.X, from.Y)),
                    LayerToScreen(rig.Layer, new Point(to.X, to.Y)));
        foreach (var joint in Enum.GetValues<SkeletonJoint>())
        {
            var point = rig.Pose[joint];
            var at = LayerToScreen(rig.Layer, new Point(point.X, point.Y));
            // A joint is highlighted when it is the session's hot joint or the one being dragged,
            // and it is then drawn larger with a bold, bigger label.
            var hot = joint == rig.HotJoint || joint == _rigDrag;
            var radius = hot ? 8 : 6;
            context.DrawEllipse(hot ? RigHotFill : RigJointFill, RigJointPen, at, radius, radius);
            var opposite = SkeletonTemplate.Opposite(joint);
            // Joints that have a mirror partner and are not left-side put their label on the left
            // (side -1). Unpaired joints and left-side joints put it on the right.
            var side = opposite != joint && !SkeletonTemplate.IsLeft(joint) ? -1 : 1;
            DrawRigLabel(context, Loc.T(SkeletonTemplate.KeyOf(joint)), at, hot, side);
        }
    }

    // 骨位稱標：底色塊 + 白字，永遠看得到。
    private static void DrawRigLabel(DrawingContext context, string text, Point at, bool hot, int side)
    {
        var label = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface(FontFamily.Default,
                weight: hot ? FontWeight.Bold : FontWeight.Normal),
            hot ? 12 : 10, Brushes.White);
        const double gap = 10;
        // For side -1 the text ends 10 px left of the joint; otherwise it starts 10 px right of
        // it. In both cases it is centred vertically on the joint.
        var origin = new Point(side < 0 ? at.X - gap - label.Width : at.X + gap, at.Y - label.Height / 2);
        // The backing rectangle is 2 px wider than the text on each side and has corners of radius
        // 3.
        context.FillRectangle(RigLabelBack, new Rect(origin.X - 2, origin.Y, label.Width + 4, label.Height), 3);
        context.DrawText(label, origin);
    }

    // ---------------------------------------------------------------- join
    private void ApplyJoins(AnimationProject project, List<DrawItem> items,
        List<(int Path, Layer Patch)> placed)
    {
        // ApplyJoins groups placed entries into runs of consecutive item indices that may be
        // joined. Example: paths 3, 4, 5, 8, all joinable with patches on, give one run (3, 5); 8
        // stands alone and is left as it is.
        var runs = new List<(int From, int To)>();
        var start = -1;
        // The loop goes one past the end so that the i == Count pass fails the test and flushes a
        // run that is still open.
        for (var i = 1; i <= placed.Count; i++)
        {
            if (i < placed.Count && placed[i].Path == placed[i - 1].Path + 1 &&
                project.IsPatchOn(placed[i].Patch) && CanJoin(items[placed[i].Path]) &&
                CanJoin(items[placed[i - 1].Path]))
            {
                if (start < 0) start = placed[i - 1].Path;
                continue;
            }
            if (start >= 0) runs.Add((start, placed[i - 1].Path));
            start = -1;
        }
        // Runs are joined from last to first because JoinChain changes the list length after its
        // first index, which would shift the indices of any later run.
        for (var r = runs.Count - 1; r >= 0; r--)
            JoinChain(items, runs[r].From, runs[r].To);
    }

    // 帶著遮罩或特效的項目不並。
    private static bool CanJoin(DrawItem item) => item.Mask is null && item.Effect is null &&
        JoinPatch.CanJoin(item.Strokes, item.Opacity, item.Transform);

    /// <summary>
    /// The first item of the chain stays as it is. Each later item is split into colour, line and
    /// detail pieces, in that order. Its line piece is clipped by a CanvasMask built from the
    /// erasure strokes gathered from all earlier items in the chain.
    /// </summary>
    private static void JoinChain(List<DrawItem> items, int first, int last)
    {
        // The capacity allows up to three pieces for each item after the first.
        var detail = new List<DrawItem>((last - first) * 3);
        var matte = new List<DrawItem>(last - first + 1);
        AddMatte(matte, items[first]);
        for (var p = first + 1; p <= last; p++)
        {
            var item = items[p];
            var art = ArtSplit.Of(item.Strokes);
            var plain = art.Color.Length == 0 && art.Detail.Length == 0;
            if (art.Color.Length > 0)
                detail.Add(item with { Strokes = art.Color });
            if (art.Line.Length > 0)
            {
                // An item that has only line art is reused whole instead of being copied with new
                // strokes.
                var line = plain ? item : item with { Strokes = art.Line };
                // matte.ToList() takes a snapshot, so erasures added later do not reach this mask.
                detail.Add(matte.Count > 0
                    ? new DrawItem([], null, Matrix3x2.Identity, 1f, null, 0, null,
                        new CanvasMask([line], matte.ToList(), Inverted: false), null, null, null)
                    : line);
            }
            if (art.Detail.Length > 0)
                detail.Add(item with { Strokes = art.Detail });
            // An item's own erasures are added only after its pieces, so they affect only the
            // items that follow it.
            AddMatte(matte, item);
        }
        // The replacement can hold more or fewer entries than it removes, so the length of items
        // can change.
        items.RemoveRange(first + 1, last - first);
        items.InsertRange(first + 1, detail);
    }

    // 純消除的那道只動底下既有色，不是一張畫得出來的色稿。
    private static void AddMatte(List<DrawItem> matte, DrawItem item)
    {
        // Tint is cleared on the matte copy, which keeps only the item's erasure strokes.
        var erasures = ArtSplit.Of(item.Strokes).Matte;
        if (erasures.Length > 0)
            matte.Add(item with { Strokes = erasures, Tint = null });
    }

    // ------------------------------------------------------------ knife
    public KnifeMode KnifeMode
    {
        get => GetValue(KnifeModeProperty);
        set => SetValue(KnifeModeProperty, value);
    }

    public bool KnifeSharpen
    {
        get => GetValue(KnifeSharpenProperty);
        set => SetValue(KnifeSharpenProperty, value);
    }

    private void KnifePressed(PointerPressedEventArgs e, Layer layer)
    {
        var point = e.GetPosition(this);
        // Capturing the pointer keeps move and release events coming when the pointer leaves the
        // control.
        _knifeDrag = true;
        _knifePath.Clear();
        _knifePath.Add(point);
        e.Pointer.Capture(this);
        if (KnifeMode != KnifeMode.Scrub)
            return;
        // Only Scrub cuts during the drag: it opens a group and a fresh trim cache, then cuts the
        // whole stroke at the press point (tipsOnly false).
        BeginGroup();
        _knifeCache = new();
        KnifeTrim(layer, point, false);
    }

    private void KnifeTrim(Layer layer, Point screen, bool tipsOnly)
    {
        // The cel is looked up at the layer's local frame; if there is none, nothing is cut.
        var doc = layer.PeekCel(FrameOf(layer));
        if (doc is null)
            return;
        var at = ToLocal(screen);
        // The cut radius is 10 screen pixels in sheet scale, so at Zoom 2 it is 5.
        var cut = StrokeCutter.Trim(doc.Strokes, (float)at.X, (float)at.Y, (float)(10 / Zoom),
            KnifeSharpen, tipsOnly, _knifeCache);
        if (cut is not null)
            doc.SplitStrokes([cut]);
    }

    // 相鄰兩點之間依線段長補插，快速揮刀也站得住。
    private void KnifeSwipe(Point from, Point to)
    {
        var layer = ActiveLayer;
        if (layer is null || layer.IsLocked)
            return;
        // One trim is made for every 5 px of movement, with at least one. A 12 px move gives 3
        // trims at t = 1/3, 2/3 and 1; the start point was already trimmed on the previous move,
        // so it is skipped.
        var steps = Math.Max(1, (int)Math.Ceiling(Distance(from, to) / 5));
        for (var i = 1; i <= steps; i++)
        {
            var t = (double)i / steps;
            KnifeTrim(layer, new Point(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t), true);
        }
    }

    private void KnifeMoved(Point screen)
    {
        if (KnifeMode == KnifeMode.Scrub)
        {
            KnifeSwipe(_knifePath[^1], screen);
            _knifePath.Add(screen);
            // The trail keeps only the newest KnifeTrail points, which are used for drawing only.
            if (_knifePath.Count > KnifeTrail)
                _knifePath.RemoveAt(0);
        }
        else if (KnifeMode == KnifeMode.Pin)
        {
            // Pin keeps only two points, the press point and the current pointer, so the cut is
            // one straight line.
            if (_knifePath.Count > 1) _knifePath[1] = screen; else _knifePath.Add(screen);
        }
        else if (Distance(_knifePath[^1], screen) >= 3)
            _knifePath.Add(screen);
        InvalidateVisual();
    }

    private void KnifeReleased()
    {
        _knifeDrag = false;
        if (KnifeMode == KnifeMode.Scrub)
        {
            _knifeCache = null;
            _knifePath.Clear();
            EndGroup();
            InvalidateVisual();
            return;
        }
        var layer = ActiveLayer;
        if (layer is not null && !layer.IsLocked)
        {
            var doc = layer.PeekCel(FrameOf(layer));
            // Non-scrub cuts need at least two points. Each screen point is converted to
            // layer-local space before a single Slash call.
            if (doc is not null && _knifePath.Count > 1)
            {
                var path = new Vector2[_knifePath.Count];
                for (var i = 0; i < path.Length; i++)
                {
                    var p = ToLocal(_knifePath[i]);
                    path[i] = new Vector2((float)p.X, (float)p.Y);
                }
                doc.SplitStrokes(StrokeCutter.Slash(doc.Strokes, path, KnifeSharpen));
            }
        }
        // The path is cleared even when the layer is missing or locked.
        _knifePath.Clear();
        InvalidateVisual();
    }

    private void KnifeCancel()
    {
        // The group is closed only for a live scrub drag, matching the BeginGroup in KnifePressed.
        if (_knifeDrag && KnifeMode == KnifeMode.Scrub)
            EndGroup();
        _knifeCache = null;
        _knifeDrag = false;
        _knifePath.Clear();
    }

    private void DrawKnife(DrawingContext context)
    {
        if (!_knifeDrag)
            return;
        for (var i = 1; i < _knifePath.Count; i++)
            context.DrawLine(KnifePen, _knifePath[i - 1], _knifePath[i]);
    }

    /// <summary>
    /// Row-vector order: the layer's total transform, then depth, then the look. With no layer the
    /// result is the identity.
    /// </summary>
    private Matrix3x2 LayerMatrix(Layer? layer) =>
        layer is null ? Matrix3x2.Identity : layer.TotalTransformAt(EditTime(layer)) * DepthOf(layer) * LookOf(layer).Matrix;

    /// <summary>
    /// Same chain as LayerMatrix, but starting from the parent transform only.
    /// </summary>
    private Matrix3x2 ParentMatrix(Layer layer) =>
        layer.ParentTransformAt(EditTime(layer)) * DepthOf(layer) * LookOf(layer).Matrix;

    private Point LayerToSheet(Layer layer, Point local)
    {
        if (PlaneOf(layer) is not { } plane)
            return Map(local, LayerMatrix(layer));
        var source = layer.TotalTransformAt(EditTime(layer));
        // With a plane, the plane combines with the layer transform and that result replaces the
        // affine matrix.
        var final = plane.After(ref source);
        return Mapped(in final, local);
    }

    private Point SheetToLayer(Layer layer, Point sheet)
    {
        // The affine inverse is always computed and is passed to Unmapped when a plane exists.
        var ortho = Map(sheet, Inverse(LayerMatrix(layer)));
        if (PlaneOf(layer) is not { } plane)
            return ortho;
        var source = layer.TotalTransformAt(EditTime(layer));
        var final = plane.After(ref source);
        return Unmapped(in final, sheet, ortho);
    }

    private Point LayerToScreen(Layer layer, Point local)
    {
        var sheet = LayerToSheet(layer, local);
        return new Point(_pan.X + sheet.X * Zoom, _pan.Y + sheet.Y * Zoom);
    }

    private Point SheetToParent(Layer layer, Point sheet)
    {
        var ortho = Map(sheet, Inverse(ParentMatrix(layer)));
        if (PlaneOf(layer) is not { } plane)
            return ortho;
        var source = layer.ParentTransformAt(EditTime(layer));
        var final = plane.After(ref source);
        return Unmapped(in final, sheet, ortho);
    }

    private Point ParentToScreen(Layer layer, float x, float y)
    {
        Point sheet;
        if (PlaneOf(layer) is not { } plane)
            sheet = Map(new Point(x, y), ParentMatrix(layer));
        else
        {
            var source = layer.ParentTransformAt(EditTime(layer));
            var final = plane.After(ref source);
            sheet = Mapped(in final, new Point(x, y));
        }
        return new Point(_pan.X + sheet.X * Zoom, _pan.Y + sheet.Y * Zoom);
    }

    // 線性部分為單位矩陣：只有平移。
    private static bool OnlyTranslates(Matrix3x2 m) =>
        m.M11 == 1 && m.M22 == 1 && m.M12 == 0 && m.M21 == 0;

    /// <summary>
    /// A singular matrix, such as a zero scale, returns the identity, so the point passes through
    /// unchanged instead of failing.
    /// </summary>
    private static Matrix3x2 Inverse(Matrix3x2 m) =>
        System.Numerics.Matrix3x2.Invert(m, out var inverse) ? inverse : Matrix3x2.Identity;

    private static Point Map(Point p, Matrix3x2 m)
    {
        // Coordinates are narrowed to float for System.Numerics, so double precision is lost.
        var v = Vector2.Transform(new Vector2((float)p.X, (float)p.Y), m);
        return new Point(v.X, v.Y);
    }

    private (float Time, bool Shifted) ShownTime(Layer layer)
    {
        // The shown time includes the sub-frame fraction; without a project it is used as is.
        var time = CurrentFrame + (float)CurrentSubFrame;
        return Project is { } p ? p.LocalTimeOf(layer, time) : (time, false);
    }

    /// <summary>
    /// Unlike ShownTime, edit time is based on the whole current frame and ignores the sub-frame.
    /// </summary>
    private float EditTime(Layer layer)
        => Project is { } project ? project.LocalTimeOf(layer, CurrentFrame).Item1 : CurrentFrame;

    private int FrameOf(Layer? layer) => layer is { } && Project is { } project
        ? project.LocalFrameOf(layer, CurrentFrame) : CurrentFrame;

    private OrchestratorLook LookOf(Layer? layer) =>
        layer is null || Project is not { } p ? OrchestratorLook.None : p.OrchestratorLookOf(layer);

    /// <summary>
    /// Starting at from lets a caller apply the look only to the items just added for this layer.
    /// Opacity is multiplied, so 0.8 under a look at 0.5 gives 0.4.
    /// </summary>
    private void ApplyLook(List<DrawItem> items, int from, Layer layer)
    {
        var look = LookOf(layer);
        if (look.IsNone)
            return;
        for (var i = from; i < items.Count; i++)
        {
            var item = items[i];
            if (item.Tilt is { } tilt)
            {
                // Tilted items are composed through PlaneMatrix so the tilt survives, and only its
                // Top matrix is stored back.
                var face = new PlaneMatrix(item.Transform, tilt.W, tilt.Keep);
                var matrix = look.Matrix;
                var final = face.Then(ref matrix);
                items[i] = item with { Transform = final.Top, Opacity = item.Opacity * look.Opacity };
            }
            else
                items[i] = item with { Transform = item.Transform * look.Matrix, Opacity = item.Opacity * look.Opacity };
        }
    }

    private string? EditFrameNote()
    {
        var layer = ActiveLayer;
        if (layer is null || Project?.Engine.TimeMap is null)
            return null;
        var edit = FrameOf(layer);
        // The note appears only when a time map moves the layer's edit frame. The frame is shown
        // 1-based, so local frame 4 reads as 5.
        return edit != CurrentFrame
            ? Loc.F("canvas.timeshift.note", layer.Name, edit + 1)
            : null;
    }

    // ------------------------------------------------------------ magnet
    private PerspectiveLook? MagnetLook
    {
        get
        {
            // The magnet is available only when the perspective look is visible with snapping on
            // and the host has a perspective.
            if (Host?.PerspectiveLook is not { Visible: true, Snap: true } look || Host.Perspective is null)
                return null;
            return look;
        }
    }

    private void BeginMagnet(PointerPoint point, KeyModifiers keys)
    {
        // The magnet works only for Brush and ErasePatch. Holding Control or using the pen's
        // eraser end turns it off for the stroke.
        _magnetOn = (Tool == ToolKind.Brush || Tool == ToolKind.ErasePatch) &&
                    !keys.HasFlag(KeyModifiers.Control) && MagnetLook is not null &&
                    !IsPenEraser(point);
        if (!_magnetOn)
            return;
        // The lock distance is 8 screen pixels in sheet scale.
        _magnet.LockDistance = (float)(8 / Zoom);   // 把住同一條線的螢幕半徑
        _magnetLast = null;
        _magnet.Begin(VisibleGuide, ToVector(ToSheet(point.Position)));
    }

    private void EndMagnet()
    {
        if (!_magnetOn)
            return;
        _magnetOn = false;
        _magnet.End();
        InvalidateVisual();
    }

    private StrokePoint? MagnetPoint(PointerPoint point)
    {
        if (!_magnetOn || MagnetLook is not { } look)
            return ToStrokePoint(point);
        var pen = point.Pointer.Type == PointerType.Pen;
        // Pressure counts only for pen input; mouse and touch pass 0.
        var strength = MagnetStrength.Effective(look.Strength, pen ? point.Properties.Pressure : 0,
            look.PressureFrees);
        var snapped = _magnet.Push(ToVector(ToSheet(point.Position)), strength);
        // A null result from Push drops this sample, and the caller receives null.
        if (snapped is null)
            return null;
        _magnetLast = snapped;
        return ToLocalPoint(snapped.Value, PointPressure(point));
    }

    private StrokePoint ToLocalPoint(System.Numerics.Vector2 sheet, float pressure)
    {
        var local = SheetToLayer(ActiveLayer!, new Point(sheet.X, sheet.Y));
        // Pressure is clamped to 0.05–1, so a reading of 0 becomes 0.05. ActiveLayer is assumed
        // non-null here.
        return new StrokePoint((float)local.X, (float)local.Y, Math.Clamp(pressure, 0.05f, 1f), false);
    }
}
