/*
 * Runs the guided tour overlay. A TourCursor walks the chapters of TourScript, and each step shows
 * a card over a dimmed view, may select a tool, open a panel or seed a practice project, and then
 * watches the view model and project until the step's goal is met, after which the tour advances
 * by itself after a short delay. With no active chapter it shows a hub listing chapters and
 * progress saved in settings. Attach must run before anything that reads the view model.
 * StartWatching and StopWatching pair the event subscriptions and the recheck timer, and Hide
 * always ends with StopWatching.
 */
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Tour;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace AppAnimation2d.App.Views;

/// <summary>
/// Visita guiada.
/// </summary>
public sealed partial class TourLayer : UserControl
{
    private const double CardWidth = 330;

    private MainWindow? _host;
    private MainViewModel? _vm;
    private DockLayout? _layout;
    /// <summary>
    /// Shared position in the script. Hide leaves it untouched, so a later Open resumes the same
    /// step; only Back on the first step and LeaveChapterAsync clear it.
    /// </summary>
    private readonly TourCursor _cursor = new(TourScript.Chapters);
    private readonly TourCoach _coach = new();
    /// <summary>Temporizador que vuelve a comprobar el objetivo.</summary>
    private readonly DispatcherTimer _recheck = new() { Interval = RecheckTime };
    /// <summary>
    /// The user's tool before the first tool-selecting step. The ??= in ApplyTool keeps it across
    /// consecutive tool steps, so RestoreTool returns to the user's choice and not to a tool the
    /// tour picked.
    /// </summary>
    private ToolKind? _toolBefore;
    private AnimationProject? _watched;
    /// <summary>
    /// True while the current step has a goal not yet met. CheckGoal does nothing once it is false.
    /// </summary>
    private bool _goalPending;
    /// <summary>
    /// Snapshot of the world taken when the step begins; goal checks and coaching compare against
    /// it.
    /// </summary>
    private TourBaseline _baseline;
    /// <summary>Ancho del menú de recorridos.</summary>
    private const double HubWidth = 300;
    /// <summary>Distancia del menú al borde derecho.</summary>
    private const double HubRight = 18;
    /// <summary>Distancia del menú al borde inferior.</summary>
    private const double HubBottom = 86;
    private const double LevelWidth = 22;
    /// <summary>Tiempo sin atender al tour tras cerrarlo, antes de sugerir
    /// herramientas sueltas (no se pelea con el usuario).</summary>
    private DateTime _quietUntil;
    private ToolKind _hintTool;
    private bool _solo;
    /// <summary>Herramientas de las que ya se ofreció consejo.</summary>
    private readonly System.Collections.Generic.HashSet<ToolKind> _hinted = new();
    private readonly DispatcherTimer _hintTimer = new() { Interval = HintTime };

    private const uint PracticeColor = 0xFF3D9BFF;
    private const int PracticeWidth = 1920;
    private const int PracticeHeight = 1080;
    private const int PracticeFps = 12;
    private const int PracticeSeconds = 2;
    private const string RulerTarget = "timeline.ruler";
    private const string ReferenceAsset = "avares://AppAnimation2d.App/Assets/Brand/png/app-icon-512.png";
    private const float ReferenceOpacity = 0.5f;
    private const double ShadeBrush = 48;
    private string? _returnPath;
    private string? _spaceBefore;
    private double? _brushBefore;
    private uint? _colorBefore;
    /// <summary>
    /// Cleared on Back and when leaving a chapter, so a queued seed never carries over to another
    /// step.
    /// </summary>
    private TourStep? _pendingSeed;
    private const double HoleMargin = 4;
    private const string ShapesTarget = "tool.shape";
    private const double ShapesFlyoutRoom = 215;
    private const string NodeAddTarget = "nodes.add";
    private const double NodeMenuRoom = 380;
    private const string AddLayerTarget = "timeline.addlayer";
    private const double AddLayerMenuRoom = 210;
    private const string SpacesTarget = "top.workspace";
    private const double SpacesMenuRoom = 320;
    private Control? _target;
    private string? _panelOpened;
    private string? _panelExpanded;

    private Avalonia.Rect? _lastFocus;
    private Avalonia.Size _lastSize;

    private readonly System.Collections.Generic.List<Control> _others = new();
    private readonly System.Collections.Generic.List<Avalonia.Rect> _otherRects = new();

    public TourLayer()
    {
        InitializeComponent();
        // Lets the visible card or hub refill its texts when the language changes.
        Loc.Instance.LanguageChanged += RefreshTexts;
    }

