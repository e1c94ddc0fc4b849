/*
 * Handles the pointer-driven overlays of the canvas: dragging perspective handles and the box
 * anchor, eyedropper picks, choosing and dragging a layer's pivot with snapping and ghost
 * previews, puppet mark placement, and the first press of a raster stroke or bucket fill.
 * Drag-style presses decide whether they claim the press, open an undo group with BeginGroup and
 * capture the pointer. The matching move handlers write into the project or the perspective host,
 * and the release handlers clear the drag state and close the group with EndGroup. Fields such as
 * _perspectiveHandle, _boxDrag, _pivotDrag, _pivotSnaps and _pivotGhost carry state from press to
 * release, and the Draw methods repaint from that state after InvalidateVisual. Hit radii are
 * given in screen pixels and divided by Zoom, or the distance is multiplied by Zoom, so grabbing
 * feels the same at any zoom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Puppeteer;
using AppAnimation2d.Core.Raster;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    /// <summary>指针是否落在透视箱的锚点上。</summary>
    private bool BoxAnchorAt(Point screen)
    {
        // The distance is measured in sheet units and multiplied by Zoom, making this an 11-pixel
        // screen radius; at Zoom 2, an anchor 5 sheet units away is 10 px and hits. There is no
        // hit when there is no visible guide or the guide has no box.
        PerspectiveGuide? g = VisibleGuide;
        return g?.Box is PerspectiveBox b
            && Vector2.Distance(ToVector(ToSheet(screen)), b.Anchor) * Zoom <= 11;
    }
    /// <summary>命中的透视手柄下标(-1 没有)。</summary>
    private int PerspectiveHandleAt(Point screen)
    {
        PerspectiveGuide? guide = VisibleGuide;
        if (guide is null)
        {
            return -1;
        }
        // 11/Zoom turns the 11-pixel screen tolerance into sheet units, so at Zoom 0.5 the search
        // radius is 22 sheet units.
        return PerspectiveHandles.Find(guide, ToVector(ToSheet(screen)), (float)(11 / Zoom));
    }

    /// <summary>
    /// 按下命中手柄 / 锚点则开一次「调透视」:开一组撤销,捕获指针,松手时收组。
    /// 锚点用 <see cref="int.MaxValue"/> 作手柄下标。
    /// </summary>
    private bool TryBeginPerspectiveHandle(Point screen, IPointer pointer)
    {
        // The anchor is tested first and takes priority over any handle under it. On the anchor,
        // int.MaxValue is kept as the handle index so the later _perspectiveHandle >= 0 checks see
        // a drag in progress.
        _boxDrag = BoxAnchorAt(screen);
        int handle = _boxDrag ? int.MaxValue : PerspectiveHandleAt(screen);
        if (handle < 0)
        {
            return false;
        }
        // The undo group opens before any edit, so every move of this drag undoes as one step;
        // EndPerspectiveHandle closes it.
        BeginGroup();
        _perspectiveHandle = handle;
        // Capture keeps move and release events coming to this control even after the pointer
        // leaves its bounds.
        pointer.Capture(this);
        InvalidateVisual();
        return true;
    }

    /// <summary>拖手柄 / 拖箱:把指针带到的点写进对应位置。</summary>
    private bool DragPerspectiveHandle(Point screen)
    {
        // Returns false when no drag is active or the host cannot edit perspective, so the caller
        // handles the move its usual way.
        if (_perspectiveHandle < 0 || Host is not IPerspectiveHost host)
        {
            return false;
        }
        // 手柄在画布坐标,而透视按图层的世界坐标记着 —— 先逆过那一层的朝向,两边的格子才对得上。
        var inverse = Matrix3x2.Invert(GuideMatrix, out Matrix3x2 back) ? back : Matrix3x2.Identity;
        var local = Vector2.Transform(ToVector(ToSheet(screen)), inverse);
        // 拖箱 = 整个透视箱跟着走。
        if (_boxDrag)
        {
            host.EditPerspective(g => PerspectiveHandles.MoveBox(g, local));
        }
        else
        {
            // Ordinary handles are moved by the index PerspectiveHandles.Find returned at press
            // time.
            host.MovePerspectiveHandle(_perspectiveHandle, local);
        }
        InvalidateVisual();
        return true;
    }

    /// <summary>收笔;true = 刚才在调手柄(调用处拿它挡掉擦除 / 画线)。</summary>
    private bool EndPerspectiveHandle()
    {
        // -1 means no perspective drag was running, so there is no group to close and the caller
        // goes on with its normal release.
        if (_perspectiveHandle < 0)
        {
            return false;
        }
        _perspectiveHandle = -1;
        _boxDrag = false;
        // Balances the BeginGroup from TryBeginPerspectiveHandle.
        EndGroup();
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// 悬停手柄就把指针换成手形,离开时换回原来的光标。
    /// </summary>
    private void HoverPerspectiveHandle(Point screen)
    {
        // 悬在箱子锚点上也换手形。
        bool onBox = BoxAnchorAt(screen);
        int handle = onBox ? int.MaxValue : PerspectiveHandleAt(screen);
        // Skips the work when neither the hovered handle nor the box flag changed. A box hover is
        // recorded as -1 plus _boxHover, so moving between the anchor and a handle still counts as
        // a change.
        if ((onBox ? -1 : handle) == _perspectiveHover && onBox == _boxHover)
        {
            return;
        }
        _boxHover = onBox;
        _perspectiveHover = onBox ? -1 : handle;
        // On the anchor, handle is int.MaxValue, so the anchor also gets the hand. The old cursor
        // is saved only when entering, so moving from one handle to another never overwrites it
        // with HandCursor.
        if (handle >= 0 && _cursorBeforeHandle is null)
        {
            _cursorBeforeHandle = Cursor;
            Cursor = HandCursor;
        }
        else if (handle < 0 && _cursorBeforeHandle is { } before)
        {
            Cursor = before;
            _cursorBeforeHandle = null;
        }
        InvalidateVisual();
    }
    /// <summary>吸色取到了颜色(ARGB)。</summary>
    public event Action<uint>? ColorPicked;

    /// <summary>这一下是不是吸色:吸管工具,或在画笔 / 填充类工具上按住 Alt。</summary>
    private bool IsPickClick(KeyModifiers modifiers)
    {
        // Alt counts as a pick only on Stroke, Bucket and Brush; on the other tools, Alt is left
        // to them.
        return Tool == ToolKind.Eyedropper
            || (modifiers.HasFlag(KeyModifiers.Alt)
                && Tool is ToolKind.Stroke or ToolKind.Bucket or ToolKind.Brush);
    }

    /// <summary>画面坐标对应的摄影表坐标。</summary>
    public (float X, float Y) SheetPointAt(Point screen)
    {
        // There is no bounds check here, so points off the sheet give negative or oversized
        // values.
        Point sheet = ToSheet(screen);
        return ((float)sheet.X, (float)sheet.Y);
    }

    /// <summary>
    /// 吸这一点的颜色,通过 <see cref="ColorPicked"/> 交出去。
    /// 摄影表外与完全透明的地方不取。
    /// </summary>
    private void PickColorAt(Point screen)
    {
        AnimationProject? project = Project;
        if (project is null)
        {
            return;
        }
        Point sheet = ToSheet(screen);
        // The bounds are half-open, so an X equal to Canvas.Width is already outside.
        if (sheet.X < 0 || sheet.Y < 0 || sheet.X >= project.Canvas.Width || sheet.Y >= project.Canvas.Height)
        {
            return;                                             // 摄影表外 —— 那是衬底,不是颜色
        }
        uint rgba = FrameExporter.SampleColor(project, CurrentFrame, (float)sheet.X, (float)sheet.Y);
        // A zero result after shifting by KnifeTrail is treated as transparent, and no event is
        // raised.
        if ((rgba >> KnifeTrail) == 0)
        {
            return;                                             // 透明不当颜色
        }
        // The top byte is forced to 0xFF, so a partly transparent sample is reported as an opaque
        // color.
        ColorPicked?.Invoke(rgba | 0xFF000000);
    }

    /// <summary>栈芯操作的提示(本地化键, 图层名)。</summary>
    public event Action<string, string>? PivotNoted;

    /// <summary>按下栈芯:点选别的积み木 / 开始拖栈芯;双击 = 自动栈芯。</summary>
    private void PivotPressed(Point screen, PointerPressedEventArgs e)
    {
        AnimationProject? project = Project;
        if (project is null)
        {
            return;
        }
        // 点在别的积み木上:先把它升成当前图层。
        // 第一击换了图层时,紧跟着的第二击不算双击。
        if (e.ClickCount < 2)
        {
            // _pivotPicked remembers that the last single click only switched layers; the second
            // click of that same double click is then dropped instead of running AutoPivot on the
            // newly chosen layer.
            _pivotPicked = false;
        }
        else if (_pivotPicked)
        {
            return;
        }
        // A piece of another layer takes over only when the press is not on the current pivot
        // marker, so the marker can still be grabbed where pieces overlap.
        Layer? hit = PieceAt(project, screen);
        if (hit is not null && hit != ActiveLayer && !NearPivot(project, screen))
        {
            ActiveLayer = hit;
            _pivotPicked = true;
            PivotNoted?.Invoke("pivot.note.picked", hit.Name);
            InvalidateVisual();
            return;
        }
        Layer? layer = ActiveLayer;
        if (layer is null)
        {
            return;
        }
        // 图层还没有控制柱时,先给它一根。
        if (project.PivotControllerOf(layer).IsNone)
        {
            // GiveController returning none ends the press with no note and no drag.
            if (project.GiveController(layer).IsNone)
            {
                return;                                         // 这种图层不能有栈芯
            }
            PivotNoted?.Invoke("pivot.note.created", layer.Name);
        }
        // A double click runs AutoPivot and starts no drag, so no undo group is opened.
        if (e.ClickCount >= 2)
        {
            AutoPivot(project, layer);
            return;
        }
        BeginGroup();
        _pivotDrag = true;
        // Snap candidates and ghost outlines are captured once at press time; the moves and
        // drawing that follow use these frozen lists.
        _pivotSnaps = project.PivotSnaps(layer, FrameOf(layer));
        _pivotGhost = GhostOf(project, layer);
        // 按在别处时:栈芯先跳到指针下。
        if (!NearPivot(project, screen))
        {
            MovePivot(project, layer, screen, e.KeyModifiers);
        }
        e.Pointer.Capture(this);
        InvalidateVisual();
    }

    /// <summary>
    /// 自动栈芯:优先取图层的关节点,没有就取最后一个候选点。
    /// </summary>
    private void AutoPivot(AnimationProject project, Layer layer)
    {
        // Worked case: with no joint point and snaps [A, B, C], the pivot lands on C; with no
        // joint and no snaps, nothing is set and only a repaint happens.
        var frame = FrameOf(layer);
        Vector2? landed = project.JointPoint(layer, frame);
        if (landed is null)
        {
            var snaps = project.PivotSnaps(layer, frame);
            if (snaps.Count > 0)
            {
                // 取最后一个候选点。
                landed = snaps[^1].Point;
            }
        }
        if (landed is Vector2 roll && project.SetPivotOnSheet(layer, roll, frame))
        {
            // JointPoint is asked again after setting: the note is "center" when the layer still
            // has no joint point, and "auto" otherwise.
            PivotNoted?.Invoke(project.JointPoint(layer, frame) is null ? "pivot.note.center" : "pivot.note.auto", layer.Name);
        }
        InvalidateVisual();
    }

    /// <summary>
    /// _pivotDrag gates this, so it acts only between PivotPressed and PivotReleased; plain hover
    /// moves do nothing here.
    /// </summary>
    private void PivotMoved(Point screen, KeyModifiers keys)
    {
        if (!_pivotDrag || Project is not { } project || ActiveLayer is not { } layer)
        {
            return;
        }
        MovePivot(project, layer, screen, keys);
        InvalidateVisual();
    }

    /// <summary>
    /// Runs on the press and on each move; _pivotSnapped is kept so DrawPivot can label the snap
    /// the pivot landed on.
    /// </summary>
    private void MovePivot(AnimationProject project, Layer layer, Point screen, KeyModifiers keys)
    {
        var sheet = ToVector(ToSheet(screen));
        // 按住 Ctrl 不吸附;没有吸住就落在指针下。
        _pivotSnapped = keys.HasFlag(KeyModifiers.Control) ? null : NearestSnap(sheet);
        // Without a snap, the pivot goes exactly under the pointer in sheet coordinates.
        project.SetPivotOnSheet(layer, _pivotSnapped?.Point ?? sheet, FrameOf(layer));
    }

    /// <summary>指针离哪个候选点最近(在吸引半径里);没有就 null。</summary>
    private PivotSnap? NearestSnap(Vector2 sheet)
    {
        // reach starts at 14 screen pixels in sheet units and shrinks to each closer hit, so the
        // loop keeps the nearest snap; at Zoom 0.5 the start radius is 28. Because the test uses
        // <=, a tie keeps the later snap.
        PivotSnap? best = null;
        float reach = (float)(14 / Zoom);
        foreach (PivotSnap snap in _pivotSnaps)
        {
            float dist = Vector2.Distance(snap.Point, sheet);
            if (dist <= reach)
            {
                best = snap;
                reach = dist;
            }
        }
        return best;
    }

    /// <summary>
    /// Ignored when no pivot drag is active, which keeps EndGroup from running without a matching
    /// BeginGroup.
    /// </summary>
    private void PivotReleased()
    {
        if (!_pivotDrag)
        {
            return;
        }
        _pivotDrag = false;
        _pivotSnapped = null;
        _pivotGhost = [];
        EndGroup();
        InvalidateVisual();
    }

    /// <summary>栈芯要按得到 = 落在那颗标记附近(画面坐标下的半径)。</summary>
    private bool NearPivot(AnimationProject project, Point screen)
    {
        // False when there is no active layer or that layer has no pivot on its frame.
        if (ActiveLayer is not { } layer || project.PivotOnSheet(layer, FrameOf(layer)) is not { } pivot)
        {
            return false;
        }
        Point center = SheetToScreen(pivot);
        // A square test of 18 screen pixels each way, matching the arms of the cross DrawPivot
        // draws, so the whole cross is grabbable.
        return Math.Abs(center.X - screen.X) <= 18 && Math.Abs(center.Y - screen.Y) <= 18;
    }

    /// <summary>摄影表坐标 → 画面坐标:<c>ToSheet</c> 的逆映射。</summary>
    private Point SheetToScreen(Vector2 sheet)
        => new(_pan.X + sheet.X * Zoom, _pan.Y + sheet.Y * Zoom);

    /// <summary>
    /// 画面上这个点归哪片积み木:从最上层往下找,带控制柱的图层优先;
    /// 都没有就退回第一片命中的图层。
    /// </summary>
    private Layer? PieceAt(AnimationProject project, Point screen)
    {
        // Holds the first hit layer from the top, which is returned only if no hit layer has a
        // pivot controller.
        Layer? firstWithPivot = null;
        Vector2 sheet = ToVector(ToSheet(screen));
        // A 6-pixel screen tolerance for touching a stroke, expressed in sheet units.
        float reach = (float)(6 / Zoom);
        // Walks from the last entry of Layers to the first, so later layers count as on top.
        for (int index = project.Layers.Count - 1; index >= 0; index--)
        {
            Layer candidate = project.Layers[index];
            // Locked, color-card and hidden layers, and layers whose matrix cannot be inverted,
            // are never picked.
            if (candidate.IsLocked || candidate.IsColorCard || !IsShown(project, candidate)
                || !Matrix3x2.Invert(LayerMatrix(candidate), out Matrix3x2 inverse))
            {
                continue;
            }
            Vector2 local = ToVector(SheetToLayer(candidate, new Point(sheet.X, sheet.Y)));
            if (!HitsPiece(project, candidate, local, reach))
            {
                continue;
            }
            if (!project.PivotControllerOf(candidate).IsNone)
            {
                // 带控制柱的图层直接接住。
                return candidate;
            }
            firstWithPivot ??= candidate;
        }
        return firstWithPivot;
    }

    /// <summary>
    /// 指针是否压在图层自己画出来的内容上;铺满摄影表大半的底图不算。
    /// </summary>
    private bool HitsPiece(AnimationProject project, Layer layer, Vector2 local, float reach)
    {
        // Content whose bounds cover BackdropShare of the sheet area or more counts as a backdrop;
        // with a 1920×1080 sheet, the limit is BackdropShare × 2,073,600 square units.
        float backdrop = BackdropShare * project.Canvas.Width * project.Canvas.Height;
        if (layer.IsRaster)
        {
            // A raster layer hits only on a pixel under the pointer that is not transparent, with
            // coordinates floored to the pixel grid; a frame with no raster never hits.
            if (layer.PeekRaster(FrameOf(layer)) is not { } raster
                || (raster.PixelAt((int)MathF.Floor(local.X), (int)MathF.Floor(local.Y)) >> KnifeTrail) == 0)
            {
                return false;
            }
            // A raster whose Bounds returns nothing counts as no hit.
            return raster.Bounds() is { } bounds && (bounds.Right - bounds.Left) * (bounds.Bottom - bounds.Top) < backdrop;
        }
        // 矢量图层:指针压在这一格的某条线上。
        if (layer.PeekCel(FrameOf(layer)) is not { } drawing
            || SelectionTools.HitTest(drawing.Strokes, local.X, local.Y, reach) is null)
        {
            return false;
        }
        // A drawing whose Bounds returns null still counts as a hit.
        return drawing.Bounds() is { } box ? box.Width * box.Height < backdrop : true;
    }

    /// <summary>
    /// 幽灵线:吊在这根控制柱上的各图层在拖动前的样子(摄影表坐标下的折线)。
    /// </summary>
    private List<Vector2[]> GhostOf(AnimationProject project, Layer layer)
    {
        var ghosts = new List<Vector2[]>();
        NodeId self = project.PivotControllerOf(layer);
        foreach (Layer other in project.Layers)
        {
            if (!other.IsVisible || !project.HangsFrom(other, self))
            {
                continue;                                   // 隐藏的 / 不吊在这里的图层
            }
            // Layers without a plane are mapped through LayerMatrix; with a plane, the plane
            // mapping applied after the layer's total transform is used instead.
            Matrix3x2 order = LayerMatrix(other);
            // 有平面的图层按平面映射。
            PlaneMatrix? track = PlaneOf(other) is { } plane
                ? plane.After(other.TotalTransformAt(EditTime(other)))
                : null;
            // Raster layers give their strokes through RasterSilhouette.Of, or none when the frame
            // has no raster; vector layers use the deformed snapshot, so the ghosts match the
            // shown pose.
            StrokeSnapshot[] strokes = other.IsRaster
                ? (other.PeekRaster(FrameOf(other)) is { } bits
                    ? RasterSilhouette.Of(bits) : [])
                : other.Snapshot(FrameOf(other), deformed: true);
            foreach (StrokeSnapshot stroke in strokes)
            {
                if (stroke.IsEraser)
                {
                    continue;                               // 橡皮线不画幽灵
                }
                // A ghost needs at least two points to make a line.
                if (stroke.Points.Count < 2)
                {
                    continue;
                }
                // 每条线只取约 GhostPoints 个点,拖动时才不卡。
                int step = Math.Max(1, stroke.Points.Count / GhostPoints);
                var polyline = new List<Vector2>();
                for (int i = 0; i < stroke.Points.Count; i += step)
                {
                    polyline.Add(track?.Map(new(stroke.Points[i].X, stroke.Points[i].Y))
                        ?? Vector2.Transform(new(stroke.Points[i].X, stroke.Points[i].Y), order));
                }
                ghosts.Add(polyline.ToArray());
            }
        }
        return ghosts;
    }

    /// <summary>
    /// 栈芯标记:姿势工具下画出当前图层的栈芯、候选点、吸住的点的名字,拖动时还有幽灵线。
    /// </summary>
    private void DrawPivot(DrawingContext context)
    {
        // Draws nothing outside the Posing tool or during playback.
        if (Tool != ToolKind.Posing || IsPlaying || Project is not { } project || ActiveLayer is not { } layer)
        {
            return;
        }
        if (project.PivotOnSheet(layer, FrameOf(layer)) is not { } pivot)
        {
            // 还没有栈芯:在指针旁说明一下。
            DrawPivotLabel(context, Loc.T("pivot.label.loose"), _hover ?? new Point(20, 20));
            return;
        }
        if (_pivotDrag)
        {
            DrawGhosts(context, pivot);
        }
        // 候选点:拖动时用按下那一刻的候选,否则现算。
        foreach (PivotSnap snap in _pivotDrag ? _pivotSnaps : project.PivotSnaps(layer, FrameOf(layer)))
        {
            DrawSnap(context, snap);
        }
        Point center = SheetToScreen(pivot);
        // The ring of radius 11 and the 18-pixel cross arms are screen sizes that do not change
        // with zoom; NearPivot grabs within the same 18-pixel square.
        var halo = new Pen(Brushes.White, 2.5);
        var marker = new Pen(new SolidColorBrush(Color.Parse("#FF8A3D")), 2);
        context.DrawEllipse(new SolidColorBrush(Color.Parse("#55FF8A3D")), halo, center, 11, 11);
        context.DrawEllipse(null, marker, center, 11, 11);
        context.DrawLine(marker, center + new Point(-18, 0), center + new Point(18, 0));
        context.DrawLine(marker, center + new Point(0, -18), center + new Point(0, 18));
        if (_pivotSnapped is { } snapped)
        {
            // The label key is built from the snap kind's name in lower case, so each
            // PivotSnapKind needs a matching pivot.snap.* entry.
            DrawPivotLabel(context, Loc.T("pivot.snap." + snapped.Kind.ToString().ToLowerInvariant()), center + new Point(16, -28));
        }
    }

    /// <summary>候选点上的菱形标记,颜色按候选的种类。</summary>
    private void DrawSnap(DrawingContext context, PivotSnap snap)
    {
        Point p = SheetToScreen(snap.Point);
        // Center and Ring have their own colors, and every other kind shares the third.
        string color = snap.Kind switch
        {
            PivotSnapKind.Center => "#34D399",
            PivotSnapKind.Ring => "#7CC4FF",
            _ => "#FFD166",
        };
        // 画成菱形。
        var diamond = new StreamGeometry();
        using (StreamGeometryContext g = diamond.Open())
        {
            // A diamond 12 pixels across around the point in screen space, the same size at any
            // zoom.
            g.BeginFigure(p + new Point(0, -6), isFilled: true);
            g.LineTo(p + new Point(6, 0));
            g.LineTo(p + new Point(0, 6));
            g.LineTo(p + new Point(-6, 0));
            g.EndFigure(true);
        }
        context.DrawGeometry(new SolidColorBrush(Color.Parse(color)), new Pen(Brushes.Black, 1), diamond);
    }

    /// <summary>
    /// 拖动时的幽灵线:把拖动前的样子绕栈芯转 -25° 与 <c>GhostAngle</c> 各画一遍。
    /// </summary>
    private void DrawGhosts(DrawingContext context, Vector2 pivot)
    {
        foreach ((float degrees, string color) in new (float, string)[]
                 {
                     (-25, "#887CC4FF"),
                     (GhostAngle, "#88FF8A3D"),
                 })
        {
            // The rotation is centered on the current pivot and converted from degrees to radians;
            // sheet points are rotated before they are mapped to the screen.
            Matrix3x2 spin = Matrix3x2.CreateRotation(degrees * (MathF.PI / 180), pivot);
            var pen = new Pen(new SolidColorBrush(Color.Parse(color)), 1.5);
            foreach (Vector2[] stroke in _pivotGhost)
            {
                var line = new StreamGeometry();
                using (StreamGeometryContext g = line.Open())
                {
                    // GhostOf always adds point 0 of every kept stroke, so stroke[0] exists.
                    g.BeginFigure(SheetToScreen(Vector2.Transform(stroke[0], spin)), isFilled: false);
                    for (int i = 1; i < stroke.Length; i++)
                    {
                        g.LineTo(SheetToScreen(Vector2.Transform(stroke[i], spin)));
                    }
                    g.EndFigure(false);
                }
                context.DrawGeometry(null, pen, line);
            }
        }
    }

    /// <summary>栈芯标记上的小字条(半透明深底 + 白字),免得与画面本身混在一起。</summary>
    private static void DrawPivotLabel(DrawingContext context, string text, Point at)
    {
        var note = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            Typeface.Default, 12, Brushes.White);
        // The backing rectangle pads the text by 4 px on each side and 2 px above and below, and
        // is drawn first so it sits behind the text.
        context.DrawRectangle(
            new SolidColorBrush(Color.Parse("#CC111827")),
            null,
            new Rect(at.X - 4, at.Y - 2, note.Width + 8, note.Height + 4),
            4,
            4);
        context.DrawText(note, at);
    }

    /// <summary>
    /// 摆姿势模式下画面的边框与顶上的横幅:写明正在摆哪个姿势盘的哪一格。
    /// </summary>
    private void DrawPosing(DrawingContext context)
    {
        // Draws only in posing mode, and only when PosingPadId resolves to a pad.
        if (Project is not { IsPosing: true } project || project.FindPad(project.PosingPadId) is not { } pad)
        {
            return;
        }
        context.DrawRectangle(null, PosingFrame, new Rect(Bounds.Size).Deflate(3), 6, 6);
        int cell = project.PosingCell;
        // 循环盘写面向,其他写列与行。
        var banner = new FormattedText(pad.IsCyclic
            ? Loc.F("pad.posing.view", pad.Name, TurnViewNames.Of(cell, pad.Columns))
            : Loc.F("pad.posing.banner", pad.Name, cell % pad.Columns + 1, cell / pad.Columns + 1),
            CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, LabelFont, 12,
            PosingText);
        // Centered horizontally, 8 px below RulerInset, with 10 px of padding on the sides and 5
        // px above and below the text.
        Rect rect = new((Bounds.Width - banner.Width) / 2 - 10, RulerInset + 8, banner.Width + 20, banner.Height + 10);
        context.DrawRectangle(PosingBack, PosingFrame, rect, 6, 6);
        context.DrawText(banner, rect.TopLeft + new Point(10, 5));
    }


    /// <summary>外部面板推进来的木偶标记点;标记模式下在目标图层上显示这些点。</summary>
    public PuppetMarks? PuppetMarks
    {
        get => _puppetMarks;
        set
        {
            // Assigning the same instance does nothing. Otherwise the handler moves from the old
            // marks to the new ones, so only the current marks trigger repaints.
            if (_puppetMarks == value)
            {
                return;
            }
            if (_puppetMarks is { } previous)
            {
                previous.Changed -= InvalidateVisual;
            }
            _puppetMarks = value;
            if (value is not null)
            {
                value.Changed += InvalidateVisual;
            }
            InvalidateVisual();
        }
    }

    /// <summary>标记模式下左键按下:在目标图层上加一个点。只接左键。</summary>
    private bool PuppetPressed(PointerPoint point)
    {
        // Returns false when marking is off, there is no target, or the left button is not down,
        // so the press falls through to the other tools.
        if (_puppetMarks is not { IsActive: true } marks || marks.Target is not { } layer || !point.Properties.IsLeftButtonPressed)
        {
            return false;
        }
        // Marks are stored in the target layer's local coordinates, and DrawPuppetMarks maps them
        // back through LayerToScreen with the layer's current transform.
        Point local = SheetToLayer(layer, ToSheet(point.Position));
        marks.Add(new Vector2((float)local.X, (float)local.Y));
        return true;
    }

    /// <summary>
    /// Each mark is a circle of radius 9 in screen pixels, with its 1-based number in bold centered
    /// on it.
    /// </summary>
    private void DrawPuppetMarks(DrawingContext context)
    {
        if (_puppetMarks is not { IsActive: true } marks || marks.Target is not { } layer)
        {
            return;
        }
        for (int i = 0; i < marks.Points.Count; i++)
        {
            Point on = LayerToScreen(layer, new Point(marks.Points[i].X, marks.Points[i].Y));
            context.DrawEllipse(PuppetMarkFill, PuppetMarkPen, on, 9, 9);
            // 按点击顺序编号。
            FormattedText text = new((i + 1).ToString(CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, weight: FontWeight.Bold), 11, Brushes.Black);
            context.DrawText(text, new Point(on.X - text.Width / 2, on.Y - text.Height / 2));
        }
    }

    /// <summary>
    /// These are CLR wrappers over registered Avalonia properties, so the values can be bound or
    /// styled.
    /// </summary>
    public double RasterHardness
    {
        get => GetValue(RasterHardnessProperty);
        set => SetValue(RasterHardnessProperty, value);
    }
    public double RasterOpacity
    {
        get => GetValue(RasterOpacityProperty);
        set => SetValue(RasterOpacityProperty, value);
    }
    public bool RasterShading
    {
        get => GetValue(RasterShadingProperty);
        set => SetValue(RasterShadingProperty, value);
    }

    /// <summary>在位图图层上用了矢量工具。</summary>
    public event Action? VectorToolOnBitmapLayer;

    /// <summary>
    /// 位图图层上的按下:画笔 / 橡皮开一笔,填充桶填色,其他工具发出提示。
    /// 非位图图层与吸管 / 盖章返回 false。
    /// </summary>
    private bool RasterPressed(PointerPressedEventArgs e, Layer layer, PointerPoint point)
    {
        // Every other tool on a raster layer returns true, so the press is claimed even when it
        // only raises VectorToolOnBitmapLayer.
        if (!layer.IsRaster || Tool is ToolKind.Eyedropper or ToolKind.StampPaste)
        {
            return false;                                   // 吸管 / 盖章走通用流程
        }
        switch (Tool)
        {
            case ToolKind.Stroke or ToolKind.Eraser or ToolKind.Brush:
                BeginRasterStroke(e, layer, point);
                break;
            case ToolKind.Bucket:
                RasterBucket(layer, point);
                break;
            default:
                // Tools with no raster counterpart change nothing; the event lets listeners report
                // it.
                VectorToolOnBitmapLayer?.Invoke();
                break;
        }
        InvalidateVisual();
        return true;
    }

    private void BeginRasterStroke(PointerPressedEventArgs e, Layer layer, PointerPoint point)
    {
        var p = ToStrokePoint(point);
        // The edit is opened on the frame this layer currently shows and kept in _raster for the
        // stroke.
        _raster = layer.BeginRasterEdit(FrameOf(layer));
        // Shading is applied only when RasterShading is on and the tool is not the eraser;
        // otherwise shade is null.
        RasterShade? shade = RasterShading && Tool != ToolKind.Eraser
            ? new RasterShade(ShadeMode, ShadeOneColor, 0.12f) : null;
        _raster.BeginStroke(CurrentRasterBrush(), p.X, p.Y, p.Pressure, shade);
        // ShadeMissed is read right after BeginStroke and passed on as an event.
        if (_raster.ShadeMissed)
        {
            ShadeMissed?.Invoke();
        }
        // Capture keeps the rest of the stroke's pointer events on this control.
        e.Pointer.Capture(this);
    }
}
