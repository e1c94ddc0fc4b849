/*
 * Every test file in the test run is sent to a per-process temp folder by a module initializer,
 * which runs before any other code of this assembly can read the paths. An assembly-wide
 * before-test attribute then puts each test back at a first start: it waits for pending settings
 * saves, deletes the settings file, and resets the in-memory settings and the shortcut keys. The
 * tests drive Preferences, shortcuts, theme, colour roles, interface scale and language through
 * view models and headless windows. Tests that read what was saved first call SavesDone or
 * LoadSettings, because settings are written asynchronously under SettingsService's save lock.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using AppAnimation2d.App.Docking;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views;
using AppAnimation2d.App.Views.Panels;
using AppAnimation2d.Core;
using Xunit.v3;

[assembly: AppAnimation2d.Tests.TestFiles.FirstStart]

namespace AppAnimation2d.Tests;

/// <summary>The settings, store and usage-data files of the test run live in a temp folder, never under the
/// real HOME (set before SettingsService, AppStore or TelemetryService first read them).</summary>
internal static class TestFiles
{
    /// <summary>
    /// The process id in the name gives two test processes running at once separate folders.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "appanimation2d-tests-" + Environment.ProcessId);

    /// <summary>
    /// Both module initializers set this variable only when it is unset, so whichever runs first
    /// chooses the file. The ! holds because at least one of them has set it.
    /// </summary>
    public static string SettingsPath => Environment.GetEnvironmentVariable("APPANIMATION2D_SETTINGS")!;

    /// <summary>Waits, in line behind them, for the settings saves in flight (SettingsService's save lock): a file
    /// opened meanwhile would be read half written, or make the save fail.</summary>
    public static async Task SavesDone()
    {
        // Reflection reads the private static field SaveLock. If that field is renamed, GetField
        // returns null and the chained GetValue throws a NullReferenceException.
        var saving = (SemaphoreSlim)typeof(SettingsService)
            .GetField("SaveLock", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Taking the lock and releasing it at once queues behind any save that holds the lock.
        // ConfigureAwait(false) keeps the continuation off the caller's context, so the blocking
        // GetResult calls below cannot deadlock the UI thread by waiting on it.
        await saving.WaitAsync().ConfigureAwait(false);
        saving.Release();
    }

    /// <summary>The start's one read of the settings file, once the earlier tests' saves are written.</summary>
    public static void LoadSettings()
    {
        // This blocks synchronously, which is safe only because SavesDone never resumes on the
        // caller's context.
        SavesDone().GetAwaiter().GetResult();
        SettingsService.Load();
    }

    /// <summary>Every test starts as a first start does: no settings file, the defaults, the default keys.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class FirstStartAttribute : BeforeAfterTestAttribute
    {
        /// <summary>
        /// Because the attribute is applied to the assembly, this runs before every test in it,
        /// including the services tests.
        /// </summary>
        public override void Before(MethodInfo methodUnderTest, IXunitTest test)
        {
            SavesDone().GetAwaiter().GetResult();
            // File.Delete does nothing when the file is missing, so a test that never saved does
            // not make the next one fail.
            File.Delete(SettingsPath);
            // The in-memory settings are replaced as well, because deleting the file alone would
            // leave the previous test's values in Current.
            SettingsService.Set(_ => new AppSettings());
            // Loading null gives the default key bindings, in the same way a start without a
            // shortcuts file does.
            ShortcutService.Current.Load(null);
        }
    }

    [ModuleInitializer]
    internal static void Redirect()
    {
        Directory.CreateDirectory(Folder);
        foreach (var (name, file) in new[]
                 {
                     ("APPANIMATION2D_SETTINGS", "settings.json"),
                     ("APPANIMATION2D_STORE", "store.db"),
                     ("APPANIMATION2D_TELEMETRY", "telemetry.json"),
                 })
        {
            // APPANIMATION2D_TELEMETRY may already point into the services tests' folder. The
            // services initializer sets it without checking, so in either order the usage-data
            // file ends up there.
            if (Environment.GetEnvironmentVariable(name) is null)
                Environment.SetEnvironmentVariable(name, Path.Combine(Folder, file));
        }
    }
}

// Jobs: Preferences (every section saved to settings.json and read back at the next start), the keyboard
// shortcuts (change, conflict, reset, export and import), the theme and the colour roles.
public class SettingsJobTests
{
    [AvaloniaFact]
    public async Task Preferences_EverySectionIsSaved_AndReadBackAtTheNextStart()
    {
        // The before-test hook deleted the file, so this load starts from the defaults.
        TestFiles.LoadSettings();
        var before = SettingsService.Current;
        var prefs = new PreferencesViewModel("interface");
        Assert.True(prefs.IsInterface);

        prefs.InterfaceScale = 1.25;              // interface
        // Negating the value read before makes the change visible on disk whatever the default is.
        prefs.ShowTooltips = !before.ShowTooltips;
        prefs.SectionIndex = 2;                   // drawing
        Assert.True(prefs.IsDrawing);
        prefs.BrushSize = 17;
        prefs.RasterHardness = 0.4;
        prefs.SectionIndex = 3;                   // playback
        prefs.OutputFps = 25;
        prefs.LoopPlayback = !before.LoopPlayback;
        prefs.SectionIndex = 4;                   // performance
        prefs.ProfileIndex = (int)PerformanceProfile.Lightweight;
        prefs.ShowDiagnosticsOnStart = !before.ShowDiagnosticsOnStart;
        prefs.Dispose();                          // closing flushes the pending save

        // Dispose only starts the save, so the file is read after the saves in flight have
        // finished.
        await TestFiles.SavesDone();
        // A separate SettingsStore reads the file itself, so these checks do not depend on the
        // in-memory Current.
        var onDisk = await new SettingsStore(TestFiles.SettingsPath).LoadAsync();
        Assert.Equal(1.25, onDisk.InterfaceScale);
        Assert.Equal(!before.ShowTooltips, onDisk.ShowTooltips);
        Assert.Equal(17, onDisk.BrushSize);
        Assert.Equal(0.4, onDisk.RasterHardness);
        Assert.Equal(25, onDisk.OutputFps);
        Assert.Equal(!before.LoopPlayback, onDisk.LoopPlayback);
        Assert.Equal(PerformanceProfile.Lightweight, onDisk.Profile);
        Assert.Equal(!before.ShowDiagnosticsOnStart, onDisk.ShowDiagnosticsOnStart);

        // The next start reads the file once; the window shows what was saved.
        TestFiles.LoadSettings();
        // With no section named, the window opens on the keyboard section.
        var again = new PreferencesViewModel();
        Assert.True(again.IsKeyboard);
        Assert.Equal(1.25, again.InterfaceScale);
        Assert.Equal(17, again.BrushSize);
        Assert.Equal(25, again.OutputFps);
        Assert.Equal((int)PerformanceProfile.Lightweight, again.ProfileIndex);
        again.Dispose();
    }

    [AvaloniaFact]
    public void Shortcut_TakenKey_IsOfferedToMove_DiscardKeepsBoth_TakeMovesIt_ResetGivesItBack()
    {
        var service = ShortcutService.Current;
        // Resetting gives the known defaults the asserts rely on: E for the eraser and B for the
        // brush.
        service.ResetAll();
        var prefs = new PreferencesViewModel();
        var eraser = prefs.Rows.Single(r => r.Id == "tool.eraser");

        // B is the brush's: the capture is refused and offered as a move.
        prefs.BeginCapture(eraser);
        // A taken key is not applied. Both bindings stay as they were until the conflict is
        // discarded or the key is taken.
        prefs.Capture("B");
        Assert.Equal("E", service.TextFor("tool.eraser"));
        Assert.Equal("B", service.TextFor("tool.brush"));
        Assert.NotEmpty(eraser.ConflictWith);

        prefs.DiscardConflict();
        Assert.Empty(eraser.ConflictWith);
        Assert.Equal("E", service.TextFor("tool.eraser"));
        Assert.Equal("B", service.TextFor("tool.brush"));

        prefs.BeginCapture(eraser);
        prefs.Capture("B");
        // Taking the key moves it, and the brush is left with no key at all (empty text).
        prefs.TakeFromOther();
        Assert.Equal("B", service.TextFor("tool.eraser"));
        Assert.Equal("", service.TextFor("tool.brush"));
        Assert.True(prefs.HasChanges);

        // A free key is taken at once.
        var brush = prefs.Rows.Single(r => r.Id == "tool.brush");
        prefs.BeginCapture(brush);
        prefs.Capture("Shift+Z");
        Assert.Equal("Shift+Z", service.TextFor("tool.brush"));

        // Reset works on one row only; ResetAll restores every binding and clears HasChanges.
        prefs.Reset(eraser);
        Assert.Equal("E", service.TextFor("tool.eraser"));
        prefs.ResetAllCommand.Execute(null);
        Assert.Equal("B", service.TextFor("tool.brush"));
        Assert.False(prefs.HasChanges);
        prefs.Dispose();
    }

    [AvaloniaFact]
    public async Task Shortcuts_ExportThenImport_BringsTheBindingsBack_AndAFileOfAnotherKindIsRefused()
    {
        var service = ShortcutService.Current;
        service.ResetAll();
        var prefs = new PreferencesViewModel();
        var file = Path.Combine(TestFiles.Folder, "shortcuts.json");
        // Z is set before the export and removed by ResetAll, so only the import can bring it
        // back.
        service.Set("tool.eraser", "Z");
        await prefs.ExportAsync(file);
        Assert.True(File.Exists(file));

        service.ResetAll();
        Assert.Equal("E", service.TextFor("tool.eraser"));
        await prefs.ImportAsync(file);
        Assert.Equal("Z", service.TextFor("tool.eraser"));
        Assert.Equal(Loc.T("prefs.saved"), prefs.Status);

        var other = Path.Combine(TestFiles.Folder, "not-shortcuts.json");
        // This JSON is valid but has a project's fields, so the import is refused and the bindings
        // are left as they were.
        await File.WriteAllTextAsync(other, "{\"Version\":1,\"Name\":\"a project\"}");
        await prefs.ImportAsync(other);
        Assert.Equal(Loc.T("prefs.import.error"), prefs.Status);
        Assert.Equal("Z", service.TextFor("tool.eraser"));

        // The service is left at its defaults for the tests that follow.
        service.ResetAll();
        prefs.Dispose();
    }

    [AvaloniaFact]
    public void Theme_LightAndBack_ThePanelThemeAndAColourRole_AreKeptAndReset()
    {
        TestFiles.LoadSettings();
        var prefs = new PreferencesViewModel("interface");
        // Index 1 is light and index 0 is dark. The application theme and the saved setting both
        // change at once.
        prefs.ThemeIndex = 1; // light
        Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        Assert.Equal("light", SettingsService.Current.Theme);
        prefs.ThemeIndex = 0;
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        prefs.Dispose();

        // One panel drawn in the other theme; "" follows the app again.
        AppAppearance.SetPanelTheme("timeline", "light");
        Assert.Equal(ThemeVariant.Light, AppAppearance.PanelVariant("timeline"));
        // An empty string clears the panel's own theme, and PanelVariant returns null again.
        AppAppearance.SetPanelTheme("timeline", "");
        Assert.Null(AppAppearance.PanelVariant("timeline"));

        // A colour role: a typed colour is kept in the settings, a wrong one is refused, Reset gives the default.
        AppTheme.Initialize();
        var role = new ThemeRoleViewModel(ThemeRole.KeyMotion);
        // "#FF00FF" has no alpha part, so it is stored as 0xFFFF00FF: opaque alpha FF followed by
        // FF00FF.
        role.Hex = "#FF00FF";
        Assert.True(role.IsCustom);
        Assert.Equal(0xFFFF00FFu, AppTheme.Colors.Get("key.motion"));
        Assert.Equal(0xFFFF00FFu, SettingsService.Current.ThemeColors!["key.motion"]);
        // Text that does not parse leaves the stored colour unchanged.
        role.Hex = "not a colour";
        Assert.Equal(0xFFFF00FFu, AppTheme.Colors.Get("key.motion"));
        role.ResetCommand.Execute(null);
        Assert.False(role.IsCustom);
        Assert.Equal(ThemeColors.DefaultOf("key.motion"), AppTheme.Colors.Get("key.motion"));
    }

    [AvaloniaFact]
    public void InterfaceScale_MovedInPreferences_ScalesTheMainWindow()
    {
        var (window, vm, _) = DrawingJobTests.Start();
        var prefs = new PreferencesViewModel("interface", vm);
        prefs.InterfaceScale = 1.5;
        // The layout pass applies the new scale before the transform is read.
        window.UpdateLayout();
        var dock = window.FindControl<PanelManager>("Dock")!;
        // M11 is the horizontal scale from the dock to the window, compared to three decimal
        // places.
        Assert.Equal(1.5, dock.TransformToVisual(window)!.Value.M11, 3);
        prefs.Dispose();
        window.Hide();
    }

    [AvaloniaFact]
    public void ColourRole_InTheInspector_ShowsItsColour_AfterAChangeAResetAndAWrongValue()
    {
        TestFiles.LoadSettings();
        AppTheme.Initialize();
        var vm = new MainViewModel();
        // Inspecting the display node makes the inspector show the theme colour rows.
        vm.Inspector.Inspect(vm.Project.DisplayNode);
        var view = new InspectorView { DataContext = vm.Inspector };
        var window = new Window { Content = view, Width = 400, Height = 900 };
        window.Show();
        // The checks below take the first colour row to be key.motion.
        var hexes = view.GetVisualDescendants().OfType<TextBox>().Where(t => t.DataContext is ThemeRoleViewModel).ToList();
        var hex = hexes[0];
        // The swatch is the only Border in the same Grid as the hex box.
        var swatch = ((Grid)hex.Parent!).Children.OfType<Border>().Single();
        var role = (ThemeRoleViewModel)hex.DataContext!;
        // The text shown before any change is kept so the reset and the rejected value can be
        // compared with it.
        string shipped = hex.Text!;

        // Chip 6 is arbitrary, but it requires the role to offer at least seven chips.
        role.Chips[6].ApplyCommand.Execute(null);
        Assert.Equal(role.Hex, hex.Text);
        Assert.Equal(AppTheme.Get("key.motion"), ((ISolidColorBrush)swatch.Background!).Color);
        vm.Inspector.ResetThemeCommand.Execute(null);
        Assert.Equal(shipped, hex.Text);
        Assert.Equal(AppTheme.Get("key.motion"), ((ISolidColorBrush)swatch.Background!).Color);
        // Moving focus to the next box commits the text. The bad value is refused and the box
        // shows the stored colour again.
        hex.Focus();
        hex.Text = "zzz";
        hexes[1].Focus();
        Assert.Equal(shipped, hex.Text);
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void ShortcutConflict_ShowsBothButtonsInsideThe820PxWindow()
    {
        ShortcutService.Current.ResetAll();
        var window = new PreferencesWindow();
        window.Show();
        var prefs = (PreferencesViewModel)window.DataContext!;
        var saveAs = prefs.Rows.Single(r => r.Id == "file.saveas");
        prefs.BeginCapture(saveAs);
        // Ctrl+N belongs to another command under the default keys, so the conflict's buttons
        // appear.
        prefs.Capture("Ctrl+N");
        window.UpdateLayout();
        var cancel = window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == saveAs.DiscardConflictCommand);
        // The right edge of the discard button, mapped into window coordinates, must not pass the
        // window's width.
        Assert.True(cancel.TranslatePoint(new Point(cancel.Bounds.Width, 0), window)!.Value.X <= window.Bounds.Width);
        prefs.DiscardConflict();
        window.Close();
    }

    [AvaloniaFact]
    public void Language_ChosenInTheViewMenu_IsChecked_AndTheBoxesAndNotesShownTakeIt()
    {
        // Starting in English makes the menu texts looked up through Loc.T match the headers built
        // in that language.
        Loc.Instance.SetPreference("en");
        var (window, vm, _) = DrawingJobTests.Start();
        var pads = new Window { Content = new PuppeteerPanel { DataContext = vm } };
        pads.Show();
        string note = vm.Puppeteer.TargetSummary;
        var view = window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, Loc.T("menu.view")));
        view.Flyout!.ShowAt(view);
        var language = ((MenuFlyout)view.Flyout).Items.OfType<MenuItem>().Single(m => Equals(m.Header, Loc.T("prefs.language")));

        // The command is run directly with the code "es" rather than by clicking the menu item.
        language.Items.OfType<MenuItem>().Single(m => Equals(m.CommandParameter, "es")).Command!.Execute("es");
        window.UpdateLayout();

        // The menu offers three languages, and only the second one, Spanish, is checked.
        Assert.Equal([false, true, false], language.Items.OfType<MenuItem>().Select(m => m.IsChecked));
        // A box is found by an items list equal to the given names, which are read from the view
        // model in the current language.
        ComboBox Box(IReadOnlyList<string> names) => window.GetVisualDescendants().OfType<ComboBox>()
            .Single(b => b.ItemsSource is IEnumerable<string> items && items.SequenceEqual(names));
        Assert.Equal(vm.ProfileNames[vm.BrushProfileIndex], Box(vm.ProfileNames).SelectionBoxItem);
        Assert.Equal(vm.DashNames[vm.BrushDashIndex], Box(vm.DashNames).SelectionBoxItem);
        Assert.NotEqual(note, vm.Puppeteer.TargetSummary);
        Assert.Contains(pads.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.Puppeteer.TargetSummary);
        pads.Close();
        window.Hide();
    }

    [AvaloniaFact]
    public void ThemeAndPerformanceBoxes_AfterTheLanguageBoxChangesTheLanguage_ShowTheirChoiceInTheNewLanguage()
    {
        Loc.Instance.SetPreference("en");
        var window = new PreferencesWindow("performance");
        window.Show();
        var prefs = (PreferencesViewModel)window.DataContext!;
        // A box is found by an item whose content matches the localized text. It therefore has to
        // be looked up before the language changes.
        ComboBox Box(string item) => window.GetVisualDescendants().OfType<ComboBox>()
            .Single(box => box.Items.OfType<ComboBoxItem>().Any(i => Equals(i.Content, Loc.T(item))));
        // The profile box exists while the performance section is shown, and the theme box only
        // after switching to section 1.
        var profile = Box("profile.light");
        prefs.SectionIndex = 1; // Interface, where the theme and language boxes are
        window.UpdateLayout();
        var theme = Box("prefs.theme.dark");
        prefs.LanguageIndex = 1; // Español
        // The closed box must show its choice in Spanish, not the English text left over from
        // before.
        Assert.Equal(Loc.T("prefs.theme.dark"), theme.SelectionBoxItem);
        prefs.SectionIndex = 4;
        // The shown text must equal the selected item's current content, which is now Spanish.
        Assert.Equal(((ComboBoxItem)profile.SelectedItem!).Content, profile.SelectionBoxItem);
        window.Close();
    }
}
