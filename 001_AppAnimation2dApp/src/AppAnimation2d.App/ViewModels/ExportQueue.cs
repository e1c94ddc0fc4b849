/*
 * Runs exports one at a time. Enqueue puts each new job at the top of Jobs and starts the drain
 * loop only when it is idle. RunAsync then keeps taking a queued job, awaits it, and posts a note
 * to the main view model when the job finishes or fails.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// FIFO of background exports, one at a time so renders never fight
/// over CPU and memory — an export no longer blocks the editor.
/// </summary>
public sealed partial class ExportQueueViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public ExportQueueViewModel(MainViewModel main)
    {
        _main = main;
        Jobs = new ObservableCollection<ExportJobViewModel>();
    }

    public ObservableCollection<ExportJobViewModel> Jobs { get; }

    [ObservableProperty] public partial bool IsRunning { get; set; }

    public bool HasJobs => Jobs.Count > 0;

    public void Enqueue(ExportJobViewModel job)
    {
        Jobs.Insert(0, job);
        OnPropertyChanged(nameof(HasJobs));
        if (!IsRunning) _ = RunAsync();
    }

    [RelayCommand]
    private void ClearFinished()
    {
        foreach (var job in Jobs.Where(j => !j.IsActive).ToList()) Jobs.Remove(job);
        OnPropertyChanged(nameof(HasJobs));
    }

    private async Task RunAsync()
    {
        IsRunning = true;
        // Jobs is newest-first, so the last queued entry is the oldest. The list is rescanned on
        // every pass, which picks up jobs enqueued mid-run and skips ones cancelled while still
        // queued.
        while (Jobs.LastOrDefault(j => j.State == ExportJobState.Queued) is { } next)
        {
            await next.RunAsync();
            if (next.IsDone)
                _main.ShowNote(Localization.Loc.F("export.note.done", next.Title));
            else if (next.State == ExportJobState.Failed)
                _main.ShowNote(Localization.Loc.F("export.note.failed", next.Title));
        }
        IsRunning = false;
    }
}
