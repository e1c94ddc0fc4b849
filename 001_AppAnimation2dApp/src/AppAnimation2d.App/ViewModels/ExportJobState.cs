namespace AppAnimation2d.App.ViewModels;

/// <summary>Where an <see cref="ExportJobViewModel"/> is in the queue: waiting, writing, or ended one of three ways.</summary>
public enum ExportJobState
{
    Queued,
    Running,
    Done,
    Cancelled,
    Failed,
}
