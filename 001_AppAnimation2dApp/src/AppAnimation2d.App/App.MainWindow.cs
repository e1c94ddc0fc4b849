using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views;

namespace AppAnimation2d.App;

public partial class App
{
    partial void ShowMainWindow(IClassicDesktopStyleApplicationLifetime desktop, ref bool shown)
    {
        var mainWindow = new MainWindow { DataContext = new MainViewModel() };
        desktop.MainWindow = mainWindow;
        mainWindow.Show();
        shown = true;
        _ = ShowStartupDialogsAsync(mainWindow);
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
