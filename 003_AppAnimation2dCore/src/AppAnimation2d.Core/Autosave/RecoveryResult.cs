namespace AppAnimation2d.Core.Autosave;

/// <summary>A loaded snapshot, or the message explaining why it did not load.</summary>
public readonly record struct RecoveryResult(AnimationProject? Project, string? Error)
{
    /// <summary>
    /// Decided by Project alone, not by whether Error is set.
    /// </summary>
    public bool IsLoaded => Project is not null;
}
