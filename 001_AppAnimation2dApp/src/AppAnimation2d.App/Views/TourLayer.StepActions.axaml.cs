/*
 * Builds the tour's chapter rows and carries out tour steps for the user. HubRow makes one
 * clickable row per chapter, and a click starts that chapter. Changes to the view model's Tool can
 * show a short hint that opens a practice challenge. Perform first tries a step as a gesture on
 * the sheet, then as a layer edit, and otherwise runs a goal-specific action. OpenPracticeAsync
 * stores the current project path and workspace, and LeavePracticeAsync restores them. PrepareSeed
 * and ApplySeed set up each step's starting project, holding a workspace step's seed back until
 * the next step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Tour;

namespace AppAnimation2d.App.Views;

public sealed partial class TourLayer : UserControl
{
    /// <summary>
    /// Builds a chapter's row: a number column and, to its right, the name above a subtitle. When
    /// done, the number column shows a check mark instead of the level.
    /// </summary>
    Button HubRow(TourChapter chapter, int level, bool done, bool isNext)
    {
        var name = new TextBlock
        {
            Text = Loc.T($"tour.chapter.{chapter.Id}"),
            FontSize = 13.5, FontWeight = Avalonia.Media.FontWeight.SemiBold
        };
        name.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("AppTextBrush"));
        int at = SavedPosition(chapter.Id);
        // The subtitle is chosen in order: resume text when the saved position is past step 1,
        // then the "again" text when done, then the chapter description. Example: at = 3 in an
        // 8-step chapter gives the resume text with 3 and 8.
        string text = at > 1 ? Loc.F("tour.resume", at, chapter.Steps.Count) :
            done ? Loc.T("tour.hub.again") : Loc.T($"tour.chapter.{chapter.Id}.text");
        var sub = new TextBlock
        {
            Text = text,
            FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        sub.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("AppTextMutedBrush"));
        var num = new TextBlock
        {
            Text = done ? "✓" : level.ToString(System.Globalization.CultureInfo.InvariantCulture),
            FontSize = done ? 15 : 13, FontWeight = Avalonia.Media.FontWeight.Bold,
            Width = LevelWidth, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
        };
        // Done wins over isNext, so a finished chapter shows the success brush even if it is also
        // marked next.
        num.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(
            done ? "AppSuccessBrush" : isNext ? "AppAccentBrush" : "AppTextMutedBrush"));

        var words = new StackPanel { Spacing = 1 };
        words.Children.Add(name);

        words.Children.Add(sub);
        Grid.SetColumn(words, 1);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        grid.Children.Add(num);

        grid.Children.Add(words);
        var row = new Button { Content = grid, Focusable = false };
        row.Classes.Add("tourrow");

        if (isNext) row.Classes.Add("next");
        row.Click += (_, _) => Begin(chapter.Id);

        return row;
    }

    /// <summary>
    /// Each call adds the handlers again, so this belongs in one-time setup after _vm is set.
    /// </summary>
    void WatchToolForHints()
    {
        _vm!.PropertyChanged += OnToolChanged;

        _hintTimer.Tick += (_, _) => HideHint();
    }

    void OnToolChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only to Tool changes, and only while the tour is closed, no step is active and
        // the quiet period has passed.
        if (e.PropertyName != nameof(MainViewModel.Tool) || _vm is not { } vm || IsOpen
            || _cursor.IsActive || DateTime.UtcNow < _quietUntil)
            return;

        if (!TourMap.ShouldHint(SettingsService.Current, vm.Tool)) { HideHint(); return; }
        // _hinted.Add returns false for a tool already hinted, so each tool shows its hint at most
        // once while the set lives.
        if (!_hinted.Add(vm.Tool)) { HideHint(); return; }

        _hintTool = vm.Tool;
        // All shape tools share one label. Other tools use a key built from "tool." and the
        // lower-case enum name.
        HintText.Text = Loc.F("tour.learn.tool",
            TourMap.IsShape(vm.Tool) ? Loc.T("tour.learn.shapes") : Loc.T("tool." + vm.Tool.ToString().ToLowerInvariant()));
        HintHolder.IsVisible = true;
        // Stopping before starting restarts the interval, so a new hint stays up for the full time
        // even if an older one was showing.
        _hintTimer.Stop();
        _hintTimer.Start();
    }

    void HideHint()
    {
        _hintTimer.Stop();
        HintHolder.IsVisible = false;
    }

    async void OnHintClick(object? sender, RoutedEventArgs e)
    {
        HideHint();

        // ChallengeOf returns 0 when the tool has no challenge. The practice project opens only
        // after the user agrees to leave the current one.
        int at = TourMap.ChallengeOf(_hintTool);
        if (at != 0 && await OpenPracticeAsync("tools"))
        {
            // _solo marks a single-challenge run, so FinishChallengeAsync closes the tour when
            // that challenge ends.
            _solo = true;
            _cursor.Resume("tools", at);
            ShowStep();
        }
    }

    void OnHintOffClick(object? sender, RoutedEventArgs e)
    {
        HideHint();
        // The settings update runs without being awaited.
        _ = SettingsService.UpdateAsync(c => c with { TourToolHints = false });
    }

    /// <summary>
    /// Acts only in the tools chapter, at its last step or when the next step seeds a new sheet. It
    /// records the tools around the current position as learned. A solo run then restores the
    /// earlier project and workspace, drops progress and hides the tour, returning true. In every
    /// other case it returns false.
    /// </summary>
    async Task<bool> FinishChallengeAsync()
    {
        if (_cursor.Chapter.Id != "tools" || (!_cursor.IsLastStep && !_cursor.NextSeedsSheet)) return false;
        var tools = TourMap.ToolsAround(_cursor.Position);
        _ = SettingsService.UpdateAsync(c => c with { TourLearnedTools = TourMap.MarkLearned(c.TourLearnedTools, tools) });
        if (!_solo) return false;
        _solo = false;
        await LeavePracticeAsync();
        ForgetProgress();
        _cursor.Clear();
        Hide();
        return true;
    }

    /// <summary>
    /// Goals listed here have no automatic action, so the do-it action is not offered for them.
    /// </summary>
    static bool CanPerform(TourStep step) => step.Goal is not (TourGoal.None or TourGoal.StrokeCleanly
        or TourGoal.ExportVideo or TourGoal.MorphToTarget or TourGoal.BlinkShortcut);

    void OnUndoClick(object? sender, RoutedEventArgs e)
    {
        // The draft bone is removed first. Undo runs only when that call does not return true,
        // which includes having no canvas.
        if (CanvasHost.Canvas?.DeformRemoveDraftBone() != true) _vm?.UndoCommand.Execute(null);
    }

    void OnDoItClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is not { } vm) return;
        Perform(_cursor.Step, vm);
    }

    void Perform(TourStep step, MainViewModel vm)
    {
        // Tool, bones mode and frame are set first, so the actions below run in the step's setup.
        // A negative Frame leaves the current frame alone.
        if (step.Tool is { } tool) vm.Tool = tool;
        if (step.Goal == TourGoal.MakeRig) vm.Deform.IsBones = true;
        if (step.Frame >= 0) vm.CurrentFrame = step.Frame;

        // A step handled as a sheet gesture or a layer edit stops here. Other goals go on to the
        // switch.
        if (PerformOnSheet(step) || PerformEdit(step, vm)) return;

        switch (step.Goal)
        {
            case TourGoal.PickBrush:
                // Picks one of two fixed colours, choosing the first when the selected swatch
                // equals PracticeColor.
                vm.Colors.PickFromCanvas(vm.SelectedSwatch?.Color.ToUInt32() == PracticeColor
                    ? 0xFFE63946 : 0xFF3D9BFF);
                break;
            case TourGoal.HoldStill:
                vm.Colors.PickFromCanvas(0xFFE63946);
                break;
            case TourGoal.ScrubToEnd:
                // The last frame index is one less than the count. For example, 24 frames gives
                // frame 23.
                vm.CurrentFrame = vm.Project.FrameCount - 1;
                break;
            case TourGoal.MakeRunCycle:
                vm.ExtendCelsCommand.Execute(null);
                break;
            case TourGoal.HearMotion:
                vm.IsPlaying = true;
                break;
            case TourGoal.AddBackground:
                vm.AddWhiteBackgroundCommand.Execute(null);
                break;
            case TourGoal.BreakDownIntoBones:
                vm.Deform.IsBones = true;
                break;
            case TourGoal.ChangeBoneAngle:
                CanvasHost.Canvas?.DeformApply();
                break;
            case TourGoal.RenderVideo:
                vm.OpenExportCommand.Execute(null);
                break;
            case TourGoal.BlendEyeToClosed:
                vm.MorphCelsCommand.Execute(null);
                break;
            case TourGoal.Handle:
                vm.Project.GiveController(vm.ActiveLayer);
                break;
            case TourGoal.AddLayer or TourGoal.HideLayer or TourGoal.ShowLayer
                or TourGoal.Onion or TourGoal.DrawShading or TourGoal.MaskALayer
                or TourGoal.ChangeHueChallenge or TourGoal.TakeCamera:
                PerformTrick(step, vm);
                break;
            case TourGoal.MoveCamera:
                vm.DepthPanel.MoveCameraCommand.Execute(null);
                break;
            case TourGoal.KeyDepth or TourGoal.PickStops or TourGoal.TrackGoesBack or TourGoal.TrackGoesOut
                or TourGoal.ZoomSeeClose or TourGoal.Perspective or TourGoal.ReactToSound:
                TourDepth.Perform(step, World());
                break;
            case TourGoal.TurnOffOtherLayers:
                // Count is used as a layer index. An out-of-range value changes nothing.
                if (step.Count < vm.Project.Layers.Count) vm.ActiveLayer = vm.Project.Layers[step.Count];
                break;
            default:
                // PerformInSpace does nothing for goals it does not list.
                PerformInSpace(step, vm);
                break;
        }
    }

    void PerformTrick(TourStep step, MainViewModel vm)
    {
        var project = vm.Project;
        switch (step.Goal)
        {
            case TourGoal.HideLayer: vm.ActiveLayer.IsVisible = false; break;
            case TourGoal.ShowLayer: vm.ActiveLayer.IsVisible = true; break;
            case TourGoal.AddLayer: vm.AddLayerCommand.Execute(null); break;
            case TourGoal.Onion: vm.OnionSkin = true; break;
            case TourGoal.DrawShading: vm.SetDrawArt(ArtLayer.Shadows); break;
            case TourGoal.MaskALayer: MaskWithBelow(project, vm.ActiveLayer); break;
            case TourGoal.ChangeHueChallenge: TourTricks.ChangeEffect(World()); break;
            case TourGoal.TakeCamera: vm.AddOrSelectCameraCommand.Execute(null); break;
        }
    }

    static void MaskWithBelow(AnimationProject project, Layer layer)
    {
        // Masks the layer with the one at the next lower index. A layer at index 0, or one not in
        // the list, gets no mask.
        for (int i = 1; i < project.Layers.Count; i++)
            if (ReferenceEquals(project.Layers[i], layer))
                project.MaskWith(layer, project.Layers[i - 1]);
    }

    static void PerformInSpace(TourStep step, MainViewModel vm)
    {
        switch (step.Goal)
        {
            case TourGoal.Workspace:
                SwitchSpace(step.Workspace, vm);
                break;
            case TourGoal.AddFrame:
                vm.AddFrameCommand.Execute(null);
                break;
            case TourGoal.NewPalette:
                vm.Colors.NewPaletteCommand.Execute(null);
                break;
            case TourGoal.AskEffect:
                // An effect on the current layer, as the nodes panel's Add would put it.
                vm.Project.AddEffectToLayer(vm.ActiveLayer, EffectSettings.Default(EffectKind.Glow));
                break;
            case TourGoal.MakePerspective:
                vm.Project.Canvas.UsePerspective(AppAnimation2d.Core.Perspective.PerspectiveKind.Isometric);
                break;
            case TourGoal.KickSense:
                // Picks the first unselected card. If every card is selected, nothing happens.
                var free = vm.Inspector.Feel.Cards.FirstOrDefault(c => !c.IsSelected);
                if (free is not null) vm.Inspector.Feel.Pick(free);
                break;
            case TourGoal.TryEffect:
                PerformPad(step, vm);
                break;
            case TourGoal.AddEffect:
                vm.Project.AddEffectToLayer(vm.ActiveLayer, EffectSettings.Default(EffectKind.ColorFilter), Loc.T("tour.chapter.spaces"));
                break;
            case TourGoal.MakeVertical:
                MakeVertical(vm.Project);
                break;
            case TourGoal.AddSlide:
                while (vm.Project.Storyboard.Count < step.Count) vm.Story.AddCommand.Execute(null);
                break;
            case TourGoal.Preview:
                vm.ToggleStoryboardCommand.Execute(null);
                break;
        }
    }

    /// <summary>Switches to the workspace with the given id.</summary>
    static void SwitchSpace(string? id, AppAnimation2d.App.ViewModels.MainViewModel vm)
    {
        // Nothing happens when there are no workspaces or when no item has the given id.
        var ws = vm.Workspaces;
        if (ws is null) return;

        foreach (var item in ws.Items)
            if (item.Id == id)
            {
                ws.Apply(item);
                return;
            }
    }

    static void PerformPad(TourStep step, MainViewModel vm)
    {
        // A Count of 1 means the blink shortcut. Otherwise the first pad is keyed at the current
        // frame with a fixed offset, and having no pads does nothing.
        if (step.Count == 1) vm.BlinkShortcutCommand.Execute(null);
        else if (vm.Project.Pads.Count > 0)
            vm.Project.SetPadKey(vm.Project.Pads[0].Id, vm.CurrentFrame, new System.Numerics.Vector2(0.6f, -0.4f), true);
    }

    static void MakeVertical(AnimationProject project)
    {
        var size = project.Canvas;
        // Without the preset, no resize happens. Otherwise the sheet is scaled from its current
        // size to the preset's size, anchored at the centre.
        if (CanvasPresets.Find("tiktok") is not { } to) return;
        project.ResizeSheet(new SheetResize(size.Width, size.Height, to.Width, to.Height,
            AnchorX: 0.5f, AnchorY: 0.5f, Mode: SheetResizeMode.Scale), true);
    }

    /// <summary>
    /// Returns true for goals it handles, so Perform stops. The canvas is redrawn because TourEdits
    /// changes the project directly.
    /// </summary>
    bool PerformEdit(TourStep step, MainViewModel vm)
    {
        switch (step.Goal)
        {
            case TourGoal.TintTheSky or TourGoal.Green or TourGoal.Paint
                or TourGoal.TranslateLayer or TourGoal.ScaleLayer or TourGoal.RotateLayer:
                TourEdits.Apply(step, World());
                CanvasHost.Canvas?.InvalidateVisual();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Steps without their own guide get a horizontal line across the middle for these two goals
    /// only.
    /// </summary>
    static TourGuide? FreeGesture(TourGoal goal)
        => goal is TourGoal.DrawPath or TourGoal.MoveBone
            ? TourGuide.Line(0.4f, 0.5f, 0.6f, 0.5f) : null;

    bool PerformOnSheet(TourStep step)
    {
        if ((step.Guide ?? FreeGesture(step.Goal)) is not { } guide) return false;
        if (CanvasHost.Canvas is not { } canvas || _vm is null) return false;

        // Guide coordinates are fractions of the project canvas. For example, 0.4 on a 1000-wide
        // canvas gives x = 400.
        int w = _vm.Project.Canvas.Width, h = _vm.Project.Canvas.Height;
        var a = new Avalonia.Point(guide.X1 * w, guide.Y1 * h);
        var b = new Avalonia.Point(guide.X2 * w, guide.Y2 * h);
        var mid = new Avalonia.Point(guide.MidX * w, guide.MidY * h);

        switch (step.Goal)
        {
            // The guarded cases come before the general DrawShape or DrawOutline case, so rings,
            // and outlines drawn with a tool other than SelectShape, take their own paths.
            case TourGoal.DrawShape when guide.Kind == TourGuideKind.Ring:
                canvas.TourAddRing(a, b);
                break;
            case TourGoal.DrawOutline when step.Tool is not ToolKind.SelectShape:
                canvas.TourAddPath(true, a, b);
                break;
            case TourGoal.DrawShape or TourGoal.DrawOutline:
                canvas.TourDrawShape(a, b);
                break;
            case TourGoal.DrawCurve:
                canvas.TourAddPath(false, a, mid, b);
                break;
            case TourGoal.FillShape:
                canvas.TourFill(a);
                break;
            case TourGoal.MakeRig:
                canvas.TourAddBone(a, b);
                break;
            case TourGoal.BoneDrag or TourGoal.RollDown:
                canvas.TourPose(a, b);
                break;
            case TourGoal.FirstModel or TourGoal.DrawPath:
                canvas.TourAddPath(true, a, b);
                break;
            case TourGoal.MoveBone:
                canvas.TourMoveLayer(a, b);
                break;
            case TourGoal.PutBoneElsewhere:
                _vm.Project.GiveController(_vm.ActiveLayer);
                // The pivot goes to the guide's end point at the current frame, after the layer is
                // given a controller.
                _vm.Project.SetPivotOnSheet(_vm.ActiveLayer, new System.Numerics.Vector2((float)b.X, (float)b.Y), _vm.CurrentFrame);
                break;
            default:
                // Returning false lets Perform try the edit and per-goal actions.
                return false;
        }

        return true;
    }

    async Task<bool> OpenPracticeAsync(string chapter)
    {
        // Returns false when there is no view model or when the user declines to leave unsaved
        // work.
        if (_vm is not { } vm || !await vm.ConfirmLeaveAsync(UnsavedContext.NewProject)) return false;
        // The saved path and workspace are read back by LeavePracticeAsync.
        _returnPath = vm.ProjectPath;
        _spaceBefore = vm.Workspaces?.Current?.Id;
        vm.StartNewProject(new NewProjectSpec(PracticeWidth, PracticeHeight, PracticeFps, 2, WhiteBackground: false),
            Loc.T("tour.chapter." + chapter));

        return true;
    }

    async Task LeavePracticeAsync()
    {
        if (_vm is not { } vm) return;
        // The path is cleared before the await, so it is reopened only once. A scratch project is
        // created only when the current project has no path.
        if (_returnPath is { } path)
        {
            _returnPath = null;
            await vm.OpenStartupProjectAsync(path, createScratchIfMissing: vm.ProjectPath is null);
        }

        if (_spaceBefore is { } space) SwitchSpace(space, vm);
        _spaceBefore = null;
    }

    /// <summary>
    /// A workspace step keeps its seed back; the next step applies it first,
    /// then its own.
    /// </summary>
    void PrepareSeed(TourStep step)
    {
        if (step.Goal == TourGoal.Workspace) { _pendingSeed = step; return; }
        // A seed held back by a workspace step is applied before this step's own seed, then
        // cleared so it runs once.
        if (_pendingSeed is { } pending) ApplySeed(pending);
        _pendingSeed = null;

        ApplySeed(step);
        if (step.AutoFrame && _vm is not null) _vm.CurrentFrame = step.Frame;
        // This one step id also adds a weight to the active layer after its seed.
        if (step.Id == "pendulum.weight" && _vm is not null) TourPendulum.AddWeight(_vm.ActiveLayer);
    }

    void ApplySeed(TourStep step)
    {
        // Steps with no seed, or with no view model, leave the project as it is.
        if (step.Seed == TourSeed.None || _vm is not { } vm) return;
        vm.SetDrawArt(ArtLayer.Drawing);

        // The brushes of one step are not the student's brushes from the next step!
        RestoreBrushSize();

        // FaceBones loads the face sample instead of a new blank project and returns early,
        // skipping the extras below.
        if (step.Seed == TourSeed.FaceBones) { StartCleanFace(vm); return; }
        // Every other seed starts a fresh practice project named after the current chapter, which
        // TourSeeds then fills.
        vm.StartNewProject(new NewProjectSpec(PracticeWidth, PracticeHeight, PracticeFps, 2, WhiteBackground: false),
            Loc.T("tour.chapter." + _cursor.Chapter.Id));
        TourSeeds.Apply(step.Seed, vm.Project, vm.ActiveLayer, Loc.T("layer.background.white"));
        if (step.Seed == TourSeed.Depth)
            TourDepth.Rename(vm.Project, Loc.T("tour.depth.sky"), Loc.T("tour.depth.mountain"),
                Loc.T("tour.depth.house"), Loc.T("tour.depth.bush"));

        if (step.Seed == TourSeed.Sketch) PlaceReference(vm);
        if (step.Seed == TourSeed.TimeAndSound) PlaceSoundAsync(vm);

        if (step.Seed == TourSeed.Shape) PrepareShade(vm);
        if (step.Seed == TourSeed.FaceParts) NameEye(vm);
        // An Onion step starts with onion skin off.
        if (step.Goal == TourGoal.Onion) vm.OnionSkin = false;

        if (step.Seed == TourSeed.Color) PrepareFill(vm);
        if (step.Seed == TourSeed.Curve) vm.Deform.IsCurve = true;
        if (step.Seed == TourSeed.Strokes)
        {
            // The previous size is kept for RestoreBrushSize.
            _brushBefore = vm.BrushSize;
            vm.BrushSize = 60;
        }
    }

    static void NameEye(MainViewModel vm)
    {
        var layers = vm.Project.Layers;

        // Expects at least two layers. The last two are named eye and pupil, and the pupil is made
        // active.
        var eye = layers[^2];
        var pupil = layers[^1];

        string eyeName = Loc.T("tour.practice.eye");
        string pupilName = Loc.T("tour.practice.pupil");
        eye.Name = eyeName;
        pupil.Name = pupilName;

        vm.ActiveLayer = layers[^1];
        // Clearing history keeps the seed's setup off the undo stack.
        vm.Project.History.Clear();
    }

    void PrepareFill(MainViewModel vm)
    {
        // Null when no swatch is selected.
        _colorBefore = vm.SelectedSwatch?.Color.ToUInt32();
        vm.Colors.PickFromCanvas(0xFFE63946);
    }

    void PrepareShade(MainViewModel vm)
    {
        // Brush size and colour are saved before the shade brush and the soft tone replace them.
        _brushBefore = vm.BrushSize;
        _colorBefore = vm.SelectedSwatch?.Color.ToUInt32();

        vm.BrushSize = ShadeBrush;
        vm.ShadeToneCommand.Execute("soft");
    }

    static void StartCleanFace(MainViewModel vm)
    {
        vm.StartFaceSample();
        // Every pad's keys are cleared, then history, so the sample starts without motion or undo
        // steps.
        foreach (var pad in vm.Project.Pads) vm.Project.ClearPadKeys(pad.Id);
        vm.Project.History.Clear();
    }
}
