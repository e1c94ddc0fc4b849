/*
 * Tests drive the main window headlessly and check that model changes, key presses, menu commands
 * and dialogs reach the controls and the saved settings. Most tests call Start, which repeats the
 * program's startup steps and shows a MainWindow bound to a fresh MainViewModel. The rest build a
 * HelpWindow, an AboutWindow or a bare MainViewModel directly. ShortcutService.Current,
 * SettingsService.Current and Loc.Instance are process-wide, so tests reset shortcuts or set the
 * language before relying on them. Dispatcher.UIThread.RunJobs is pumped wherever queued UI work,
 * such as opening owned windows or filtering a list, must finish before an assertion.
 */
using System.Numerics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Docking;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Tour;

namespace AppAnimation2d.Tests;

// Jobs: the main window's canvas, windows and keys (samples, help, about, tour, shortcuts, language, workspaces
// and floating panels), as the program joins them.
public class WindowsJobTests
{
    /// <summary>The start's steps up to the main window, as App.OnFrameworkInitializationCompleted runs them.</summary>
    private static MainWindow Start()
    {
        // Settings load first because the key bindings read two lines below come from
        // SettingsService.Current.
        TestFiles.LoadSettings();
        // Spanish is forced so that label assertions such as "Archivo" hold whatever language the
        // loaded settings name.
        Loc.Instance.SetPreference("es");
        ShortcutService.Current.Load(SettingsService.Current.KeyBindings);
        AppTheme.Initialize();
        AppAppearance.Initialize();
        var window = new MainWindow { DataContext = new MainViewModel() };
        window.Show();
        window.StartupDialogsClosed();
        return window;
    }

    /// <summary>
    /// The cast throws if the DataContext is not a MainViewModel, so this helper only suits windows
    /// made by Start.
    /// </summary>
    private static MainViewModel Model(Window window) => (MainViewModel)window.DataContext!;

    [AvaloniaFact]
    public void Canvas_TakesTheModelsColourFillDeformEraserAndOnionSettings()
    {
        var window = Start();
        var vm = Model(window);
        var canvas = window.FindControl<DrawingCanvasControl>("Canvas")!;

        // Each model change is asserted on the canvas at once, with no dispatcher pump, so these
        // tests rely on the updates reaching the canvas synchronously.
        vm.Colors.PickFromCanvas(0xFF3D9BFF);
        Assert.Equal(Color.FromUInt32(0xFF3D9BFF), canvas.BrushColor);
        vm.PickStrokeColor(MainViewModel.LooseSwatch(0xFFE5484D));
        Assert.Equal(Color.FromUInt32(0xFFE5484D), canvas.ShapeStrokeColor);
        vm.Fill.Gap = 6;
        Assert.Equal(6f, canvas.BucketOptions.Gap);
        vm.Deform.Columns = 6;
        vm.Deform.Rows = 3;
        Assert.Equal((6, 3), (canvas.DeformColumns, canvas.DeformRows));
        vm.EraserWholeStroke = true;
        Assert.True(canvas.EraseWholeStrokes);
        // Assert.Same requires the canvas to hold the model's own onion settings object, not an
        // equal one.
        Assert.Same(vm.Onion, canvas.OnionLook);
        window.Hide();
    }

    [AvaloniaFact]
    public async Task BallSample_FromTheFileMenu_OpensTheBundledProject()
    {
        var window = Start();
        var vm = Model(window);
        // The command is async and is awaited before the loaded project is checked. The last
        // assertion requires the canvas to show that same project instance.
        await vm.NewBallSampleCommand.ExecuteAsync(null);
        Assert.Equal("Pelota que rebota", vm.Project.Name);
        Assert.Equal(24, vm.Project.FrameCount);
        Assert.Equal(2, vm.Project.Layers.Count);
        Assert.Same(vm.Project, window.FindControl<DrawingCanvasControl>("Canvas")!.Project);
        window.Hide();
    }

