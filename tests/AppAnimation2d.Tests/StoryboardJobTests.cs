/*
 * Drives storyboard features through MainViewModel and its Story view model. Some tests show a
 * MainWindow or a single panel in the headless Avalonia host so that bindings and control state
 * can be inspected. Card edits are checked against vm.Project.Storyboard, which holds the panels,
 * their durations, each panel's first frame through StartAt, and the sketch layer. The animatic
 * tests compare the storyboard's TotalFrames with the project's FrameCount and move CurrentFrame
 * from shot to shot. Most tests dispose the view model when they finish.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views;
using AppAnimation2d.App.Views.Panels;
using AppAnimation2d.Core;

namespace AppAnimation2d.Tests;

// Jobs: storyboard panels (add, duplicate, delete, reorder, text and duration, sketch a panel, back, workspace);
// the animatic, fit to the story, story ghost, previous and next shot, the shot monitor, cameras cut from the story.
public class StoryboardJobTests
{
    [AvaloniaFact]
    public void Panels_AddDuplicateMoveDelete_AndKeepTheirTextAndDuration()
    {
        // A new view model starts with no panels, so every index below counts from the first Add.
        var vm = new MainViewModel();
        var story = vm.Story;
        Assert.False(story.HasCards);

        // Add and Duplicate each select the card they create. The copy lands right after its
        // source, giving the order first, copy, third, and it carries Action and Duration, the
        // latter read back as DurationFrames.
        story.AddCommand.Execute(null);
        var first = story.Selected!;
        first.Action = "Walks in";
        first.Dialogue = "Hello";
        first.Duration = 12;
        story.DuplicateCommand.Execute(null);
        var copy = story.Selected!;
        story.AddCommand.Execute(null);
        var third = story.Selected!;

        var board = vm.Project.Storyboard;
        Assert.Equal(3, board.Count);
        Assert.Equal("Walks in", board.Panels[1].Action);
        Assert.Equal(12, board.Panels[1].DurationFrames);
        // Card numbers are 1-based positions that follow the board order.
        Assert.Equal([1, 2, 3], story.Cards.Select(c => c.Number).ToArray());

        // MoveLeft shifts the selected third card from index 2 to index 1. MoveTo then puts it
        // first, and Cards moves the same card object rather than building a new one.
        story.MoveLeftCommand.Execute(null);
        Assert.Equal(third.Id, board.Panels[1].Id);
        story.MoveTo(third, 0);
        Assert.Equal(third.Id, board.Panels[0].Id);
        Assert.Same(third, story.Cards[0]);

        story.Selected = copy;
        // Deleting the selected copy removes its panel, so IndexOf gives -1 for its id, and the
        // selection passes to another card instead of becoming null.
        story.DeleteCommand.Execute(null);
        Assert.Equal(2, board.Count);
        Assert.Equal(-1, board.IndexOf(copy.Id));
        Assert.NotNull(story.Selected);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void SketchingAPanel_DrawsIntoThePanel_AndBackToTheAnimationLeavesIt()
    {
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var canvas = window.FindControl<DrawingCanvasControl>("Canvas")!;
        vm.Story.AddCommand.Execute(null);
        var card = vm.Story.Selected!;

        // DrawCommand puts the shown window's canvas into sketch mode on the selected card. Its
        // active layer becomes the storyboard's sketch layer, and its current frame becomes the
        // frame SketchFrameOf gives for that panel.
        vm.Story.DrawCommand.Execute(null);
        Assert.True(vm.IsSketching);
        Assert.True(card.IsEditing);
        // The canvas now edits the panel's sketch, not the animation's layer.
        Assert.Same(vm.Project.Storyboard.SketchLayer, canvas.ActiveLayer);
        Assert.Equal(vm.Project.Storyboard.SketchFrameOf(card.Id), canvas.CurrentFrame);
        Assert.True(canvas.SketchMode);

        // Going back hands the view model's animation layer to the canvas again and turns sketch
        // mode off.
        vm.Story.BackToAnimationCommand.Execute(null);
        Assert.False(vm.IsSketching);
        Assert.Same(vm.ActiveLayer, canvas.ActiveLayer);
        Assert.False(canvas.SketchMode);
    }

    [AvaloniaFact]
    public void StoryboardPanel_ItsButtonsReachTheMainCommands()
    {
        var vm = new MainViewModel();
        vm.Story.AddCommand.Execute(null);
        // The panel is shown in a window so that its buttons exist. Their Command values are read
        // from the logical tree, and both MainViewModel commands and Story commands must be among
        // them.
        var panel = new StoryboardPanel { DataContext = vm };
        var window = new Window { Width = 1200, Height = 600, Content = panel };
        window.Show();

        var commands = panel.GetLogicalDescendants().OfType<Button>().Select(b => b.Command).ToList();
        Assert.Contains(vm.CutCamerasFromStoryCommand, commands);
        Assert.Contains(vm.PlayAnimaticCommand, commands);
        Assert.Contains(vm.FitAnimationToStoryCommand, commands);
        Assert.Contains(vm.Story.AddCommand, commands);
        Assert.Contains(vm.Story.DrawCommand, commands);
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Animatic_PlaysFromTheSelectedShot_FitsTheAnimation_AndStepsShots()
    {
        var vm = new MainViewModel();
        var story = vm.Story;
        story.AddCommand.Execute(null);
        story.AddCommand.Execute(null);
        // Lengthening the second panel to 48 frames makes the story longer than the project, so
        // StoryOverflows holds while the animatic view is on.
        story.Selected!.Duration = 48;
        int total = vm.Project.Storyboard.TotalFrames;
        Assert.True(total > vm.Project.FrameCount);
        vm.AnimaticView = true;
        Assert.True(vm.StoryOverflows);

        // Fitting sets FrameCount to the story's total and clears the overflow.
        vm.FitAnimationToStoryCommand.Execute(null);
        Assert.Equal(total, vm.Project.FrameCount);
        Assert.False(vm.StoryOverflows);

        // The first call turns on the animatic view, starts playback and jumps to the selected
        // second panel's first frame. The second call stops playback, so the command toggles.
        vm.PlayAnimaticCommand.Execute(null);
        Assert.True(vm.AnimaticView);
        Assert.True(vm.IsPlaying);
        Assert.Equal(vm.Project.Storyboard.StartAt(1), vm.CurrentFrame);
        vm.PlayAnimaticCommand.Execute(null);
        Assert.False(vm.IsPlaying);

        // From frame 0, NextShot lands on the second panel's first frame and the title reads shot
        // 2 of 2. PreviousShot returns to frame 0.
        vm.CurrentFrame = 0;
        vm.NextShotCommand.Execute(null);
        Assert.Equal(vm.Project.Storyboard.StartAt(1), vm.CurrentFrame);
        Assert.Equal(Loc.F("story.monitor.title", 2, 2), story.ShotTitle);
        vm.PreviousShotCommand.Execute(null);
        Assert.Equal(0, vm.CurrentFrame);

        // Opening the shot monitor only raises ShotMonitorRequested, so the event is what gets
        // observed.
        bool asked = false;
        vm.ShotMonitorRequested += () => asked = true;
        vm.OpenShotMonitorCommand.Execute(null);
        Assert.True(asked);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void ShotMonitor_ShowsThePanelUnderThePlayHead_AndNoPanelPastTheStory()
    {
        var vm = new MainViewModel();
        // Three panels get numbered Action and Dialogue texts. Shown collects the texts of the
        // monitor's visible TextBlocks.
        for (int i = 1; i <= 3; i++)
        {
            vm.Story.AddCommand.Execute(null);
            vm.Story.Selected!.Action = $"Action {i}";
            vm.Story.Selected.Dialogue = $"Line {i}";
        }
        var monitor = new ShotMonitorPanel { DataContext = vm };
        var window = new Window { Width = 300, Height = 600, Content = monitor };
        window.Show();
        List<string?> Shown() => [.. monitor.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text)];

        var board = vm.Project.Storyboard;
        // The play head sits one frame into the second panel. The frames left are that panel's
        // duration minus one and are also shown in seconds at AuthorFps with one decimal; for
        // example, a 12-frame panel at 24 fps would give 11 and "0.5".
        vm.CurrentFrame = board.StartAt(1) + 1;
        // Layout is updated so visibility reflects the new frame before the texts are read.
        window.UpdateLayout();
        int left = board.Panels[1].DurationFrames - 1;
        Assert.Contains(Loc.F("story.monitor.title", 2, 3), Shown());
        Assert.Contains(Loc.F("story.monitor.left", left, (left / (double)vm.Project.AuthorFps).ToString("0.0")), Shown());
        Assert.Contains("Action 2", Shown());
        Assert.Contains("Line 2", Shown());
        Assert.Contains(monitor.GetVisualDescendants().OfType<Image>(), i => i.IsEffectivelyVisible && i.Source is not null);

        // The project is stretched 10 frames past the story so that the play head can sit 2 frames
        // beyond the last panel. There the monitor shows the "none" text and no panel's action.
        vm.Project.SetFrameCount(board.TotalFrames + 10);
        vm.CurrentFrame = board.TotalFrames + 2;
        window.UpdateLayout();
        Assert.Contains(Loc.T("story.monitor.none"), Shown());
        Assert.DoesNotContain("Action 2", Shown());
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void StoryGhost_WithNoPanels_SaysThereIsNothingToShow_AndTakesAColour()
    {
        var vm = new MainViewModel();
        // With no panels, the ghost still turns on, and a status note says there is nothing to
        // show.
        vm.ToggleStoryGhostCommand.Execute(null);
        Assert.True(vm.StoryGhost);
        Assert.Equal(Loc.T("story.ghost.none"), vm.StatusNote);

        // The colour index arrives as a string. "2" picks entry 2 of StoryGhostLook.Colors, while
        // "9" leaves that colour in place.
        vm.PickStoryGhostColorCommand.Execute("2");
        Assert.Equal(AppAnimation2d.Core.Story.StoryGhostLook.Colors[2], vm.StoryGhostLook.Color);
        vm.PickStoryGhostColorCommand.Execute("9");
        Assert.Equal(AppAnimation2d.Core.Story.StoryGhostLook.Colors[2], vm.StoryGhostLook.Color);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void CutCameras_MakesACameraPerShot_AndDoesNothingWithoutPanels()
    {
        var vm = new MainViewModel();
        // Cutting with no panels adds no camera.
        vm.CutCamerasFromStoryCommand.Execute(null);
        Assert.Empty(vm.Project.Cameras);

        vm.Story.AddCommand.Execute(null);
        vm.Story.AddCommand.Execute(null);
        // After two panels are added and the animation is fitted to them, cutting makes one camera
        // and one camera cut per panel and leaves a status note.
        vm.FitAnimationToStoryCommand.Execute(null);
        vm.CutCamerasFromStoryCommand.Execute(null);

        Assert.Equal(2, vm.Project.Cameras.Count);
        Assert.Equal(2, vm.Project.CameraCuts.Count);
        Assert.False(string.IsNullOrEmpty(vm.StatusNote));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void StoryboardWorkspace_TogglesTheBoardOpen_AndBack()
    {
        var vm = new MainViewModel();
        // The window is shown first, and Workspaces is asserted non-null before ToggleStoryboard
        // flips IsStoryboard on and back off.
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Assert.NotNull(vm.Workspaces);

        vm.ToggleStoryboardCommand.Execute(null);
        Assert.True(vm.Workspaces!.IsStoryboard);
        vm.ToggleStoryboardCommand.Execute(null);
        Assert.False(vm.Workspaces.IsStoryboard);
    }
}
