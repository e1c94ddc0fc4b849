namespace AppAnimation2d.Core.Autosave;

/// <summary>One snapshot found on disk, ready to be offered or discarded.</summary>
public readonly record struct RecoveryCandidate(string SnapshotPath, string? ProjectPath, DateTimeOffset WrittenAt, bool OriginalMissing);
