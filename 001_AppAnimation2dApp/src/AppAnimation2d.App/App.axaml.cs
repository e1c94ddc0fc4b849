using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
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
        desktop.Exit += (_, _) => TelemetryService.Instance.EndSessionAsync().GetAwaiter().GetResult();
        // MainWindow and MainViewModel join the build with the App issues; until then a plain window.
        desktop.MainWindow = new Window { Title = "Garrorel", Content = "Garrorel" };
        desktop.MainWindow.Show();
        await TelemetryService.Instance.LoadAsync(AppBuild.Version);
        await TelemetryService.Instance.StartSessionAsync();
    }
}
