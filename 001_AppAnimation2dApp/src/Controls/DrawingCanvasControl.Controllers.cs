using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using System.Numerics;
using Geometry = Avalonia.Media.Geometry;
using FlowDirection = Avalonia.Media.FlowDirection;
using FontFamily = Avalonia.Media.FontFamily;
using FontStyle = Avalonia.Media.FontStyle;
using FontWeight = Avalonia.Media.FontWeight;
using IBrush = Avalonia.Media.IBrush;
using IPen = Avalonia.Media.IPen;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// Direct control of a movable fin: drag the whole rig, or drag its pivot when the rotation
/// is not about the body.
/// </summary>
public sealed partial class DrawingCanvasControl
{
    // Companions: the other layers of the sheet drag together with the rig, by the same delta.
    public IReadOnlyList<Layer> CompanionLayers
    {
        get => GetValue(CompanionLayersProperty);
        set => SetValue(CompanionLayersProperty, value);
    }

    private void BeginCompanions(Layer active)
    {
        var layers = CompanionLayers;
        if (layers is null || layers.Count <= 0)
        {
            // An empty array makes MoveCompanions a no-op. Its loop is bounded by _companions, so
            // the stale _companionBase is never read.
            _companions = [];
            return;
        }
        var list = new List<Layer>(layers.Count);
        foreach (var layer in layers)
        {
            // The active layer moves with the drag itself. Hidden or locked layers stay put.
            if (!ReferenceEquals(layer, active) && layer.IsVisible && !layer.IsLocked)
            {
                list.Add(layer);
            }
        }
        _companions = list.ToArray();
        _companionBase = new (float, float)[_companions.Length];
        for (var i = 0; i < _companions.Length; i++)
        {
            // Each base is read at that layer's own frame (FrameOf), which need not match
            // CurrentFrame.
            _companionBase[i] = _companions[i].OffsetAt(FrameOf(_companions[i]));
        }
    }

    private void MoveCompanions(float dx, float dy)
    {
        for (var i = 0; i < _companions.Length; i++)
        {
            // The key is written as base plus total delta, not added step by step, so repeated
            // moves do not compound.
            _companions[i].SetKey(FrameOf(_companions[i]), _companionBase[i].Item1 + dx, _companionBase[i].Item2 + dy);
        }
    }

    private void EndCompanions()
    {
        _companions = [];
        _companionBase = [];
    }

    /// <summary>Rendering chrome only; never part of pixels, undo state or project JSON.</summary>
    public NodeId ActiveController
    {
        get => GetValue(ActiveControllerProperty);
        set => SetValue(ActiveControllerProperty, value);
    }

    /// <summary>
    /// What this paints: the chosen rig if the project still counts it as a controller, else none.
    /// </summary>
    private NodeId LiveController
    {
        get
        {
            // A rig that was removed, or that no longer counts as a controller, paints and
            // hit-tests as nothing.
            return Project is { } project && project.IsController(ActiveController)
                ? ActiveController : NodeId.None;
        }
    }

    private bool ControllerDragging => _controllerDrag != ControllerDrag.None;

    /// <summary>A pose edit can move what was laid out: the next read must recompute.</summary>
    private void ControllerContentChanged()
    {
        // While dragging, the box stays cached so the hit area does not shift under the pointer.
        // ControllerReleased clears it.
        if (!ControllerDragging)
        {
            _controllerBoxKey = null;
        }
    }

    // Hit-testing reads the editable box every pointer move; compute it once per (controller,frame)
    // and drop the cache at release.
    private Box? ControllerBox(AnimationProject project, NodeId controller)
    {
        // The cache key is null after a reset, which never equals a tuple, so the next read always
        // recomputes.
        if (_controllerBoxKey != (controller, CurrentFrame))
        {
            // The editable box, not the baked one: the gizmo must frame what it will edit.
            _controllerBox = project.ControllerContentBox(controller, CurrentFrame);
            _controllerBoxKey = (controller, CurrentFrame);
        }
        return _controllerBox;
    }

    // The node's own pivot: where its pose rotates about. Its gizmo sits there too; everything
    // else sits on the content's centre.
    private Vector2 ControllerPivotOf(AnimationProject project, NodeId controller)
    {
        if (project.HasControllerPivot(controller))
        {
            return project.ControllerPivot(controller);
        }
        // Without a box, the pivot falls back to the canvas centre.
        return ControllerBox(project, controller) is { } box
            ? new Vector2(box.CenterX, box.CenterY)
            : new Vector2(project.Canvas.Width / 2f, project.Canvas.Height / 2f);
    }

