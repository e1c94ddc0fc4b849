namespace AppAnimation2d.Core.Autosave;

/// <summary>
/// When a document with changes should be snapshotted: not while busy, and not before <see cref="Interval"/> has
/// passed since the last save.
/// </summary>
public readonly record struct AutosavePolicy(TimeSpan Interval)
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(60);

    public AutosavePolicy()
        : this(DefaultInterval)
    {
    }

    public bool ShouldSave(DateTimeOffset now, DateTimeOffset lastSave, bool hasChanges, bool isBusy)
    {
        // With the 60 s default, a change made 10 s after a save waits 50 more seconds. A clock
        // that went backwards gives a negative span and waits.
        return hasChanges && !isBusy && now - lastSave >= Interval;
    }
}