    /// <summary>Hay algo a la vista.</summary>
    public bool IsOpen => Card.IsVisible || Hub.IsVisible;

    public void Attach(MainWindow host, MainViewModel vm, DockLayout layout)
    {
        _host = host;
        _vm = vm;
        _layout = layout;
        // Hint watching needs the view model, so it starts only once Attach has it.
        WatchToolForHints();
    }

    /// <summary>
    /// Primera vez: empieza la bienvenida. Si no, invita con el punto encendido.
    /// </summary>
    public void OfferOnStart(AppSettings settings)
    {
        // The first two branches fall through to mark the offer as made; the last returns without
        // touching settings.
        if (TourScript.ShouldWelcome(settings))
        {
            Begin("first");
        }
        else if (TourScript.ShouldInvite(settings))
        {
            DotHolder.Classes.Add("invite");
        }
        else
        {
            return;
        }

        // Writes a copy of the settings with TourOffered set, using the record's with expression;
        // the task is not awaited.
        SettingsService.UpdateAsync(c => c with { TourOffered = true });
    }

    /// <summary>Pulsan «Visita guiada»: con la visita a la vista, se cierra; si no, se abre.</summary>
    public void Toggle()
    {
        if (IsOpen) Hide(); else Open();
    }

    /// <summary>
    /// Con la visita en marcha, sigue justo donde se quedó; si no, la carpeta de los recorridos.
    /// </summary>
    public void Open()
    {
        DotHolder.Classes.Remove("invite");
        // An active cursor means a chapter is in progress, so the saved step is shown instead of
        // the hub.
        if (_cursor.IsActive) ShowStep();
        else ShowHub();
    }

    public void Hide()
    {
        LeaveStep();
        // Starts the quiet period that keeps loose tool hints away right after closing.
        _quietUntil = DateTime.UtcNow + HintQuiet;
        RestoreTool();
        RestoreBrushSize();
        Card.IsVisible = false;
        Hub.IsVisible = false;
        Dim.IsVisible = false;
        Dim.Stop();
        Guide.Clear();
        DotButton.Classes.Remove("open");
        // Matches the subscription added in ShowLayer.
        LayoutUpdated -= OnLayoutChanged;
        StopWatching();
    }

    // ------------------------------------------------------------- arranque --

    /// <summary>
    /// Empieza un recorrido. Si ya tenía marcha guardada, retoma donde se quedó.
    /// </summary>
    private async void Begin(string chapter)
    {
        _solo = false;
        var vmBefore = _vm;
        // Playback is stopped before any chapter starts.
        if (vmBefore is not null && vmBefore.IsPlaying) vmBefore.IsPlaying = false;

        // An unknown id yields null, which makes the chapter count as not practice.
        var target = TourScript.Chapters.ToArray().FirstOrDefault(c => c.Id == chapter);
        bool practice = target?.Practice == true;
        // Donde lo dejó: la visita retoma en su sitio.
        int saved = SavedPosition(chapter);
        // Counts as advanced when the active layer already has a drawing on the current frame.
        bool advanced = _vm?.ActiveLayer.HasDrawing(_vm.CurrentFrame) == true;
        // Example: practice chapter, saved 3, empty frame. ResumeAtSeed decides seedAtStep; if
        // true, resumes and demo are true, so the practice project opens and the chapter resumes
        // at the seed. If false, resumes is false, demo is true, and the chapter starts over. A
        // non-practice chapter with saved 3 simply resumes. Because of short-circuiting,
        // ResumeAtSeed runs only when every earlier condition holds.
        bool seedAtStep = saved > 1 && practice && (!advanced || chapter is "depth")
            && _cursor.ResumeAtSeed(chapter, saved);
        bool resumes = saved > 1 && (!practice || advanced || seedAtStep);
        bool demo = practice && (!resumes || seedAtStep);
        // If the practice project can't be opened, the cursor stays as it was and nothing is
        // shown.
        if (demo && !await OpenPracticeAsync(chapter)) return;
        // ResumeAtSeed runs again here, after OpenPracticeAsync has finished.
        if (seedAtStep) _cursor.ResumeAtSeed(chapter, saved);
        else if (resumes) _cursor.Resume(chapter, saved);
        else _cursor.Start(chapter);
        ShowStep();
    }

