using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;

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

        // The main window and its startup dialogs (App.MainWindow.cs).
        var shown = false;
        ShowMainWindow(desktop, ref shown);
        if (!shown)
        {
            desktop.MainWindow = new Window { Title = "Garrorel", Content = "Garrorel" };
            desktop.MainWindow.Show();
        }
    }

    /// <summary>Builds and shows the main window, then the startup dialogs; sets <paramref name="shown"/>.
    /// Written in App.MainWindow.cs, which joins the build with MainWindow and MainViewModel.</summary>
    partial void ShowMainWindow(IClassicDesktopStyleApplicationLifetime desktop, ref bool shown);
}
