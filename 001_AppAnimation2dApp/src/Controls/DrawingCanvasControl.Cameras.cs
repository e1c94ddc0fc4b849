/*
 * Draws the camera frame over the sheet and lets the camera tool move, zoom or rotate it by
 * dragging handles. DrawCameraOverlay maps the rest view's corners to screen, then dims the
 * outside, strokes thirds and two safe-area insets as settings ask, and adds handles when the
 * camera is selected under the camera tool. CameraPressed picks a drag kind from the handle under
 * the press, stores the starting view and sheet point, calls BeginGroup and captures the pointer.
 * CameraMoved rebuilds a key from those stored start values on each move, and CameraReleased
 * clears the drag and calls EndGroup.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Camera;
using Geometry = Avalonia.Media.Geometry;
using IBrush = Avalonia.Media.IBrush;
using IPen = Avalonia.Media.IPen;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// The camera pass: frame, safe areas, thirds, and the translucent mask over whatever the
/// camera doesn't see.
/// </summary>
public sealed partial class DrawingCanvasControl
{
    // CameraDrag: the built enum is in src/AppAnimation2d.App/Controls/DrawingCanvasControl.NestedTypes.cs.

    /// <summary>Frame, masks, safe areas and matte for the view that isn't the sheet's.</summary>
    private void DrawCameraOverlay(DrawingContext context)
    {
        // Nothing is drawn while looking through the camera itself, or when the camera is off or
        // has no data.
        if (InCameraView || Project is not { IsCameraOn: true } project || project.CameraData is not { } state)
        {
            return;
        }

        var settings = state.Settings;
        // A hidden frame is still drawn while the camera is selected, so its handles have an
        // outline to sit on.
        if (!settings.ShowFrame && !CameraSelected)
        {
            return;
        }
        var view = project.RestViewAt(CameraTime);
        // The corners are used as a closed loop 0→1→2→3, with edge 0–1 being the one the rotation
        // dial sits beyond.
        var screen = Array.ConvertAll(view.Corners(), c => SheetToScreen(c.X, c.Y));
        var color = AppTheme.Get("node.camera");

        if (settings.DimOutside)
        {
            context.DrawGeometry(DimBrush, null, OutsideGeometry(screen));
        }
        var line = new Pen(new SolidColorBrush(color, 1.0), 2.2);
        for (var i = 0; i < 4; i++)
        {
            // (i + 1) % 4 joins the last corner back to corner 0.
            context.DrawLine(line, screen[i], screen[(i + 1) % 4]);
        }
        var inside = new Pen(new SolidColorBrush(color, 0.55), 1.0, new DashStyle(new double[] { 4, 4 }, 0));

        if (settings.ShowThirds)
        {
            foreach (var fraction in new[] { 1.0 / 3.0, 2.0 / 3.0 })
            {
                // Both lines are interpolated along opposite edges of the mapped frame, so the
                // thirds follow the frame when it is rotated.
                context.DrawLine(inside, Lerp(screen[0], screen[1], fraction), Lerp(screen[3], screen[2], fraction));
                context.DrawLine(inside, Lerp(screen[0], screen[3], fraction), Lerp(screen[1], screen[2], fraction));
            }
        }
        if (settings.ShowSafeArea)
        {
            // Action at 90 %, the more conservative title-safe inside it.
            foreach (var margin in new[] { 0.05, 0.1 })
            {
                // Margin 0.05 gives the inset at 90 % of each side and 0.1 the one at 80 %; (0.05,
                // 0.05) lies 5 % in along both edges from corner 0.
                var a = Corner(screen, margin, margin);
                var b = Corner(screen, 1 - margin, margin);
                var c = Corner(screen, 1 - margin, 1 - margin);
                var d = Corner(screen, margin, 1 - margin);
                context.DrawLine(inside, a, b);
                context.DrawLine(inside, b, c);
                context.DrawLine(inside, c, d);
                context.DrawLine(inside, d, a);
            }
        }
        if (CameraSelected && Tool == ToolKind.Camera)
        {
            DrawCameraHandles(context, screen, color);
        }
    }

    private static Point Lerp(Point a, Point b, double t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>
    /// Bilinear point: u picks a point on edges 0–1 and 3–2, then v moves between those two points;
    /// (0.5, 0.5) is the frame's centre.
    /// </summary>
    private static Point Corner(Point[] c, double u, double v) =>
        Lerp(Lerp(c[0], c[1], u), Lerp(c[3], c[2], u), v);

    /// <summary>The whole canvas minus the frame polygon, filled even-odd.</summary>
    private StreamGeometry OutsideGeometry(Point[] polygon)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // Even-odd turns the second figure into a hole in the first, so the dim brush covers
            // only the canvas outside the frame.
            context.SetFillRule(FillRule.EvenOdd);
            context.BeginFigure(new Point(0, 0), true);
            context.LineTo(new Point(Bounds.Width, 0));
            context.LineTo(new Point(Bounds.Width, Bounds.Height));
            context.LineTo(new Point(0, Bounds.Height));
            context.EndFigure(true);
            context.BeginFigure(polygon[0], true);
            for (var i = 1; i < 4; i++)
            {
                context.LineTo(polygon[i]);
            }
            context.EndFigure(true);
        }
        return geometry;
    }

    /// <summary>The rig's anchors in screen space: a pivot at the centre and a dial just
    /// outside the top edge, where no corner can stand.</summary>
    private (Point pivot, Point[] corners, Point dial) CameraHandles(CameraView view)
    {
        var corners = Array.ConvertAll(view.Corners(), c => SheetToScreen(c.X, c.Y));
        var pivot = SheetToScreen(view.CenterX, view.CenterY);
        var top = Lerp(corners[0], corners[1], 0.5);
        // The dial sits 30 px past the top-edge midpoint along the centre-to-top direction; pivot
        // (100,100) and top (100,60) give up (0,-40), length 40, dial (100,30).
        var up = new Vector(top.X - pivot.X, top.Y - pivot.Y);
        // The floor of 1 avoids dividing by zero when the top midpoint lands on the pivot.
        var length = Math.Max(1, Math.Sqrt(up.X * up.X + up.Y * up.Y));
        return (pivot, corners, new Point(top.X + up.X / length * 30, top.Y + up.Y / length * 30));
    }

    /// <summary>A dial rather than a bare crosshair shows what the control does.</summary>
    private void DrawCameraHandles(DrawingContext context, Point[] screen, Color color)
    {
        var project = Project;
        if (project is null)
        {
            return;
        }
        var (pivot, corners, dial) = CameraHandles(project.RestViewAt(CameraTime));
        var line = new Pen(new SolidColorBrush(color, 1.0), 1.6);
        var paper = new SolidColorBrush(Colors.White);
        var handle = new Pen(new SolidColorBrush(color, 1.0), 2.0);
        // The stem starts at the top-edge midpoint of the frame passed in and ends at the dial.
        context.DrawLine(line, Lerp(screen[0], screen[1], 0.5), dial);
        context.DrawEllipse(paper, handle, dial, 7, 7);
        foreach (var corner in corners)
        {
            context.DrawRectangle(paper, handle, new Rect(corner.X - 6, corner.Y - 6, 12, 12));
        }
        context.DrawLine(handle, new Point(pivot.X - 12, pivot.Y), new Point(pivot.X + 12, pivot.Y));
        context.DrawLine(handle, new Point(pivot.X, pivot.Y - 12), new Point(pivot.X, pivot.Y + 12));
        context.DrawEllipse(null, handle, pivot, 7, 7);
    }

    private bool CameraPressed(Point screen, PointerPressedEventArgs e)
    {
        if (!CameraSelected || Tool != ToolKind.Camera || InCameraView
            || Project is not { IsCameraOn: true } project)
        {
            return false;
        }
        var view = project.RestViewAt(CameraTime);
        var (pivot, corners, dial) = CameraHandles(view);
        CameraDrag grabbed;
        // Tests run in order, so the dial wins over a corner and a corner over the pivot where
        // their grab zones overlap; the pivot uses its own fixed 18.2 px radius.
        if (Distance(dial, screen) <= CameraGrab)
        {
            grabbed = CameraDrag.Rotate;
        }
        else if (Array.Exists(corners, c => Distance(c, screen) <= CameraGrab))
        {
            grabbed = CameraDrag.Zoom;
        }
        else if (Distance(pivot, screen) <= 18.2)
        {
            grabbed = CameraDrag.Move;
        }
        else
        {
            return false;
        }
        // The view and sheet point stored here are what every later move measures from.
        BeginGroup();
        _cameraDrag = grabbed;
        _cameraStartView = view;
        _cameraStartSheet = ToSheet(screen);
        e.Pointer.Capture(this);
        return true;
    }

    private void CameraMoved(Point screen)
    {
        if (_cameraDrag == CameraDrag.None || Project is not { } project)
        {
            return;
        }
        var now = ToSheet(screen);
        var start = _cameraStartView;
        // Fields are overwritten from the press-time view, so each move sets an absolute result
        // instead of adding to the last one.
        var key = project.KeyFromPose(CurrentFrame);
        switch (_cameraDrag)
        {
            case CameraDrag.Move:
                key = key with
                {
                    X = start.CenterX + (float)(now.X - _cameraStartSheet.X),
                    Y = start.CenterY + (float)(now.Y - _cameraStartSheet.Y),
                };
                break;
            case CameraDrag.Zoom:
                // Outward is bigger; the ratio keeps the start point under the cursor.
                var from = Math.Max(1, Distance(_cameraStartSheet, new Point(start.CenterX, start.CenterY)));
                var to = Math.Max(1, Distance(now, new Point(start.CenterX, start.CenterY)));
                key = key with { Zoom = (float)(start.Zoom * from / to) };
                break;
            case CameraDrag.Rotate:
                var a0 = Math.Atan2(_cameraStartSheet.Y - start.CenterY, _cameraStartSheet.X - start.CenterX);
                var a1 = Math.Atan2(now.Y - start.CenterY, now.X - start.CenterX);
                // The angle swept about the start centre since the press, in degrees, is added to
                // the starting rotation.
                key = key with { Rotation = start.Rotation + (float)((a1 - a0) * 180 / Math.PI) };
                break;
        }
        project.SetCameraKey(key);
        InvalidateVisual();
    }

    private void CameraReleased()
    {
        // A release with no drag in progress skips EndGroup, so it only follows a BeginGroup from
        // a press that grabbed a handle.
        if (_cameraDrag == CameraDrag.None)
        {
            return;
        }
        _cameraDrag = CameraDrag.None;
        EndGroup();
        InvalidateVisual();
    }
}
