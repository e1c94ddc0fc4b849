namespace AppAnimation2d.Core.Tour;

/// <summary>
/// Targets the tour points at that live outside the sheet's own panels: the windows
/// the host opens for a step. A step names one of these as its target.
/// </summary>
public static class TourHost
{
    /// <summary>The export window; the step waits there until a file is written.</summary>
    public const string Export = "host.export";
}
