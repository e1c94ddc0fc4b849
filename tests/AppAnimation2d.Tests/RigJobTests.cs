/*
 * Drives the rigging features through MainViewModel and, where pointer input matters, through a
 * DrawingCanvasControl or panel shown in a headless Avalonia window. Tests build a layer of
 * straight strokes, often give it a two-bone rig, run commands, and check project state and the
 * localized StatusNote. Refusals (a locked layer, nothing rigged, no room before the last frame)
 * are checked by the note and an unchanged project. Drags are given in sheet coordinates and
 * turned into window points through SheetPoint, so the canvas must be shown and fitted first.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views.Panels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Tests;

// Jobs: depth and multiplane; bones and deformers (the Deform tool, rig keys, bake, remove, controls);
// joints, split a piece, patch and join; test bend and the rig check; puppeteer pose pads and head turn; blink.
public class RigJobTests
{
    private const uint Ink = 0xFF000000;

    private static Stroke Line(float x0, float y0, float x1, float y1)
    {
        var stroke = new Stroke(Ink, 4, false);
        // Eleven evenly spaced points including both ends: Line(300, 300, 700, 300) puts one every
        // 40 units. The last point, Points[^1], is what several tests watch move.
        for (var i = 0; i <= 10; i++)
            stroke.Add(new StrokePoint(x0 + (x1 - x0) * i / 10, y0 + (y1 - y0) * i / 10));
        stroke.Seal();
        return stroke;
    }

    /// <summary>A canvas over the view model's project and active layer, in a window, fitted.</summary>
    private static (Window Window, DrawingCanvasControl Canvas) CanvasOf(MainViewModel vm, ToolKind tool)
    {
        var canvas = new DrawingCanvasControl
        {
            Project = vm.Project,
            ActiveLayer = vm.ActiveLayer,
            Tool = tool,
            BrushColor = Colors.Black,
            BrushSize = 8,
        };
        var window = new Window { Width = 800, Height = 600, Content = canvas };
        window.Show();
        canvas.FitToView();
        return (window, canvas);
    }

    /// <summary>
    /// Presses at the first point, moves with the left button held through the rest, and releases
    /// at the last; a single point gives a press and release in place.
    /// </summary>
    private static void Drag(Window window, DrawingCanvasControl canvas, params (float X, float Y)[] sheet)
    {
        window.MouseMove(canvas.SheetPoint(sheet[0].X, sheet[0].Y));
        window.MouseDown(canvas.SheetPoint(sheet[0].X, sheet[0].Y), MouseButton.Left);
        foreach (var (x, y) in sheet.Skip(1))
            window.MouseMove(canvas.SheetPoint(x, y), RawInputModifiers.LeftMouseButton);
        window.MouseUp(canvas.SheetPoint(sheet[^1].X, sheet[^1].Y), MouseButton.Left);
    }

    // ---- Depth and multiplane ------------------------------------------------

    [AvaloniaFact]
    public void DepthPanel_AddsTheCamera_SpreadsAndSortsTheLayers_AndSetsTheReference()
    {
        var vm = new MainViewModel();
        vm.AddLayerCommand.Execute(null);
        vm.AddLayerCommand.Execute(null);
        var depth = vm.DepthPanel;
        // Three layers and no camera yet, so the panel asks for one.
        Assert.True(depth.NeedsCamera);

        depth.CreateCameraCommand.Execute(null);
        Assert.True(depth.HasCamera);

        depth.SpreadCommand.Execute(null);
        var layers = vm.Project.Layers;
        // Spread gives three layers distances 100, 50 and 0, from the first in the list to the
        // last.
        Assert.Equal([100f, 50f, 0f], layers.Select(l => depth.DistanceOf(l)).ToArray());

        // The bottom layer is brought to the front; sorting puts it on top.
        var bottom = layers[0];
        vm.ActiveLayer = bottom;
        depth.LayerDistance = -50;
        depth.SortLayersCommand.Execute(null);
        Assert.Same(bottom, vm.Project.Layers[^1]);

        // The depth reference becomes the centre of the rest view at frame 0.
        depth.UseReferenceCommand.Execute(null);
        var view = vm.Project.RestViewAt(0);
        Assert.Equal(new Vector2(view.CenterX, view.CenterY), vm.Project.CameraData!.Settings.DepthReference);

        // Moving the camera is handed to the canvas by switching the tool to CameraMove.
        depth.MoveCameraCommand.Execute(null);
        Assert.Equal(ToolKind.CameraMove, vm.Tool);
        vm.Dispose();
    }

    [AvaloniaTheory]
    [InlineData(false, "depth.turn.done")]
    [InlineData(true, "depth.turn.none")]
    public void DepthPanel_TurnBackground_TurnsAnUnlockedDrawing_AndSaysWhenItCannot(bool locked, string note)
    {
        var vm = new MainViewModel();
        vm.ActiveLayer.Cel(0).Add(Line(100, 100, 900, 500));
        vm.ActiveLayer.IsLocked = locked;

        // Unlocked, the drawing is turned and gets a rig with the "done" note; locked, it gets no
        // rig and the "none" note.
        vm.DepthPanel.TurnBackgroundCommand.Execute(null);

        Assert.Equal(Loc.T(note), vm.StatusNote);
        Assert.Equal(!locked, vm.ActiveLayer.HasRig);
        vm.Dispose();
    }

    // ---- Bones and deformers -------------------------------------------------

    [AvaloniaFact]
    public void DeformTool_DrawsABone_AppliesTheRig_ThenADragKeysThePose()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        // A horizontal line from x 300 to 700 for the bone to follow.
        layer.Cel(0).Add(Line(300, 300, 700, 300));
        var (window, canvas) = CanvasOf(vm, ToolKind.Deform);
        canvas.DeformMode = DeformMode.Bones;

        // The bone is drawn along the line, from its start to its end, then applied (the tick).
        Drag(window, canvas, (300, 300), (500, 300), (700, 300));
        // Drawing the bone alone does not rig the layer; only DeformApply does.
        Assert.False(layer.HasRig);
        canvas.DeformApply();
        Assert.True(layer.HasRig);
        Assert.Single(layer.Rig!.Bones.ToArray());

        // Now the tool animates it: dragging the tip down keys a pose at this frame.
        Drag(window, canvas, (700, 300), (650, 400), (600, 500));
        Assert.True(layer.HasRigKey(0));
        var end = layer.Snapshot(0, true)[0].Points[^1];
        // The tip was dragged from y 300 down to 500, so the keyed end must sit well below its
        // rest height.
        Assert.True(end.Y > 350, $"the end stays at {end.Y}");
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void RigMenu_KeysBakesAndRemovesTheRig_AndTogglesTheControls()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        layer.Cel(0).Add(Line(100, 100, 300, 100));
        layer.Hold(0, 10);
        // Two five-unit bones end to end, 100→200 and 200→300 along the line; WithBone returns a
        // nullable, hence the !.
        layer.SetRig(RigData.NewBones().WithBone(new(100, 100), new(200, 100), 5)!
            .WithBone(new(200, 100), new(300, 100), 5)!);
        // A pose keyed at frame 10 moves the line's end there; frame 5, used next, has no key of
        // its own.
        layer.SetRigKey(10, new RigPose([default, default, default, new(-100, 100)]));

        vm.CurrentFrame = 5;
        vm.AddRigKeyCommand.Execute(null);
        Assert.True(layer.HasRigKey(5));
        vm.RemoveRigKeyCommand.Execute(null);
        Assert.False(layer.HasRigKey(5));

        // The toggle is read from the view model but checked on the layer, so the command must
        // carry the flag through to the active layer.
        bool shown = vm.ShowDeformers;
        vm.ToggleDeformersCommand.Execute(null);
        Assert.Equal(!shown, layer.ShowDeformers);

        // The bent end at frame 10 before baking; afterwards the baked drawing must put it within
        // one unit of the same height.
        var bent = layer.Snapshot(10, true)[0].Points[^1];
        vm.BakeRigCommand.Execute(null);
        Assert.False(string.IsNullOrEmpty(vm.StatusNote));
        Assert.InRange(layer.Snapshot(10, true)[0].Points[^1].Y, bent.Y - 1, bent.Y + 1);

        vm.RemoveRigCommand.Execute(null);
        Assert.False(layer.HasRig);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void RigMenu_OnALockedLayer_LeavesTheRigAndSaysSo()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        layer.Cel(0).Add(Line(100, 100, 300, 100));
        layer.SetRig(RigData.NewBones().WithBone(new(100, 100), new(300, 100), 5)!);
        layer.IsLocked = true;

        // On a locked layer both commands are refused: the rig stays, frame 0 gets no key, and a
        // note explains.
        vm.AddRigKeyCommand.Execute(null);
        vm.RemoveRigCommand.Execute(null);

        Assert.True(layer.HasRig);
        Assert.False(layer.HasRigKey(0));
        Assert.False(string.IsNullOrEmpty(vm.StatusNote));
        vm.Dispose();
    }

    // ---- Joints, split a piece, patch and join; test bend ------------------------

    [AvaloniaFact]
    public void SplitPiece_LiftsTheSelection_ThenJointPatchAndTestBendWorkOnThePiece()
    {
        var vm = new MainViewModel();
        var body = vm.ActiveLayer;
        body.Cel(0).Add(Line(100, 300, 400, 300));
        var arm = Line(400, 300, 700, 300);
        body.Cel(0).Add(arm);
        var (window, canvas) = CanvasOf(vm, ToolKind.Select);
        // The canvas serves as the stroke selection the split and joint commands read.
        vm.StrokeSelection = canvas;
        Assert.False(vm.SplitPieceCommand.CanExecute(null));

        canvas.SelectAll();
        // SelectAll alone does not change CanExecute; NotifyStrokeSelection makes the view model
        // read the selection again, which turns SplitPiece from false to true.
        vm.NotifyStrokeSelection();
        Assert.True(vm.SplitPieceCommand.CanExecute(null));
        // The selected strokes go onto a new layer that becomes active, and the project now holds
        // two layers, the new one with a controller.
        vm.SplitPieceCommand.Execute(null);

        var piece = vm.ActiveLayer;
        Assert.NotSame(body, piece);
        Assert.Equal(2, vm.Project.Layers.Count);
        Assert.True(vm.Project.HasController(piece));

        // The piece's peg makes the bend test possible; it opens the rig check over the chain.
        RigCheckViewModel? check = null;
        // The rig check is handed out through this event, so the handler is attached before the
        // command runs.
        vm.RigCheckRequested += m => check = m;
        Assert.True(vm.TestBendCommand.CanExecute(null));
        vm.TestBendCommand.Execute(null);
        Assert.NotNull(check);

        // Patch it over the body, then off again.
        Assert.True(vm.TogglePatchCommand.CanExecute(null));
        vm.TogglePatchCommand.Execute(null);
        Assert.True(vm.IsPatchOn);
        vm.TogglePatchCommand.Execute(null);
        Assert.False(vm.IsPatchOn);

        // A joint ring goes into the piece, at the middle of its picked strokes.
        int before = piece.Cel(0).Strokes.Count;
        Assert.False(vm.JointCommand.CanExecute(null)); // the new peg has no pivot yet and nothing is picked
        // The canvas is pointed at the piece so the selection made next is the piece's strokes.
        canvas.ActiveLayer = piece;
        canvas.SelectAll();
        vm.NotifyStrokeSelection();
        Assert.True(vm.JointCommand.CanExecute(null));
        vm.JointCommand.Execute(null);
        // The joint adds one ring stroke to the piece's frame 0.
        Assert.Equal(before + 1, piece.Cel(0).Strokes.Count);
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void RigCheck_FindsAnEmptyPiece_AndTheBendTestIsOffWithoutAPeg()
    {
        var vm = new MainViewModel();
        // With one plain layer and no peg, the bend test cannot run.
        Assert.False(vm.TestBendCommand.CanExecute(null));
        vm.ActiveLayer.Cel(0).Add(Line(100, 300, 400, 300));
        var (window, canvas) = CanvasOf(vm, ToolKind.Select);
        vm.StrokeSelection = canvas;
        canvas.SelectAll();
        vm.SplitPieceCommand.Execute(null);
        var piece = vm.ActiveLayer;
        // Emptying the piece is the fault the rig check must report: not clean, with at least one
        // line.
        piece.Cel(0).Clear();

        var check = new RigCheckViewModel(vm.Project, piece, 0);

        Assert.False(check.IsClean);
        Assert.NotEmpty(check.Lines);
        window.Close();
        vm.Dispose();
    }

    // ---- Puppeteer pose pads ---------------------------------------------------

    private static (MainViewModel Vm, Layer Layer, PuppeteerViewModel Pads) Rigged()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        layer.Cel(0).Add(Line(100, 100, 300, 100));
        layer.Hold(0, 40);
        // The same two bones as above over a line held for 40 frames, enough room for turns and
        // blinks later.
        layer.SetRig(RigData.NewBones().WithBone(new(100, 100), new(200, 100), 5)!
            .WithBone(new(200, 100), new(300, 100), 5)!);
        return (vm, layer, vm.Puppeteer);
    }

    [AvaloniaFact]
    public void Puppeteer_CreatesAPad_PosesCopiesAndResetsACell_KeysAndDeletes()
    {
        var (vm, layer, pads) = Rigged();
        pads.NewKind = 0; // gaze grid
        pads.CreatePadCommand.Execute(null);
        var pad = Assert.Single(vm.Project.Pads);
        Assert.NotNull(pads.Selected);

        // Picking a cell switches the pads into posing mode.
        pads.PickCell(0);
        Assert.True(pads.IsPosingMode);
        // The pose is set on the project directly; SetPadCellRig returns true when the pad, cell
        // and node are accepted.
        Assert.True(vm.Project.SetPadCellRig(pad.Id, 0, layer.Node, new RigPose([default, default, default, new(-100, 100)])));
        pads.CopyCellCommand.Execute(null);
        pads.PickCell(2);
        Assert.True(pads.CanPaste);
        // Cell 0 is copied and pasted onto cell 2, which then counts as posed; Reset makes it
        // unposed again.
        pads.PasteCellCommand.Execute(null);
        Assert.True(vm.Project.FindPad(pad.Id)!.IsPosed(2));
        pads.ResetCellCommand.Execute(null);
        Assert.False(vm.Project.FindPad(pad.Id)!.IsPosed(2));

        pads.MirrorLeftToRightCommand.Execute(null);
        Assert.Equal(Loc.T("pad.note.mirrored"), vm.StatusNote);
        pads.FillPointsCommand.Execute(null);
        Assert.False(string.IsNullOrEmpty(vm.StatusNote));

        pads.Value = new Point(0, 0);
        // Keying with value (0, 0) ends posing and writes a key at the current frame, frame 0.
        pads.KeyCommand.Execute(null);
        Assert.False(pads.IsPosingMode);
        Assert.NotNull(vm.Project.FindPad(pad.Id)!.Track.KeyAt(0));

        pads.DeletePadCommand.Execute(null);
        Assert.Empty(vm.Project.Pads);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Puppeteer_WithNothingRigged_MakesNoPadAndSaysSo()
    {
        var vm = new MainViewModel();
        // With no rigged layer there is nothing for a pad to drive, so none is made and the note
        // says so.
        vm.Puppeteer.CreatePadCommand.Execute(null);
        Assert.Empty(vm.Project.Pads);
        Assert.Equal(Loc.T("pad.targets.none"), vm.StatusNote);
        vm.Dispose();
    }

    // The puppeteer panel in a window, on the Face sample.
    static (MainViewModel, PuppeteerPanel, Window) FacePanel()
    {
        var vm = new MainViewModel();
        vm.StartFaceSample();
        var panel = new PuppeteerPanel { DataContext = vm };
        var window = new Window { Width = 400, Height = 1400, Content = panel };
        window.Show();
        return (vm, panel, window);
    }

    // The panel's Pose cells toggle starts posing, and the posing block shows.
    [AvaloniaFact]
    public void PuppeteerPanel_PoseCellsToggle_StartsPosingAndShowsItOn()
    {
        var (vm, panel, window) = FacePanel();
        // The toggle is found by its localized label.
        var toggle = panel.GetVisualDescendants().OfType<ToggleButton>().Single(t => t.Content as string == Loc.T("pad.pose"));

        // The click lands 8 units inside the toggle, converted to window coordinates.
        window.MouseDown(toggle.TranslatePoint(new Point(8, 8), window)!.Value, MouseButton.Left);
        window.MouseUp(toggle.TranslatePoint(new Point(8, 8), window)!.Value, MouseButton.Left);
        // RunJobs lets queued UI updates run, so the binding and the banner's visibility are
        // current before checking.
        Dispatcher.UIThread.RunJobs();

        Assert.True(vm.Puppeteer.IsPosingMode);
        Assert.True(toggle.IsChecked);
        Assert.Contains(panel.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == vm.Puppeteer.PosingBanner);
        window.Close();
        vm.Dispose();
    }

    // The drawing box shows "(No swap)" on a cell never posed, after a cell was given a drawing: a cell
    // change ends and begins posing, and the box's list is rebuilt on the way.
    [AvaloniaFact]
    public void PuppeteerPanel_ANeverPosedCell_ShowsNoSwapInTheDrawingBox()
    {
        var (vm, panel, window) = FacePanel();
        var puppeteer = vm.Puppeteer;
        var mouth = vm.Project.Layers.Single(l => l.Name == Loc.T("sample.face.mouth"));
        // Pasting a stroke on frame 9 gives the mouth a second drawing, so the box has an item at
        // index 2 to pick.
        mouth.PasteCel(9, [Line(10, 10, 30, 30)]);              // a second drawing to swap to
        vm.ActiveLayer = mouth;
        puppeteer.NewSize = 1;                                  // a 3×3 gaze pad
        puppeteer.CreatePadCommand.Execute(null);
        puppeteer.IsPosingMode = true;
        Dispatcher.UIThread.RunJobs();
        // The drawing box is the combo bound to the very DrawingChoices list of the puppeteer.
        var box = panel.GetVisualDescendants().OfType<ComboBox>().Single(b => ReferenceEquals(b.ItemsSource, puppeteer.DrawingChoices));
        box.SelectedIndex = 2;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, puppeteer.DrawingChoice);

        // Cell 0 was never posed: changing cell ends and begins posing, the box's list is rebuilt,
        // and the choice falls back to 0, "(No swap)".
        puppeteer.PickCell(0);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(0, puppeteer.DrawingChoice);
        Assert.Equal(Loc.T("pad.drawing.none"), box.SelectedItem);
        window.Close();
        vm.Dispose();
    }

    // Another kind in the new-pad box shows that kind's default size, and + makes it.
    [AvaloniaFact]
    public void PuppeteerPanel_AnotherKind_ShowsItsDefaultSize_AndPlusMakesIt()
    {
        var (vm, panel, window) = FacePanel();
        var puppeteer = vm.Puppeteer;
        var box = panel.GetVisualDescendants().OfType<ComboBox>().Single(b => b.ItemsSource is string[] names && names.SequenceEqual(puppeteer.SizeNames));

        // Kind 3 defaults to eight views; the size box must show that label and the pad made next
        // has eight columns.
        puppeteer.NewKind = 3;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(Loc.F("pad.size.views", 8), box.SelectedItem);
        puppeteer.CreatePadCommand.Execute(null);
        Assert.Equal(8, vm.Project.Pads[^1].Columns);
        window.Close();
        vm.Dispose();
    }

    // With On canvas ticked the selected pad stands over the canvas, poses and keys when dragged, and unticked hides.
    [AvaloniaFact]
    public void MainWindow_PadOverTheCanvas_KeysWhereItIsDragged_AndHidesWhenUnticked()
    {
        var (window, vm, _) = DrawingJobTests.Start();
        vm.StartFaceSample();
        Dispatcher.UIThread.RunJobs();
        // The pad over the canvas is the PosePadControl outside the puppeteer panel.
        var pad = window.GetVisualDescendants().OfType<PosePadControl>()
            .Single(p => !p.GetVisualAncestors().OfType<PuppeteerPanel>().Any());
        Assert.True(pad.IsEffectivelyVisible);

        // A press at (66, 66) dragged to (17, 17) inside the pad ends on the top-left cell, whose
        // value is zero.
        window.MouseDown(pad.TranslatePoint(new Point(66, 66), window)!.Value, MouseButton.Left);
        window.MouseMove(pad.TranslatePoint(new Point(17, 17), window)!.Value, RawInputModifiers.LeftMouseButton);
        window.MouseUp(pad.TranslatePoint(new Point(17, 17), window)!.Value, MouseButton.Left);

        Assert.Equal(Vector2.Zero, vm.Puppeteer.Selected!.Pad.ValueAt(vm.CurrentFrame)); // the top-left cell, keyed
        // Unticking On canvas hides the overlay once queued layout runs.
        vm.Puppeteer.ShowOnCanvas = false;
        Dispatcher.UIThread.RunJobs();
        Assert.False(pad.IsEffectivelyVisible);
        window.Hide();
    }

    [AvaloniaFact]
    public void HeadTurn_TurnsAroundAndSmoothsTheTurn_ButNotPastTheEnd()
    {
        var (vm, _, pads) = Rigged();
        pads.NewKind = 3; // turnaround
        pads.CreatePadCommand.Execute(null);
        var pad = Assert.Single(vm.Project.Pads);

        pads.TurnSeconds = 1;
        pads.TurnAroundCommand.Execute(null);
        // A one-second turn writes two keys on the turnaround pad.
        Assert.Equal(2, pad.Track.Keys.Count());
        pads.SmoothTurnCommand.Execute(null);
        Assert.False(string.IsNullOrEmpty(vm.StatusNote));

        // Two frames before the end leave no room for the turn, so it is refused with the "nofit"
        // note.
        vm.CurrentFrame = vm.Project.FrameCount - 2;
        pads.TurnAroundCommand.Execute(null);
        Assert.Equal(Loc.T("turn.note.nofit"), vm.StatusNote);
        vm.Dispose();
    }

    // ---- Blink ----------------------------------------------------------------

    [AvaloniaFact]
    public void Blink_KeysOneBlinkHere_AndAutoBlinkKeysSeveral()
    {
        var (vm, _, pads) = Rigged();
        // 96 frames give Auto blink room to place several blinks.
        vm.Project.SetFrameCount(96);
        pads.NewKind = 1; // slider
        pads.CreatePadCommand.Execute(null);
        var pad = Assert.Single(vm.Project.Pads);

        vm.BlinkShortcutCommand.Execute(null);
        // One blink at the current frame writes four keys on the slider pad.
        Assert.Equal(4, pad.Track.Keys.Count());

        pads.ClearKeysCommand.Execute(null);
        pads.BlinkEvery = 1;
        // With BlinkEvery at 1, blinks repeat across the 96 frames, so there are more keys than a
        // single blink's four.
        pads.AutoBlinkCommand.Execute(null);
        Assert.True(pad.Track.Keys.Count() > 4);

        // A blink that cannot close and open again before the end is refused.
        pads.ClearKeysCommand.Execute(null);
        // A blink starting two frames from the end cannot close and open again, so no keys are
        // written.
        vm.CurrentFrame = vm.Project.FrameCount - 2;
        pads.BlinkHereCommand.Execute(null);
        Assert.Equal(Loc.T("pad.note.blinkend"), vm.StatusNote);
        Assert.Empty(pad.Track.Keys);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void BlinkShortcut_BlinksTheFaceSamplesBlinkPad()
    {
        var vm = new MainViewModel();
        vm.StartFaceSample();
        var id = vm.Project.Pads.Single(p => p.Kind == PadKind.Blink).Id;
        int before = vm.Project.FindPad(id)!.Track.Keys.Count();
        vm.CurrentFrame = 2;

        vm.BlinkShortcutCommand.Execute(null);

        // The shortcut adds one blink's four keys to the sample's blink pad and selects that pad.
        Assert.Equal(before + 4, vm.Project.FindPad(id)!.Track.Keys.Count());
        Assert.Equal(id, vm.Puppeteer.Selected!.Id);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void BlinkShortcut_WithNoSliderPad_SaysThereIsNone()
    {
        var vm = new MainViewModel();
        // A new project has no pads, so the shortcut only sets the note.
        vm.BlinkShortcutCommand.Execute(null);
        Assert.Equal(Loc.T("pad.note.noblink"), vm.StatusNote);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void BlinkShortcut_WithATurnSelected_BlinksTheBlinkPadAndNotTheTurn()
    {
        var vm = new MainViewModel();
        vm.StartFaceSample();
        var blink = vm.Project.Pads.Single(p => p.Kind == PadKind.Blink).Id;
        var turn = vm.Project.AddPad("Turn", PadKind.Turn, 8);
        // Refresh makes the puppeteer list the pad added straight to the project, so SelectPad can
        // find it.
        vm.Puppeteer.Refresh();
        vm.Puppeteer.SelectPad(turn.Id);
        vm.CurrentFrame = 2;

        vm.BlinkShortcutCommand.Execute(null);

        // The selected turn pad stays unkeyed; the shortcut blinks the blink pad and selects it
        // instead.
        Assert.Empty(turn.Track.Keys);
        Assert.Equal(blink, vm.Puppeteer.Selected!.Id);
        vm.Dispose();
    }
}
