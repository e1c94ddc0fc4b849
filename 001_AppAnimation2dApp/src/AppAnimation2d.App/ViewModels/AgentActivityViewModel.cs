/*
 * Holds the agent activity panel's state: connection count, status text, working, paused, stopped
 * and log-open flags, and a log of at most 30 rows. The generated change hooks re-raise IsVisible
 * and PauseLabel, because both are computed from other properties. Stop raises StopRequested, and
 * Restart clears the stopped state.
 */
using System.Collections.ObjectModel;
using AppAnimation2d.App.Agents;
using AppAnimation2d.App.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

public sealed partial class AgentActivityViewModel : ObservableObject
{
    private const int MaxLogRows = 30;

    public ObservableCollection<AgentLogRow> Log { get; } = new();

    public AgentOverlay Overlay { get; } = new();

    // Raised for Stop
    public event Action? StopRequested;

    [ObservableProperty]
    private int connections;

    [ObservableProperty]
    private string status = "";

    [ObservableProperty]
    private bool isWorking;

    [ObservableProperty]
    private bool isPaused;

    [ObservableProperty]
    private bool isStopped;

    [ObservableProperty]
    private bool isLogOpen;

    public bool IsVisible => Connections > 0 || IsWorking || IsStopped;

    public string PauseLabel => IsPaused ? Loc.T("agent.resume") : Loc.T("agent.pause");

    public bool IsUserPressing { get; set; }

    partial void OnConnectionsChanged(int value)
    {
        OnPropertyChanged(nameof(IsVisible));
        if (value == 0)
        {
            Overlay.HidePointer();
        }

        // Status is set to ready only while it is empty, so existing status text is kept.
        if (value > 0 && Status.Length == 0)
        {
            Status = Loc.T("agent.ready");
        }
    }

    partial void OnIsWorkingChanged(bool value) => OnPropertyChanged(nameof(IsVisible));

    partial void OnIsPausedChanged(bool value) => OnPropertyChanged(nameof(PauseLabel));

    partial void OnIsStoppedChanged(bool value) => OnPropertyChanged(nameof(IsVisible));

    [RelayCommand]
    private void TogglePause()
    {
        // Pausing is ignored while stopped, so Restart must run before TogglePause has any effect.
        if (IsStopped)
            return;
        IsPaused = !IsPaused;
    }

    [RelayCommand]
    private void Stop()
    {
        // Pause is cleared so that after Restart the label reads pause again.
        IsPaused = false;
        IsStopped = true;
        Status = Loc.T("agent.stopped");
        StopRequested?.Invoke();
    }

    [RelayCommand]
    private void Restart()
    {
        IsStopped = false;
        Status = Loc.T("agent.ready");
    }

    [RelayCommand]
    private void ToggleLog() => IsLogOpen = !IsLogOpen;

    // 新日志置顶
    public void Add(AgentLogRow row)
    {
        // Newest goes first, so removing the last row drops the oldest; adding a 31st row removes
        // index 30.
        Log.Insert(0, row);
        if (Log.Count > MaxLogRows)
            Log.RemoveAt(Log.Count - 1);
    }
}