    private void ShowStep()
    {
        if (_vm is null) return;

        var step = _cursor.Step;
        // Undoes the previous step before the new one applies its own setup.
        LeaveStep();
        ShowLayer();
        Hub.IsVisible = false;
        HideHint();

        Card.IsVisible = true;

        // Seeding, panels and tool come before BeginGoal, so the baseline already includes the
        // tour's own changes and they don't count as user progress.
        PrepareSeed(step);
        OpenPanelFor(step);
        ApplyTool(step);
        BeginGoal(step);
        FillCard(step);
        ShowGuide(step);
        SaveProgress();
        if (step.Goal == TourGoal.ExportGif) _host?.PrepareExportForTour(Loc.T("tour.export.hint"));
        // El último paso acaba el capítulo.
        if (_cursor.IsLastStep) MarkChapterDone(_cursor.Chapter.Id);
        // Background priority lets Locate run after layout has measured the newly shown card and
        // panels.
        Dispatcher.UIThread.Post(Locate, DispatcherPriority.Background);
    }

    private void ShowLayer()
    {
        Dim.IsVisible = true;
        Dim.Start();
        DotButton.Classes.Add("open");
        // Removing first keeps one subscription even though ShowLayer runs on every step.
        LayoutUpdated -= OnLayoutChanged;
        LayoutUpdated += OnLayoutChanged;
        StartWatching();
    }

    private void ApplyTool(TourStep step)
    {
        if (step.SelectsTool)
        {
            _toolBefore ??= _vm!.Tool;
            // Relies on SelectsTool meaning Tool has a value.
            _vm!.Tool = step.Tool!.Value;
            return;
        }

        RestoreTool();
    }

    private void RestoreTool()
    {
        if (_toolBefore is { } tool && _vm is not null)
        {
            _vm.Tool = tool;
        }

        _toolBefore = null;
    }

    private void FillCard(TourStep step)
    {
        string chapter = _cursor.Chapter.Id;
        ChapterText.Text = Loc.T("tour.chapter." + chapter);
        CountText.Text = $"{_cursor.Position} / {_cursor.Count}";
        // The bar spans 296 units: at step 3 of 6 it fills 148.
        ProgressFill.Width = 296.0 * _cursor.Position / _cursor.Count;
        TitleText.Text = Loc.T("tour." + step.Id + ".title");
        BodyText.Text = Loc.T("tour." + step.Id + ".text");
        TryText.IsVisible = step.SelectsTool;
        // An empty string when there is no shortcut, which hides the chip below.
        string key = step.Shortcut is { } shortcut ? ShortcutService.Current.TextFor(shortcut) : "";
        KeyText.Text = key;
        KeyChip.IsVisible = key.Length > 0;
        // Only the first step of the "first" chapter is the welcome: Back reads as "later", More
        // is hidden and Go reads as start.
        bool welcome = chapter == "first" && _cursor.IsFirstStep;
        BackButton.Content = Loc.T(welcome ? "tour.later" : "tour.back");
        BackButton.IsVisible = welcome || !_cursor.IsFirstStep;
        MoreButton.IsVisible = !welcome;
        NiceText.IsVisible = false;
        FillGo(welcome);
    }

    private void FillGo(bool welcome)
    {
        bool pending = _goalPending;
        // Go looks prominent when the step can advance and subdued while a goal is pending, when
        // it acts as skip.
        GoButton.Classes.Set("tourgo", !pending);
        GoButton.Classes.Set("tourquiet", pending);
        GoButton.Content = GoLabel(welcome, pending);
    }

    private string GoLabel(bool welcome, bool pending)
    {
        // Order matters: welcome beats pending, and pending beats the last-step labels.
        if (welcome) return Loc.T("tour.start");
        if (pending) return Loc.T("tour.skip");
        if (!_cursor.IsLastStep) return Loc.T("tour.next");

        var next = _cursor.NextChapter;
        if (next is null) return Loc.T("tour.finish");
        // On a chapter's last step, Go names the next chapter when there is one.
        return Loc.F("tour.continue", Loc.T("tour.chapter." + next.Id));
    }

    private void RefreshTexts()
    {
        // The card takes precedence; the hub is rebuilt only if it is the one on screen.
        if (Card.IsVisible)
        {
            FillCard(_cursor.Step);
            return;
        }

        if (Hub.IsVisible) BuildHub();
    }

    private async void Advance()
    {
        if (_cursor.Step.Goal == TourGoal.ExportGif) _host?.CloseExportWindow();
        // A true result means the challenge handled this press, so the normal advance is skipped.
        if (await FinishChallengeAsync()) return;

        if (_cursor.IsLastStep)
        {
            // Ending a chapter leaves its practice project and drops saved progress. A following
            // practice chapter goes through Begin so it gets its own project; otherwise Next moves
            // on, and Hide runs when the script ends.
            if (_cursor.Chapter.Practice) await LeavePracticeAsync();
            ForgetProgress();
            var next = _cursor.NextChapter;
            if (next is not null && next.Practice)
            {
                Begin(next.Id);
                return;
            }
        }

        if (_cursor.Next()) ShowStep();
        else Hide();
    }

