using System.IO;
using AppAnimation2d.Core.Video;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// A background export (PNG sequence or MP4) with live progress.
/// </summary>
public sealed partial class ExportJobViewModel : ObservableObject
{
    private readonly Func<IProgress<double>, CancellationToken, Task<string>> _work;
    private readonly CancellationTokenSource _cancel = new();

    public ExportJobViewModel(
        string title, string detail, string path,
        Func<IProgress<double>, CancellationToken, Task<string>> work)
    {
        _work = work;
        Title = title;
        Detail = detail;
        Path = path;
    }

    public string Title { get; }

    /// <summary>What the job is doing — for the queue row.</summary>
    public string Detail { get; }

    /// <summary>Destination: the single file an .mp4 is written to, or
    /// the folder a PNG sequence fills. Used by the "open" button.</summary>
    public string Path { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Status))]
    public partial double Percent { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Status))]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    public partial ExportJobState State { get; set; }

    [ObservableProperty] public partial string? Error { get; set; }

    public string Status => State switch
    {
        ExportJobState.Queued => Localization.Loc.T("export.state.queued"),
        ExportJobState.Running => Localization.Loc.F("export.state.running", Percent.ToString("0")),
        ExportJobState.Done => Localization.Loc.T("export.state.done"),
        ExportJobState.Cancelled => Localization.Loc.T("export.state.cancelled"),
        _ => Localization.Loc.F("export.state.failed", Error ?? ""),
    };

    public bool IsActive => State is ExportJobState.Queued or ExportJobState.Running;
    public bool IsDone => State == ExportJobState.Done;

    public async Task RunAsync()
    {
        // A job runs at most once, and only from Queued. A job cancelled while still queued is
        // skipped here.
        if (State != ExportJobState.Queued) return;
        State = ExportJobState.Running;
        // The work reports progress as a 0..1 fraction, shown as a percent clamped to 0..100. For
        // example, 0.425 becomes 42.5, which Status shows as "43".
        var progress = new Progress<double>(p => Percent = Math.Clamp(p * 100, 0, 100));
        try
        {
            await _work(progress, _cancel.Token);
            // The last report may fall short of 1, so a finished job is pinned to 100.
            Percent = 100;
            State = ExportJobState.Done;
        }
        catch (OperationCanceledException)
        {
            State = ExportJobState.Cancelled;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException or FfmpegException)
        {
            Error = ex.Message;
            State = ExportJobState.Failed;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // This signals a running job through its token. A queued job never reaches RunAsync's
        // work, so it is marked Cancelled directly.
        _cancel.Cancel();
        if (State == ExportJobState.Queued) State = ExportJobState.Cancelled;
    }

    /// <summary>Reveal the exported file — or for a PNG sequence, its
    /// folder — in the system shell.</summary>
    [RelayCommand]
    private void OpenFolder()
    {
        // A PNG sequence's Path is a folder and is opened as is. An .mp4's Path is a file, so its
        // parent folder is opened instead.
        var dir = Directory.Exists(Path) ? Path : System.IO.Path.GetDirectoryName(Path);
        if (dir == null || !Directory.Exists(dir)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir)
            {
                UseShellExecute = true,
            });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // No file manager to show it with (no xdg-open): said on the row rather than a crash.
            Error = ex.Message;
        }
    }
}