    // The local→world matrix of the active node at the current frame, times its depth matrix:
    // every handle screen maps through this so the gizmo is coincident with the rig.
    private Matrix3x2 ControllerWorld(AnimationProject project, NodeId controller)
    {
        // Matrix3x2 applies row vectors left to right: the controller matrix first, then the depth
        // matrix.
        return project.ControllerMatrixAt(controller, CurrentFrame) *
               project.ControllerDepthMatrix(controller, SceneTime);
    }

    private Point ControllerToScreen(AnimationProject project, NodeId controller, Vector2 q)
    {
        var world = Vector2.Transform(q, ControllerWorld(project, controller));
        // Sheet to screen is pan plus world times Zoom; ToSheet is taken as the inverse of this.
        return new Point(_pan.X + world.X * Zoom, _pan.Y + world.Y * Zoom);
    }

    /// <summary>The controller's LOCAL frame: screen → world → inverse(baked matrix).</summary>
    private Vector2 ScreenToController(
        AnimationProject project,
        NodeId controller,
        Point screen)
    {
        return Vector2.Transform(ToVector(ToSheet(screen)), Inverse(ControllerWorld(project, controller)));
    }

    // The editable rotation parent: the world matrix without the controller's own local matrix.
    // The pose written through SetControllerPose is in THIS space, so every drag samples here.
    private Vector2 ScreenToControllerParent(
        AnimationProject project,
        NodeId controller,
        Point screen)
    {
        var local = project.ControllerLocalMatrix(controller, CurrentFrame);
        // Since world = local × parent, multiplying by the inverse of local on the left leaves
        // only the parent chain.
        var parent = Inverse(local) * ControllerWorld(project, controller);
        return Vector2.Transform(ToVector(ToSheet(screen)), Inverse(parent));
    }

    private bool InsideControllerBox(AnimationProject project, NodeId controller, Point screen)
    {
        if (ControllerBox(project, controller) is not { } box)
        {
            return false;
        }
        // The box is the editable rest rectangle; a point within it is the whole fin saying
        // "move me" — the same promise the explicit translation handle makes.
        var point = ScreenToController(project, controller, screen);
        // Six screen pixels of slack around the box.
        float slack = (float)(6 / Zoom);
        return point.X >= box.Left - slack && point.X <= box.Right + slack &&
               point.Y >= box.Top - slack && point.Y <= box.Bottom + slack;
    }

    private bool ControllerPressed(Point screen, PointerPressedEventArgs e)
    {
        var controller = LiveController;
        if (Tool != ToolKind.Camera || controller.IsNone || Project is not { } project)
        {
            return false;
        }
        var drag = ControllerHit(project, controller, screen, e.KeyModifiers);
        if (drag == ControllerDrag.None)
        {
            return false;
        }
        // A plain move drag may become a reach; holding ctrl always moves the whole rig.
        if (drag == ControllerDrag.Move &&
            !e.KeyModifiers.HasFlag(KeyModifiers.Control) &&
            BeginReach(project, controller, screen))
        {
            drag = ControllerDrag.Reach;
        }
        BeginGroup();
        _controllerDrag = drag;
        // The editable pose AT the current frame: dragging from rest writes the first key there.
        _controllerBase = project.ControllerEditPose(controller, CurrentFrame);
        _controllerStart = ScreenToControllerParent(project, controller, screen);
        var pivot = ControllerPivotOf(project, controller);
        // The press-time pivot is shifted by the base pose's offset, because the pivot travels
        // with the pose translation.
        _controllerPivotStart = new Vector2(pivot.X + _controllerBase.X, pivot.Y + _controllerBase.Y);
        e.Pointer.Capture(this);
        return true;
    }

