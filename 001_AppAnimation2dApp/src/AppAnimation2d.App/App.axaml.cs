using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views;

namespace AppAnimation2d.App;

public partial class App : Application
{
    /// <summary>The project given on the command line; MainWindow opens it once loaded.</summary>
    public static string? StartupProjectPath { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override async void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;

        // The one launch-time read of the settings; everything below reads SettingsService.Current.
        SettingsService.Load();
        Loc.Instance.SetPreference(SettingsService.Current.Language);
        ShortcutService.Current.Load(SettingsService.Current.KeyBindings);
        AppTheme.Initialize();
        AppAppearance.Initialize();

        desktop.Exit += (_, _) =>
        {
            // A downloaded update installs once the program has let go of its files.
            if (UpdateService.InstallPending)
                UpdateService.RunPendingInstaller();
            TelemetryService.Instance.EndSessionAsync().GetAwaiter().GetResult();
        };

        await TelemetryService.Instance.LoadAsync(AppBuild.Version);
        await TelemetryService.Instance.StartSessionAsync();

        var mainWindow = new MainWindow { DataContext = new MainViewModel() };
        desktop.MainWindow = mainWindow;
        mainWindow.Show();
        await ShowStartupDialogsAsync(mainWindow);
    }

    /// <summary>The update offer comes first; the tour waits for it (MainWindow.StartupDialogsClosed).</summary>
    private static async Task ShowStartupDialogsAsync(MainWindow mainWindow)
    {
        try
        {
            // UpdateService decides by itself whether a check is due (settings and UpdatePolicy).
            if (await UpdateService.CheckOnStartAsync() is { } offer)
                await new UpdateWindow(offer).ShowDialog(mainWindow);
        }
        finally
        {
            mainWindow.StartupDialogsClosed();
        }
    }
}