    private static void MarkChapterDone(string chapter)
    {
        SettingsService.UpdateAsync(c => c with { TourDoneChapters = TourScript.MarkDone(c.TourDoneChapters, chapter) });
    }

    private void OnGoClick(object? sender, RoutedEventArgs e)
    {
        Advance();
    }

    private void OnBackClick(object? sender, RoutedEventArgs e)
    {
        // On the first step Back, or "later" on the welcome, ends the chapter and closes the tour.
        if (_cursor.IsFirstStep)
        {
            _cursor.Clear();
            Hide();
            return;
        }

        // The seed belonged to the step being left.
        _pendingSeed = null;
        _cursor.Back();
        ShowStep();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Hide();
    }

    private void OnDotClick(object? sender, RoutedEventArgs e)
    {
        Toggle();
    }

    private async void OnMenuClick(object? sender, RoutedEventArgs e)
    {
        await LeaveChapterAsync();
        ShowHub();
    }

    private async void OnExitClick(object? sender, RoutedEventArgs e)
    {
        await LeaveChapterAsync();
        Hide();
    }

    private async Task LeaveChapterAsync()
    {
        // Read before Clear resets the cursor's chapter.
        bool practice = _cursor.IsActive && _cursor.Chapter.Practice;
        LeaveStep();
        RestoreTool();
        _solo = false;
        _pendingSeed = null;
        _cursor.Clear();
        if (practice) await LeavePracticeAsync();
    }

    private void OnMoreClick(object? sender, RoutedEventArgs e)
    {
        var step = _cursor.Step;
        // The help link gets an anchor built from the localized section heading when the step
        // names one.
        string section = step.HelpSection is { } help ? "#" + AppAnimation2d.Core.Help.HelpText.Anchor(Loc.T(help)) : "";
        _host?.ShowHelp(step.Help + section);
    }

    private void OnHubHelpClick(object? sender, RoutedEventArgs e)
    {
        _host?.ShowHelp(null);
    }

    // ------------------------------------------------------------- objetivo --

    private void StartWatching()
    {
        // A non-null _watched marks watching as active, which prevents double subscription.
        if (_vm is null || _watched is not null) return;

        _vm.PropertyChanged += OnStateChanged;
        _vm.Colors.PropertyChanged += OnStateChanged;
        // Detaching before attaching keeps a single Tick handler across restarts.
        _recheck.Tick -= OnRecheck;
        _recheck.Tick += OnRecheck;
        _recheck.Start();
        WatchProject();
    }

    private void StopWatching()
    {
        _recheck.Stop();
        // The timer stops even when watching never started.
        if (_vm is null || _watched is null) return;

        _vm.PropertyChanged -= OnStateChanged;
        _vm.Colors.PropertyChanged -= OnStateChanged;
        _watched.Changed -= CheckGoal;
        _watched = null;
    }

    private void WatchProject()
    {
        // Moves the Changed handler when the view model swaps its project.
        if (_watched is not null) _watched.Changed -= CheckGoal;
        _watched = _vm!.Project;
        _watched.Changed += CheckGoal;
    }

    private void OnRecheck(object? sender, EventArgs e)
    {
        CheckGoal();
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new project needs its own Changed subscription before the goal is checked.
        if (e.PropertyName == "Project") WatchProject();
        CheckGoal();
    }

    /// <summary>
    /// True while a pending goal on the canvas expects the user to work on the sheet.
    /// </summary>
    public bool IsDoingOnSheet => Card.IsVisible && _goalPending && _cursor.Step.Target == "canvas";

    /// <summary>
    /// Gathers every value the checker reads into one snapshot.
    /// </summary>
    private TourWorld World()
    {
        var vm = _vm!;
        return new TourWorld(
            vm.Project,
            vm.ActiveLayer,
            vm.CurrentFrame,
            vm.Tool,
            vm.IsPlaying,
            vm.Colors.CurrentHex,
            CanvasHost.Canvas?.DraftRig,
            vm.Deform.IsBones,
            vm.ProjectPath is not null,
            vm.IsExportDialogOpen,
            vm.ExportQueue.Jobs.Count(j => j.IsDone),
            CanvasHost.Canvas?.HasDeformDraft ?? false,
            vm.Inspector.IsCamera && vm.Tool == ToolKind.Select,
            vm.Workspaces?.Current?.Id,
            vm.DrawArt == ArtLayer.Shade,
            vm.OnionSkin,
            vm.DrawArt == ArtLayer.Line);
    }