    private ControllerDrag ControllerHit(AnimationProject project, NodeId controller, Point screen, KeyModifiers keys)
    {
        var corners = ControllerScreenCorners(project, controller);
        if (corners is not null)
        {
            // Hit order: dial within 9 px, then a corner within 9 px to scale. A ring out to 23 px
            // around a corner, outside the box, rotates. Next comes the pivot's 16 px square, then
            // the box.
            if (Distance(RotateHandle(corners), screen) <= 9) return ControllerDrag.Rotate;
            if (ControllerCornerAt(corners, screen) >= 0) return ControllerDrag.Scale;
            if (NearControllerCorner(corners, screen) && !InsideControllerBox(project, controller, screen))
            {
                return ControllerDrag.Rotate;
            }
        }

        var pivot = ControllerToScreen(project, controller, ControllerPivotOf(project, controller));
        if (Math.Abs(pivot.X - screen.X) <= 16 && Math.Abs(pivot.Y - screen.Y) <= 16)
        {
            // Alt on the pivot moves the pivot itself instead of the rig.
            return keys.HasFlag(KeyModifiers.Alt) ? ControllerDrag.Pivot : ControllerDrag.Move;
        }
        return InsideControllerBox(project, controller, screen) ? ControllerDrag.Move : ControllerDrag.None;
    }

    private void ControllerMoved(Point screen, KeyModifiers keys)
    {
        var controller = LiveController;
        if (!ControllerDragging || controller.IsNone || Project is not { } project)
        {
            return;
        }
        if (_controllerDrag == ControllerDrag.Reach)
        {
            ReachMoved(project, screen, keys);
            return;
        }
        if (_controllerDrag == ControllerDrag.Pivot)
        {
            // The pivot is stored in the controller's local frame, unlike the pose, which uses the
            // parent frame.
            project.SetControllerPivot(controller, ScreenToController(project, controller, screen));
            InvalidateVisual();
            return;
        }
        var now = ScreenToControllerParent(project, controller, screen);
        // Base pose is already the EDITABLE pose at the current frame (bound at press by
        // ControllerEditPose).
        var pose = _controllerDrag switch
        {
            ControllerDrag.Rotate => Rotated(now, keys.HasFlag(KeyModifiers.Control)),
            ControllerDrag.Scale => Scaled(now, keys.HasFlag(KeyModifiers.Shift)),
            _ => _controllerBase with
            {
                X = _controllerBase.X + now.X - _controllerStart.X,
                Y = _controllerBase.Y + now.Y - _controllerStart.Y,
            },
        };
        project.SetControllerPose(controller, CurrentFrame, pose);
        InvalidateVisual();
    }

    private ControllerPose Rotated(Vector2 now, bool snap)
    {
        var start = _controllerStart - _controllerPivotStart;
        var current = now - _controllerPivotStart;
        // The pointer's angle change around the pivot, in degrees, is added to the base angle.
        // Ctrl snaps the result to 15° steps, so 37° becomes 30°.
        var angle = _controllerBase.Angle + (float)(Math.Atan2(current.Y, current.X) - Math.Atan2(start.Y, start.X)) * 180 / MathF.PI;
        if (snap)
        {
            angle = MathF.Round(angle / 15) * 15;
        }
        return _controllerBase with { Angle = angle };
    }

    private ControllerPose Scaled(Vector2 now, bool free)
    {
        // Un-rotating by the base angle lines start and current up with the rig's own axes before
        // they are divided per axis.
        var inverseRotation = Matrix3x2.CreateRotation(-_controllerBase.Angle * MathF.PI / 180);
        var start = Vector2.Transform(_controllerStart - _controllerPivotStart, inverseRotation);
        var current = Vector2.Transform(now - _controllerPivotStart, inverseRotation);
        // A press almost on the pivot has no direction to scale along, so the base pose is
        // returned unchanged.
        if (start.Length() < 0.001f)
        {
            return _controllerBase;
        }
        if (!free)
        {
            // The uniform ratio of lengths is never negative, so only a free (Shift) drag can
            // mirror. Example: 50 to 75 scales ×1.5.
            var ratio = current.Length() / start.Length();
            return _controllerBase with
            {
                ScaleX = Limit(_controllerBase.ScaleX * ratio),
                ScaleY = Limit(_controllerBase.ScaleY * ratio),
            };
        }

        // An axis whose start component is near zero keeps its base scale instead of dividing by
        // it.
        var scaleX = MathF.Abs(start.X) < 0.001f ? _controllerBase.ScaleX : _controllerBase.ScaleX * current.X / start.X;
        var scaleY = MathF.Abs(start.Y) < 0.001f ? _controllerBase.ScaleY : _controllerBase.ScaleY * current.Y / start.Y;
        return _controllerBase with { ScaleX = Limit(scaleX), ScaleY = Limit(scaleY) };
    }

    private static float Limit(float scale)
    {
        // Negative scale is a mirror; the magnitude stays between 0.01 and 100.
        var magnitude = Math.Clamp(MathF.Abs(scale), 0.01f, 100f);
        // Example: -0.001 gives -0.01 and 250 gives 100. An exact 0 is not negative, so it becomes
        // +0.01.
        return scale < 0 ? -magnitude : magnitude;
    }

