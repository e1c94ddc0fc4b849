/*
 * Drives the camera, camera moves and perspective guides through a MainViewModel. Some tests host
 * a real panel or canvas in a headless window, so buttons, toggle switches and mouse input go
 * through the view. Camera tests add a camera first; the inspector's key, ease, fit and cut
 * commands act on the current frame, so the frame is set before each of them. Perspective tests
 * place a guide with UsePerspectiveCommand and read it back from PerspectiveHost. Shown windows
 * are closed and models disposed at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views.Panels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Perspective;

namespace AppAnimation2d.Tests;

// Jobs: the camera (add or select, view through it, keys and easing, fit to the sheet, output presets,
// several cameras and cuts); camera move presets and shake; perspective guides and the snapping magnet.
public class CameraJobTests
{
    [AvaloniaFact]
    public void Camera_AddedOnce_KeyedEasedAndFitted_AndSeenThrough()
    {
        var vm = new MainViewModel();
        Assert.False(vm.HasCamera);
        // A new project has no camera, so viewing through one stays off.
        vm.ToggleThroughCameraCommand.Execute(null);
        Assert.False(vm.ThroughCamera); // nothing to look through yet

        vm.AddOrSelectCameraCommand.Execute(null);
        var camera = vm.Project.CameraNode;
        // The second call selects the existing camera instead of adding another, which leaves one
        // camera shown in the inspector.
        vm.AddOrSelectCameraCommand.Execute(null);
        Assert.Single(vm.Project.Cameras);
        Assert.Equal(camera, vm.Inspector.Node);
        Assert.True(vm.Inspector.IsCamera);

        vm.ToggleThroughCameraCommand.Execute(null);
        Assert.True(vm.ThroughCamera);

        var inspector = vm.Inspector;
        vm.CurrentFrame = 6;
        // With no key at frame 6 the ease call changes nothing; once a key is added, the same
        // parameter turns easing in on.
        inspector.SetCameraEaseCommand.Execute("1");
        Assert.Null(vm.Project.CameraKeyAt(6)); // no key here to ease
        inspector.AddCameraKeyCommand.Execute(null);
        Assert.True(inspector.HasCameraKey);
        inspector.SetCameraEaseCommand.Execute("1");
        Assert.True(inspector.EaseIn);

        // The first preset not 1920 wide is picked so the width change can be seen;
        // OutputLikeSheet then sets the output width back to the sheet width.
        inspector.PickOutputPresetCommand.Execute(inspector.OutputPresets.First(p => p.Width != 1920));
        var settings = vm.Project.CameraData!.Settings;
        Assert.NotEqual(1920, settings.OutputWidth);
        inspector.OutputLikeSheetCommand.Execute(null);
        Assert.Equal(vm.Project.Canvas.Width, vm.Project.CameraData!.Settings.OutputWidth);

        vm.CurrentFrame = 12;
        // Fitting at frame 12 keys the camera centred on the sheet (X at half the canvas width) at
        // zoom 1.
        inspector.FitCameraToSheetCommand.Execute(null);
        var fitted = vm.Project.CameraKeyAt(12)!;
        Assert.Equal(vm.Project.Canvas.Width / 2f, fitted.X);
        Assert.Equal(1f, fitted.Zoom);

        // Remove deletes only the key at frame 12; Clear removes the rest, including the one at
        // frame 6.
        inspector.RemoveCameraKeyCommand.Execute(null);
        Assert.Null(vm.Project.CameraKeyAt(12));
        inspector.ClearCameraKeysCommand.Execute(null);
        Assert.Empty(vm.Project.CameraData!.Keys);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void SeveralCameras_CutBetweenThem_AndTheCutIsFollowedOnTheTimeline()
    {
        var vm = new MainViewModel();
        vm.AddOrSelectCameraCommand.Execute(null);
        var first = vm.Project.CameraNode;
        // AddAnother selects the new camera in the inspector, so the next cut goes to it.
        vm.Inspector.AddAnotherCameraCommand.Execute(null);
        var second = vm.Inspector.Node;
        Assert.Equal(2, vm.Project.Cameras.Count);
        Assert.NotEqual(first, second);
        Assert.True(vm.Inspector.HasSeveralCameras);

        vm.CurrentFrame = 10;
        // Cuts go to the inspected camera: the second at frame 10, then the first at frame 0.
        vm.Inspector.CutHereCommand.Execute(null);
        Assert.True(vm.Inspector.HasCutHere);
        vm.Inspector.Inspect(first);
        vm.CurrentFrame = 0;
        vm.Inspector.CutHereCommand.Execute(null);
        Assert.Equal(2, vm.Project.CameraCuts.Count);

        // The project camera follows the playhead: frame 15 is past the cut at 10, and frame 3
        // falls under the cut at 0.
        vm.CurrentFrame = 15;
        Assert.Equal(second, vm.Project.CameraNode);
        vm.CurrentFrame = 3;
        Assert.Equal(first, vm.Project.CameraNode);

        vm.CurrentFrame = 10;
        // Removing the cut at frame 10 leaves only the one at 0.
        vm.Inspector.RemoveCutHereCommand.Execute(null);
        Assert.Single(vm.Project.CameraCuts);
        vm.Dispose();
    }

    [AvaloniaTheory]
    [InlineData("PushIn")]
    [InlineData("PullOut")]
    [InlineData("PanLeft")]
    [InlineData("TiltUp")]
    [InlineData("SnapZoom")]
    [InlineData("DutchTilt")]
    [InlineData("Travel")]
    [InlineData("DollyIn")]
    [InlineData("Vertigo")]
    [InlineData("Orbit")]
    [InlineData("Impact")]
    public void CameraMoves_EachButtonKeysTheMoveOverItsLength(string move)
    {
        var vm = new MainViewModel();
        vm.AddOrSelectCameraCommand.Execute(null);
        // The view is shown in a window so that its logical tree is built; the button is found by
        // a CommandParameter equal to the move name, and Single fails if none or several match.
        var view = new CameraMovesView { DataContext = vm.Inspector };
        var window = new Window { Content = view };
        window.Show();
        var button = view.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.CommandParameter == move);
        vm.CurrentFrame = 2;

        button.Command!.Execute(button.CommandParameter);

        var from = vm.Project.CameraKeyAt(2);
        // A move keys its start frame and the frame one second later (the author fps); blanking
        // both frames with "with" makes the keys compare by content alone.
        var to = vm.Project.CameraKeyAt(2 + vm.Project.AuthorFps);
        Assert.NotNull(from);
        Assert.NotNull(to);
        Assert.NotEqual(from! with { Frame = 0 }, to! with { Frame = 0 });
        // The note gives the frames one higher than the keys: 3 and 3 + fps for keys at 2 and 2 +
        // fps.
        Assert.Equal(Loc.F("camera.moves.done", Loc.T("camera.move." + move.ToLowerInvariant()), 3, 3 + vm.Project.AuthorFps),
            vm.StatusNote);
        // Only the Impact move switches on shake.
        Assert.Equal(move == "Impact", vm.Project.CameraData!.Settings.ShakeOn);
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void CameraMove_WithoutACamera_KeysNothing()
    {
        var vm = new MainViewModel();
        // With no camera, neither a known move nor an unknown name creates any camera data.
        vm.Inspector.ApplyCameraMoveCommand.Execute("PushIn");
        vm.Inspector.ApplyCameraMoveCommand.Execute("NoSuchMove");
        Assert.Null(vm.Project.CameraData);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Shake_IsSwitchedOnTheCamera()
    {
        var vm = new MainViewModel();
        vm.AddOrSelectCameraCommand.Execute(null);
        // The inspector's ShakeOn writes straight into the camera's settings.
        vm.Inspector.ShakeOn = true;
        Assert.True(vm.Project.CameraData!.Settings.ShakeOn);
        vm.Dispose();
    }

    // ---- Perspective guides ----------------------------------------------------

    [AvaloniaTheory]
    [InlineData("OnePoint", 1)]
    [InlineData("TwoPoint", 2)]
    [InlineData("ThreePoint", 3)]
    public void UsePerspective_FromTheMenu_PlacesTheGuide(string kind, int points)
    {
        var vm = new MainViewModel();
        // The name is parsed as a PerspectiveKind, and the guide gets as many points as its kind
        // says.
        vm.UsePerspectiveCommand.Execute(kind);
        var guide = vm.PerspectiveHost.Perspective!;
        Assert.Equal(Enum.Parse<PerspectiveKind>(kind), guide.Kind);
        Assert.Equal(points, guide.Points.Length);
        Assert.True(vm.PerspectiveVisible);

        vm.ClearPerspectiveCommand.Execute(null);
        Assert.Null(vm.PerspectiveHost.Perspective);
        // After clearing, an unknown kind name places no guide.
        vm.UsePerspectiveCommand.Execute("Nothing");
        Assert.Null(vm.PerspectiveHost.Perspective);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void PerspectivePanel_BindsItsModel_BoxHorizonPointsAndPresets()
    {
        var vm = new MainViewModel();
        var panel = new PerspectivePanel { DataContext = vm };
        var window = new Window { Width = 400, Height = 1200, Content = panel };
        window.Show();
        var model = vm.PerspectivePanel;
        // The toggle switches are gathered after Show; the magnet is taken as the second one, so
        // its place depends on the panel's order.
        var toggles = panel.GetLogicalDescendants().OfType<ToggleSwitch>().ToList();
        // One tile per kind of guide (the enum's other names for the fisheyes are not kinds of their own).
        Assert.Equal(7, model.Kinds.Count);

        model.Kinds.Single(k => k.Kind == PerspectiveKind.Infinite).UseCommand.Execute(null);
        // Refresh is called after the command so the panel model reads the new guide back from the
        // host.
        vm.PerspectivePanel.Refresh();
        Assert.Equal(PerspectiveKind.Infinite, vm.PerspectiveHost.Perspective!.Kind);
        int before = vm.PerspectiveHost.Perspective.Points.Length;
        // AddPoint adds exactly one vanishing point to the guide.
        model.AddPointCommand.Execute(null);
        Assert.Equal(before + 1, vm.PerspectiveHost.Perspective.Points.Length);

        // The magnet switch is the guide's snap.
        var magnet = toggles[1];
        magnet.IsChecked = false;
        Assert.False(vm.PerspectiveHost.PerspectiveLook.Snap);

        model.CreateBoxCommand.Execute(null);
        // HasBox is only updated by Refresh, so Refresh follows each box command.
        model.Refresh();
        Assert.True(model.HasBox);
        model.ReleaseBoxCommand.Execute(null);
        model.Refresh();
        Assert.False(model.HasBox);

        model.Horizon = 12;
        model.ResetHorizonCommand.Execute(null);
        Assert.Equal(0, model.Horizon);

        // The preset is saved under its name; Single fails unless exactly one matches. Applying it
        // after Clear brings a guide back, and removing it deletes the preset.
        model.PresetName = "street";
        model.SavePresetCommand.Execute(null);
        var preset = Assert.Single(model.Presets, p => p.Name == "street");
        model.ClearCommand.Execute(null);
        Assert.Null(vm.PerspectiveHost.Perspective);
        preset.ApplyCommand.Execute(null);
        Assert.NotNull(vm.PerspectiveHost.Perspective);
        preset.RemoveCommand.Execute(null);
        Assert.DoesNotContain(model.Presets, p => p.Name == "street");
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void PerspectiveMagnet_PullsABrushStrokeOntoAGuideLine()
    {
        var vm = new MainViewModel();
        vm.UsePerspectiveCommand.Execute("OnePoint");
        var canvas = new DrawingCanvasControl
        {
            Project = vm.Project,
            ActiveLayer = vm.ActiveLayer,
            Tool = ToolKind.Brush,
            BrushColor = Colors.Black,
            BrushSize = 8,
            PerspectiveHost = vm.PerspectiveHost,
        };
        var window = new Window { Width = 800, Height = 600, Content = canvas };
        window.Show();
        // FitToView sets the view so that SheetPoint maps sheet coordinates to window positions
        // for the mouse.
        canvas.FitToView();
        // The one-point guide's only vanishing point.
        var vp = vm.PerspectiveHost.Perspective!.Points[0];

        // A wobbly stroke heading at the vanishing point from the lower left.
        var start = (X: vp.X - 600, Y: vp.Y + 300);
        window.MouseMove(canvas.SheetPoint(start.X, start.Y));
        window.MouseDown(canvas.SheetPoint(start.X, start.Y), MouseButton.Left);
        // Twelve moves with t up to 0.5 travel 300 right and 150 up, ending where the mouse is
        // released, with a wobble that alternates between +6 and -6 px.
        for (int i = 1; i <= 12; i++)
        {
            float t = i / 24f;
            window.MouseMove(canvas.SheetPoint(start.X + 600 * t, start.Y - 300 * t + (i % 2 == 0 ? 6 : -6)),
                RawInputModifiers.LeftMouseButton);
        }
        window.MouseUp(canvas.SheetPoint(start.X + 300, start.Y - 150), MouseButton.Left);

        // The single stroke on cel 0 of the active layer, in sheet coordinates.
        var points = vm.ActiveLayer.PeekCel(0)!.Strokes.Single().Snapshot().Points.ToArray();
        Assert.True(points.Length > 3);
        // Every point sits on one line through the vanishing point.
        var a = points[0];
        foreach (var p in points)
        {
            // The cross product of (p − vp) and (a − vp), divided by |a − vp|, is p's distance
            // from the line through the vanishing point and the first point, which must stay
            // within 1.5 px.
            float cross = (p.X - vp.X) * (a.Y - vp.Y) - (p.Y - vp.Y) * (a.X - vp.X);
            float length = MathF.Sqrt((a.X - vp.X) * (a.X - vp.X) + (a.Y - vp.Y) * (a.Y - vp.Y));
            Assert.InRange(cross / length, -1.5f, 1.5f);
        }
        window.Close();
        vm.Dispose();
    }
}