    [AvaloniaFact]
    public void Keys_ALetterPicksItsTool_ARebindWorksAtOnce_AndF1OpensTheKeyboardPreferences()
    {
        // Resetting clears rebinds left by earlier tests, so E and B start at their default tools.
        ShortcutService.Current.ResetAll();
        var window = Start();
        var vm = Model(window);
        // Focus goes to the canvas so the simulated keys are handled as they would be while
        // drawing.
        window.FindControl<DrawingCanvasControl>("Canvas")!.Focus();

        window.KeyPressQwerty(PhysicalKey.E, RawInputModifiers.None);
        Assert.Equal(ToolKind.Eraser, vm.Tool);
        window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.None);
        Assert.Equal(ToolKind.Brush, vm.Tool);

        // The eraser moved to Z: Z picks it at once, E no longer does.
        ShortcutService.Current.Set("tool.eraser", "Z");
        // Once the eraser is rebound to Z, pressing E must leave the brush selected.
        window.KeyPressQwerty(PhysicalKey.E, RawInputModifiers.None);
        Assert.Equal(ToolKind.Brush, vm.Tool);
        window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.None);
        Assert.Equal(ToolKind.Eraser, vm.Tool);
        // This reset runs before F1 so the default F1 binding applies, and so the Z rebind does
        // not leak into later tests.
        ShortcutService.Current.ResetAll();

        window.KeyPressQwerty(PhysicalKey.F1, RawInputModifiers.None);
        // The preferences window opens through queued work, so jobs run before Assert.Single
        // checks the owned windows.
        Dispatcher.UIThread.RunJobs();
        var prefs = Assert.Single(window.OwnedWindows.OfType<PreferencesWindow>());
        Assert.True(((PreferencesViewModel)prefs.DataContext!).IsKeyboard);
        prefs.Close();
        window.Hide();
    }

    [AvaloniaFact]
    public void WindowShortcuts_TogglePanelsAndTheSheetsRulersGuidesAndSnap()
    {
        ShortcutService.Current.ResetAll();
        var window = Start();
        var vm = Model(window);
        var dock = window.FindControl<PanelManager>("Dock")!;
        window.FindControl<DrawingCanvasControl>("Canvas")!.Focus();
        // The panel's starting state is read rather than assumed, so the test holds either way.
        // Pressing the toggle twice must restore it.
        bool open = dock.Layout.Get(PanelIds.Tools).Open;

        window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.Control | RawInputModifiers.Alt);
        Assert.Equal(!open, dock.Layout.Get(PanelIds.Tools).Open);
        window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.Control | RawInputModifiers.Alt);
        Assert.Equal(open, dock.Layout.Get(PanelIds.Tools).Open);

        var sheet = vm.Project.Canvas;
        // Each following key should flip exactly one flag. The tuple assertions also prove the
        // other two stay unchanged: Ctrl+R flips rulers, Ctrl+; flips guides and Ctrl+Shift+;
        // flips snap.
        var (rulers, guides, snap) = (sheet.ShowRulers, sheet.ShowGuides, sheet.SnapToGuides);
        window.KeyPressQwerty(PhysicalKey.R, RawInputModifiers.Control);
        Assert.Equal((!rulers, guides, snap), (sheet.ShowRulers, sheet.ShowGuides, sheet.SnapToGuides));
        window.KeyPressQwerty(PhysicalKey.Semicolon, RawInputModifiers.Control);
        Assert.Equal((!rulers, !guides, snap), (sheet.ShowRulers, sheet.ShowGuides, sheet.SnapToGuides));
        window.KeyPressQwerty(PhysicalKey.Semicolon, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Equal((!rulers, !guides, !snap), (sheet.ShowRulers, sheet.ShowGuides, sheet.SnapToGuides));
        window.Hide();
    }

    [AvaloniaFact]
    public void Language_SwitchedFromTheMenu_RelabelsTheWindowLive()
    {
        var window = Start();
        var vm = Model(window);
        // The button is found by its tour mark id, not by its text, so the lookup works in either
        // language. It is queried again on every call in case relabelling replaced its content.
        Button FileMenu() => window.GetLogicalDescendants().OfType<Button>()
            .First(b => TourMark.GetId(b) == "top.file");

        Assert.Equal("Archivo", FileMenu().Content);
        vm.SetLanguageCommand.Execute("en");
        Assert.Equal("File", FileMenu().Content);
        // The language choice must also be written to the settings, not only applied to the
        // labels.
        Assert.Equal("en", SettingsService.Current.Language);
        vm.SetLanguageCommand.Execute("es");
        Assert.Equal("Archivo", FileMenu().Content);
        window.Hide();
    }

    [AvaloniaFact]
    public void Tour_OfferedAtTheFirstStart_ClosesWithEscape_AndIsNotOfferedAgain()
    {
        var window = Start();
        var tour = window.FindControl<TourLayer>("Tour")!;
        // The `with` copy simulates a first run without changing the current settings.
        // OfferOnStart is then expected to record TourOffered in SettingsService.Current itself.
        var first = SettingsService.Current with { TourOffered = false, FirstRunCompleted = false };

        tour.OfferOnStart(first);
        Assert.True(tour.IsOpen);
        Assert.True(SettingsService.Current.TourOffered);

        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(tour.IsOpen);

        // This second offer passes the updated settings, where TourOffered is now true, so the
        // tour must stay closed.
        tour.OfferOnStart(SettingsService.Current);
        Assert.False(tour.IsOpen);
        window.Hide();
    }

    [AvaloniaFact]
    public void TourGoal_Extend_IsMetOnceTheDrawingLastsToTheFrameShown()
    {
        var vm = new MainViewModel();
        // A single two-point stroke is drawn into layer 0's cel at frame 0.
        var stroke = new Stroke(0xFF000000, 4, false);
        stroke.Add(new StrokePoint(100, 100));
        stroke.Add(new StrokePoint(400, 300));
        stroke.Seal();
        vm.Project.Layers[0].Cel(0).Add(stroke);
        // Moving to the last frame leaves the drawing short of the frame shown, so the goal starts
        // unmet and only extending the cels can meet it.
        vm.CurrentFrame = vm.Project.FrameCount - 1;
        var step = TourScript.Chapters.First(c => c.Id == TourScript.First).Steps.First(s => s.Goal == TourGoal.Extended);
        // The world is rebuilt on each call so it reflects the current project and frame. The
        // remaining arguments are fixed values.
        TourWorld World() => new(vm.Project, vm.ActiveLayer, vm.CurrentFrame, vm.Tool, false, "", null!, false, false, false, 0);

        // The baseline is captured before extending, and IsMet judges the step against it.
        var start = TourChecker.Baseline(World());
        Assert.False(TourChecker.IsMet(step, World(), start));
        vm.ExtendCelsCommand.Execute(null);
        Assert.True(TourChecker.IsMet(step, World(), start));
    }

    [AvaloniaFact]
    public void Help_OpensAnArticle_ItsSectionByName_AndTheSearchFindsIt()
    {
        Loc.Instance.SetPreference("es");
        var help = new HelpWindow();
        help.Show();
        help.Open("onion-skin");
        var article = help.FindControl<StackPanel>("Article")!;
        var texts = article.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Papel cebolla", texts);
        // The section title is checked through Loc.T so the test follows the translation. The next
        // assertion makes sure no raw "help.section" key shows unresolved.
        Assert.Contains(texts, t => t?.Contains(Loc.T("help.section.timing")) == true);
        Assert.DoesNotContain(texts, t => t?.Contains("help.section") == true);

        help.FindControl<TextBox>("SearchBox")!.Text = "cebolla";
        // Setting the search text queues the filtering, so jobs run before the index panel is
        // read.
        Dispatcher.UIThread.RunJobs();
        var index = help.FindControl<StackPanel>("IndexPanel")!;
        Assert.Contains(index.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Papel cebolla");
        help.Close();
    }

    [AvaloniaFact]
    public void About_ShowsTheIconVersionChannelNotesLinksAndCredits()
    {
        Loc.Instance.SetPreference("es");
        var about = new AboutWindow();
        about.Show();
        Assert.Contains(AppBuild.Version, about.FindControl<TextBlock>("VersionText")!.Text);
        Assert.True(about.FindControl<StackPanel>("WhatsNewBox")!.IsVisible);
        Assert.NotEmpty(about.FindControl<StackPanel>("WhatsNew")!.Children);
        Assert.Equal(5, about.FindControl<WrapPanel>("Links")!.Children.Count);
        // There is one child per third-party component. The next line keeps this from passing
        // vacuously with zero on both sides.
        Assert.Equal(ThirdPartyComponents.All.Count, about.FindControl<StackPanel>("Components")!.Children.Count);
        Assert.NotEmpty(ThirdPartyComponents.All);
        // At least one image must have a loaded source, which is how the icon is detected.
        Assert.Contains(about.GetVisualDescendants().OfType<Image>(), i => i.Source is not null);
        about.Close();

        // In English the privacy and terms links lead to the English pages, as Learn does.
        Loc.Instance.SetPreference("en");
        var english = new AboutWindow();
        english.Show();
        // The link targets are read from each link's tooltip.
        var tips = english.FindControl<WrapPanel>("Links")!.Children.Select(ToolTip.GetTip).ToList();
        Assert.Contains("https://animation-studio.example/en/privacy", tips);
        Assert.Contains("https://animation-studio.example/en/terms", tips);
        english.Close();
    }

    [AvaloniaFact]
    public void Workspaces_AltNumberApplies_TheOwnOnesAreMadeRenamedAndDeleted_AndAFloatedPanelIsKept()
    {
        var window = Start();
        var vm = Model(window);
        var spaces = vm.Workspaces;
        Assert.NotEmpty(spaces.Items);

        window.KeyPressQwerty(PhysicalKey.Digit2, RawInputModifiers.Alt);
        // Alt+2 applies the second workspace, at index 1.
        Assert.Equal(spaces.Items[1].Id, spaces.Current?.Id);

        int before = spaces.Items.Count;
        spaces.CreateFromCurrent("Mío");
        var mine = spaces.Items.Single(i => i.Name == "Mío");
        spaces.Rename(mine, "Mío 2");
        // The item is looked up again by Id because Rename may replace the entry in Items rather
        // than change it in place.
        mine = spaces.Items.Single(i => i.Id == mine.Id);
        Assert.Equal("Mío 2", mine.Name);
        spaces.Duplicate(mine, "Copia");
        // Create and Duplicate each add one workspace, so deleting both brings the count back to
        // its starting value.
        Assert.Equal(before + 2, spaces.Items.Count);
        spaces.Delete(spaces.Items.Single(i => i.Name == "Copia"));
        spaces.Delete(spaces.Items.Single(i => i.Name == "Mío 2"));
        Assert.Equal(before, spaces.Items.Count);

        // A panel floated into its own window; the layout is saved and the next start floats it again.
        var dock = window.FindControl<PanelManager>("Dock")!;
        dock.Layout.Detach(PanelIds.Color, 200, 200, 300, 400);
        // Floating the panel creates its PanelWindow through queued work, so jobs run before the
        // owned windows are searched.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.OwnedWindows.OfType<PanelWindow>(), w => w.PanelId == PanelIds.Color);
        // The layout is saved as JSON in the settings. Parsing it back shows the colour panel in
        // the Window zone, which is what a later start reads.
        Assert.Equal(DockZone.Window, DockLayout.FromJson(SettingsService.Current.DockLayout!).Get(PanelIds.Color).Zone);
        dock.Layout.Reset();
        Dispatcher.UIThread.RunJobs();
        // After the reset, no panel window may remain visible. The check is on visibility, not on
        // whether the windows still exist.
        Assert.DoesNotContain(window.OwnedWindows.OfType<PanelWindow>(), w => w.IsVisible);
        window.Hide();
    }
}
