/*
 * Starts the desktop program: it logs unhandled exceptions, passes the first argument to App as
 * the project to open, and runs Avalonia's classic desktop lifetime.
 */
using Avalonia;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;

namespace AppAnimation2d.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Hooked before Avalonia starts, so failures during startup are logged too.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception error)
                CrashLog.Write(error, "AppDomain", AppBuild.Version, DateTime.Now);
        };
        // The file association starts the program with the project's path as its first argument.
        App.StartupProjectPath = args.FirstOrDefault();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
