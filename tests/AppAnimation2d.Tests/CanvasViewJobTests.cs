using Avalonia;
using Avalonia.Headless;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;

namespace AppAnimation2d.Tests;

// The canvas view turned by the view model, as the main window joins canvas and viewport.
public class CanvasViewJobTests
{
    [AvaloniaFact]
    public void RotateRight_TurnsTheSheetAboutItsCentre_AndAStrokeLandsUnderThePointer()
    {
        // Start gives the shown main window with its canvas fitted to the view and the undo
        // history cleared.
        var (window, vm, canvas) = DrawingJobTests.Start();
        // The window point is read afresh on each call, so it follows the canvas's current
        // rotation and zoom.
        Point At(float x, float y) => canvas.TranslatePoint(canvas.SheetPoint(x, y), window)!.Value;
        var (w, h) = (vm.Project.Canvas.Width, vm.Project.Canvas.Height);
        // The centre and corner are taken before turning, so they can be compared with where the
        // turn moves them.
        var centre = At(w / 2f, h / 2f);
        var corner = At(0, 0);

        vm.CommandFor("view.rotate.right")!.Execute(null);
        vm.CommandFor("view.rotate.right")!.Execute(null);
        // The layout pass applies the new transform before any point is read back.
        window.UpdateLayout();

        var angle = vm.CanvasRotation;
        Assert.NotEqual(0, angle);
        // The viewport (the canvas's visual parent), the view model and the canvas's
        // RenderTransform must all carry the same angle.
        var viewport = Assert.IsType<CanvasViewport>(canvas.GetVisualParent());
        Assert.Equal(angle, viewport.Rotation);
        Assert.Equal(angle, Assert.IsType<RotateTransform>(canvas.RenderTransform).Angle);
        // The sheet turns about the middle of the view: its centre stays, its corner goes round it.
        var turned = At(w / 2f, h / 2f);
        // The 1.5 px margin allows for rounding through the transforms.
        Assert.InRange(turned.X - centre.X, -1.5, 1.5);
        Assert.InRange(turned.Y - centre.Y, -1.5, 1.5);
        // This converts degrees to radians and turns the corner's offset about the centre. At 90°,
        // an offset of (−100, −50) becomes (+50, −100).
        var (cos, sin) = (Math.Cos(angle * Math.PI / 180), Math.Sin(angle * Math.PI / 180));
        var (dx, dy) = (corner.X - centre.X, corner.Y - centre.Y);
        var cornerNow = At(0, 0);
        Assert.InRange(cornerNow.X - (centre.X + dx * cos - dy * sin), -1.5, 1.5);
        Assert.InRange(cornerNow.Y - (centre.Y + dx * sin + dy * cos), -1.5, 1.5);

        // A stroke dragged along a sheet row on the turned view (a slant on the screen) lies on that row.
        vm.Tool = ToolKind.Brush;
        var layer = vm.ActiveLayer;
        var before = layer.PeekCel(0)?.Strokes.Count ?? 0;
        // The pointer enters before the press, as a real hover does.
        window.MouseMove(At(600, 400), RawInputModifiers.None);
        window.MouseDown(At(600, 400), MouseButton.Left);
        // The drag runs along sheet row 400 in steps of 50, from 650 to 1200 (twelve moves).
        for (var x = 650; x <= 1200; x += 50)
            window.MouseMove(At(x, 400), RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(1200, 400), MouseButton.Left);

        var strokes = layer.PeekCel(0)!.Strokes;
        Assert.Equal(before + 1, strokes.Count);
        var points = strokes[^1].Snapshot().Points;
        // Every point must stay within 4 sheet px of row 400, or the pointer's screen slant leaked
        // into the stroke.
        Assert.All(points.ToArray(), p => Assert.InRange(p.Y, 396f, 404f));
        Assert.InRange(points[0].X, 596f, 604f);
        // The last point only has to pass 1100, not land exactly on 1200.
        Assert.True(points[^1].X > 1100f);

        vm.CommandFor("view.rotate.reset")!.Execute(null);
        window.UpdateLayout();
        // The reset removes the transform altogether rather than leaving a zero-angle one.
        Assert.Null(canvas.RenderTransform);
    }

    // The shading options show where the canvas shades, on the Tone art, and not on the others.
    [AvaloniaFact]
    public void ShadingOptions_ShowWithTheBrushOnTheToneArt_Only()
    {
        var vm = new MainViewModel { Tool = ToolKind.Brush };
        var panel = new AppAnimation2d.App.Views.Panels.ToolOptionsPanel { DataContext = vm };
        var window = new Window { Content = panel };
        window.Show();
        // The shading options are found through their "shademode" radio group. First throws if the
        // panel has none.
        var shadow = panel.GetLogicalDescendants().OfType<RadioButton>()
            .First(r => r.GroupName == "shademode");

        vm.SetDrawArt(ArtLayer.Tone);
        window.UpdateLayout();
        // IsEffectivelyVisible also counts hidden parents, so a hidden container hides the option
        // too.
        Assert.True(shadow.IsEffectivelyVisible);
        foreach (var art in new[] { ArtLayer.Line, ArtLayer.Color, ArtLayer.Underlay })
        {
            vm.SetDrawArt(art);
            window.UpdateLayout();
            Assert.False(shadow.IsEffectivelyVisible);
        }
    }
}