    private void ControllerReleased()
    {
        if (!ControllerDragging)
        {
            return;
        }
        _controllerDrag = ControllerDrag.None;
        _controllerBoxKey = null;
        EndGroup();
        InvalidateVisual();
    }

    /// <summary>The drawn box: the content's own rect, in screen space.</summary>
    private Point[]? ControllerScreenCorners(AnimationProject project, NodeId controller)
    {
        if (ControllerBox(project, controller) is not { } box)
        {
            return null;
        }
        return
        [
            ControllerToScreen(project, controller, new Vector2(box.Left, box.Top)),
            ControllerToScreen(project, controller, new Vector2(box.Right, box.Top)),
            ControllerToScreen(project, controller, new Vector2(box.Right, box.Bottom)),
            ControllerToScreen(project, controller, new Vector2(box.Left, box.Bottom))
        ];
    }

    private static Point RotateHandle(Point[] corners)
    {
        // Outside the top edge, away from the content centre along the edge normal — so the
        // dial always sits clear of the body, whatever way the rig has turned.
        var top = (corners[0] + corners[1]) / 2;
        var centre = (corners[0] + corners[2]) / 2;
        var up = top - centre;
        var length = Math.Sqrt(up.X * up.X + up.Y * up.Y);
        // A collapsed box has no direction, so the handle points straight up on screen.
        var unit = length < 0.001 ? new Point(0, -1) : up / length;
        // The handle sits 26 px out. ControllerHit grabs it within 9 px, while it is drawn with a
        // 5.5 px radius.
        return top + unit * 26;
    }

    private void DrawController(DrawingContext context)
    {
        var controller = LiveController;
        if (controller.IsNone || Project is not { } project)
        {
            return;
        }
        var accent = AppTheme.Get("node.peg");
        var brush = new SolidColorBrush(accent);
        var corners = ControllerScreenCorners(project, controller);
        if (corners is not null && Tool == ToolKind.Camera)
        {
            DrawControllerFrame(context, corners, accent, brush);
        }

        var pivot = ControllerToScreen(project, controller, ControllerPivotOf(project, controller));
        // Dark halo under the accent.
        var ink = new Pen(brush, 2.4, lineCap: PenLineCap.Round);
        // The shadow pen is drawn first so the accent stroke lies on top of its halo.
        foreach (var pen in new IPen[] { ControllerShadow, ink })
        {
            context.DrawLine(pen, new Point(pivot.X - 14, pivot.Y), new Point(pivot.X + 14, pivot.Y));
            context.DrawLine(pen, new Point(pivot.X, pivot.Y - 14), new Point(pivot.X, pivot.Y + 14));
        }
        context.DrawEllipse(null, new Pen(Brushes.White, 1.5), pivot, 8, 8);

        var name = new FormattedText(
            NodeNames.Of(project, controller),
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold),
            12,
            brush);
        context.DrawText(name, new Point(pivot.X + 14, pivot.Y + 6));
    }

    private static void DrawControllerFrame(DrawingContext context, Point[] corners, Color color, IBrush brush)
    {
        var outline = new Pen(new SolidColorBrush(color, 0.9), 1.4, new DashStyle(new double[] { 4, 3 }, 0));
        for (var i = 0; i < 4; i++)
        {
            context.DrawLine(outline, corners[i], corners[(i + 1) % 4]);
        }
        var marker = new Pen(brush, 1.6);
        foreach (var corner in corners)
        {
            context.DrawRectangle(Brushes.White, marker, new Rect(corner.X - 4.5, corner.Y - 4.5, 9, 9));
        }
        var top = (corners[0] + corners[1]) / 2;
        var handle = RotateHandle(corners);
        context.DrawLine(marker, top, handle);
        context.DrawEllipse(Brushes.White, marker, handle, 5.5, 5.5);
    }

    private static int ControllerCornerAt(Point[] corners, Point screen)
    {
        for (var i = 0; i < corners.Length; i++)
        {
            if (Distance(corners[i], screen) <= 9) return i;
        }
        return -1;
    }

    private static bool NearControllerCorner(Point[] corners, Point screen)
    {
        // Anywhere around a corner, so a drag can start a little beside a small body.
        foreach (var corner in corners)
        {
            if (Distance(corner, screen) <= 23) return true;
        }
        return false;
    }
}