    private void BeginGoal(TourStep step)
    {
        Dim.Done = false;
        var world = World();
        _baseline = TourChecker.Baseline(world);
        _coach.Begin(_baseline.Score);
        // A step whose goal is already met at the start is not treated as pending.
        _goalPending = step.Goal != TourGoal.None && !TourChecker.IsMet(step, world, _baseline);
        CoachRow.IsVisible = false;
    }

    private void CheckGoal()
    {
        // Skips checking once the goal is met or the card is hidden.
        if (!_goalPending || !Card.IsVisible) return;

        var step = _cursor.Step;
        var world = World();
        if (!TourChecker.IsMet(step, world, _baseline))
        {
            // Unmet: the coach is fed the current score so it can decide when to offer help.
            _coach.Feed(TourChecker.Score(world));
            RefreshCoach(step, world);
            return;
        }

        _goalPending = false;
        Dim.Done = true;
        CoachRow.IsVisible = false;
        MoreButton.IsVisible = false;
        NiceText.IsVisible = true;
        FillGo(false);
        // After the delay, advance only if the same step is still on screen, so an earlier manual
        // Next or Back doesn't cause a second advance.
        DispatcherTimer.RunOnce(() =>
        {
            if (Card.IsVisible && _cursor.IsActive && ReferenceEquals(_cursor.Step, step)) Advance();
        }, step.Goal == TourGoal.WatchPlayback ? WatchTime : _cursor.NextSeedsSheet ? ResultTime : CheerTime);
    }

    private void RefreshCoach(TourStep step, TourWorld world)
    {
        // Hint priority: moving the whole layer, then the wrong tool (only once the score has
        // changed from the baseline), then the coach's repeat offer.
        string? key = TourChecker.MovedWholeLayer(step, world) ? "tour.hint.layer"
            : TourChecker.WrongTool(step, world) && TourChecker.Score(world) != _baseline.Score ? "tour.hint.tool"
            : _coach.OffersHelp ? "tour.hint.again"
            : null;
        // The card is placed again only when the hint row first appears.
        bool appearing = key is not null && !CoachRow.IsVisible;
        CoachRow.IsVisible = key is not null;
        if (key is null) return;

        CoachText.Text = Loc.T(key);
        DoItButton.IsVisible = CanPerform(step);
        if (appearing) Dispatcher.UIThread.Post(() => Place(true), DispatcherPriority.Background);
    }

    // ---------------------------------------------------------------- menú --

    private void ShowHub()
    {
        Card.IsVisible = false;
        Dim.IsVisible = false;
        Dim.Stop();
        BuildHub();
        Hub.IsVisible = true;
        DotButton.Classes.Add("open");
        Dispatcher.UIThread.Post(PlaceHub, DispatcherPriority.Background);
    }

    private void PlaceHub()
    {
        // Measuring at the fixed width gives the hub's height for placement.
        Hub.Measure(new Size(HubWidth, double.PositiveInfinity));
        // Clamped to zero: in a 250-wide layer, 250 - 300 - 18 is negative, so the hub sits at 0.
        Canvas.SetLeft(Hub, Math.Max(0, Bounds.Width - HubWidth - HubRight));
        Canvas.SetTop(Hub, Math.Max(0, Bounds.Height - Hub.DesiredSize.Height - HubBottom));
    }

    private void BuildHub()
    {
        HubRows.Children.Clear();
        // A missing list counts as no chapters done.
        string[] done = SettingsService.Current.TourDoneChapters ?? Array.Empty<string>();
        int doneCount = TourMap.DoneCount(done);
        int total = TourScript.Chapters.Count;
        // Shows the "all done" text when every chapter is done, otherwise the done and total
        // counts.
        HubProgress.Text = doneCount == total
            ? Loc.T("tour.hub.all")
            : Loc.F("tour.hub.progress", doneCount, total);
        HubBar.Maximum = total;
        HubBar.Value = doneCount;
        var next = TourMap.Next(done);
        int index = 1;
        foreach (var chapter in TourScript.Chapters)
        {
            // Rows are numbered from 1, and the chapter TourMap.Next returns is marked.
            HubRows.Children.Add(HubRow(chapter, index++, TourMap.IsDone(done, chapter.Id), chapter == next));
        }
    }
}
