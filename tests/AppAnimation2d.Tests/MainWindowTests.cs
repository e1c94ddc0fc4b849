using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using AppAnimation2d.App;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Docking;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views;
using AppAnimation2d.Core;

[assembly: AvaloniaTestApplication(typeof(AppAnimation2d.Tests.MainWindowTestApp))]
// The program's services are one per process (settings, shortcuts, language, the store): its tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppAnimation2d.Tests;

/// <summary>The App as Program builds it (App.axaml: theme, palette, styles), on the headless platform; every
/// headless test of the assembly runs in it.</summary>
public static class MainWindowTestApp
{
    /// <summary>
    /// Named by the assembly attribute above; each headless test gets this App on the headless
    /// platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

// Job: the program starts (App's start, then MainWindow over a MainViewModel) and shows the canvas, the
// docked panels and a menu bar whose every item reaches a command or a handler.
public class MainWindowTests
{
    /// <summary>The start's steps up to the main window, as App.OnFrameworkInitializationCompleted runs them.</summary>
    private static MainWindow Start()
    {
        // Settings load first, because the language and the key bindings below are read from
        // SettingsService.Current.
        TestFiles.LoadSettings();
        Loc.Instance.SetPreference(SettingsService.Current.Language);
        ShortcutService.Current.Load(SettingsService.Current.KeyBindings);
        AppTheme.Initialize();
        AppAppearance.Initialize();
        var window = new MainWindow { DataContext = new MainViewModel() };
        window.Show();
        // The window is taken past its startup dialogs, so the test sees it as it is once those
        // have closed.
        window.StartupDialogsClosed();
        return window;
    }

    [AvaloniaFact]
    public void MainWindow_ShowsTheCanvasAndTheOpenPanels()
    {
        var window = Start();

        var canvas = window.FindControl<DrawingCanvasControl>("Canvas");
        Assert.NotNull(canvas);
        // The canvas in the window is the same one CanvasHost hands out, not a second instance.
        Assert.Same(canvas, CanvasHost.Canvas);
        Assert.True(canvas.IsVisible);

        var dock = window.FindControl<PanelManager>("Dock")!;
        // Every Core panel id has its panel, matched by name (not by the factories' order).
        foreach (var id in PanelIds.All)
            Assert.Equal(id, dock.ViewOf(id)?.PanelId);
        // Only panels that reached the visual tree count as shown; a panel that exists only in the
        // layout does not.
        var shown = window.GetVisualDescendants().OfType<PanelView>().Select(v => v.PanelId).ToHashSet();
        foreach (var state in dock.Layout.Panels)
            Assert.Equal(state.Open, shown.Contains(state.Id));

        // A panel the model asks for comes into view.
        ((MainViewModel)window.DataContext!).OpenShotMonitorCommand.Execute(null);
        // A layout pass is needed before the newly opened panel appears among the visual
        // descendants.
        window.UpdateLayout();
        Assert.Contains(window.GetVisualDescendants().OfType<PanelView>(), v => v.PanelId == PanelIds.ShotMonitor);
        window.Hide(); // closing ends the shared store (AppStore.Close), as at exit
    }

    [AvaloniaFact]
    public void MainWindow_EveryMenuItemReachesACommandOrAHandler()
    {
        var window = Start();
        var menus = window.GetLogicalDescendants().OfType<Button>().Where(b => b.Flyout is MenuFlyout).ToList();
        // Menu bar entries are buttons carrying a MenuFlyout; at least six are expected.
        Assert.True(menus.Count >= 6);

        // Opened, a flyout's items take the window's model as their data context: every leaf item then has
        // its command, but for the six the window handles itself (exit, canvas settings, reset windows, tour, diagnostics, about); the recent
        // files and the window list are built by the window, each entry with its own click.
        var withoutCommand = 0;
        var bound = new List<object>();
        foreach (var button in menus)
        {
            button.Flyout!.ShowAt(button);
            var all = Items(((MenuFlyout)button.Flyout).Items).ToList();
            bound.AddRange(all.Select(i => i.Command).OfType<object>());
            // Entries built under the recent files and window menus carry clicks rather than
            // commands, so they are set aside from the count.
            var built = all.Where(i => i.Name is "RecentMenu" or "WindowMenu").SelectMany(i => Items(i.Items)).ToHashSet();
            foreach (var item in all.Where(i => !built.Contains(i)))
                if (item.ItemCount == 0 && item.Command is null && item.Name is not ("RecentMenu" or "WindowMenu"))
                    withoutCommand++;
            // Each flyout is closed before the next one opens.
            button.Flyout.Hide();
        }
        // Exactly six: one more handler-only item, or one command that lost its binding, changes
        // this number.
        Assert.Equal(6, withoutCommand);

        // The commands only the menu reaches (samples, import, perspective, rig, length...) are bound.
        var vm = (MainViewModel)window.DataContext!;
        foreach (var command in new object[]
                 {
                     vm.NewBallSampleCommand, vm.NewSmoothTurnSampleCommand, vm.ImportVectorsCommand,
                     vm.OpenImport360Command, vm.OpenExportCommand, vm.OpenPreferencesCommand, vm.OpenHelpCommand,
                     vm.AddKeyCommand, vm.BakeRigCommand, vm.LengthPresetCommand, vm.SetLanguageCommand,
                     vm.UsePerspectiveCommand, vm.OpenPuppeteerPanelCommand, vm.OpenShotMonitorCommand,
                 })
            Assert.Contains(bound, c => ReferenceEquals(c, command));

        // The window menu lists every panel.
        var windowMenu = window.FindControl<MenuItem>("WindowMenu")!;
        // The window menu may hold more than the panel entries, so this checks for at least one
        // entry per panel.
        Assert.True(windowMenu.ItemCount >= PanelIds.All.Length);
        window.Hide();
    }

    /// <summary>
    /// Walks depth first, each item before its children; entries that are not MenuItem, such as
    /// separators, are skipped.
    /// </summary>
    private static IEnumerable<MenuItem> Items(IEnumerable<object?> items)
    {
        foreach (var entry in items)
        {
            if (entry is not MenuItem item)
                continue;
            yield return item;
            foreach (var inner in Items(item.Items))
                yield return inner;
        }
    }
}
