namespace AppAnimation2d.Core.Autosave;

/// <summary>
/// Finds the snapshots that crashes have left behind.
/// </summary>
/// <remarks>
/// A snapshot qualifies on two conditions. An <em>empty</em> file is a torn write and is not offered. And a snapshot
/// <em>not newer than the saved project</em> is already represented by it.
/// </remarks>
public static class RecoveryScan
{
    public static Task<IReadOnlyList<RecoveryCandidate>> ScanAsync(string directory, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Scan(directory, cancellationToken), cancellationToken);
    }

    /// <summary>Whether the sidecar of one existing project holds work it does not.</summary>
    public static Task<RecoveryCandidate?> CheckAsync(string projectPath, CancellationToken cancellationToken = default)
    {
        // Beside returns a snapshot path unchanged, so passing a snapshot evaluates that file
        // itself.
        return Task.Run(() => Evaluate(AutosavePath.Beside(projectPath)), cancellationToken);
    }

    private static IReadOnlyList<RecoveryCandidate> Scan(string directory, CancellationToken cancellationToken)
    {
        var found = new List<RecoveryCandidate>();
        if (!Directory.Exists(directory))
        {
            // No folder, nothing to recover.
            return found;
        }

        // Quarantined files end in .dañado and so do not match this pattern.
        foreach (var file in Directory.EnumerateFiles(directory, "*" + AutosavePath.Extension))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Evaluate(file) is { } candidate)
            {
                found.Add(candidate);
            }
        }

        // Newest first.
        found.Sort((a, b) => b.WrittenAt.CompareTo(a.WrittenAt));
        return found;
    }

    /// <returns>The candidate, or <see langword="null"/> when this file is not one worth offering.</returns>
    private static RecoveryCandidate? Evaluate(string snapshotPath)
    {
        var info = new FileInfo(snapshotPath);
        if (!info.Exists || info.Length == 0)
        {
            // Missing, or an empty torn write.
            return null;
        }

        // LastWriteTimeUtc is UTC, which the zero offset requires.
        var written = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
        var original = AutosavePath.OriginalOf(snapshotPath);
        var originalInfo = original is null ? null : new FileInfo(original);
        // A recovery-folder snapshot has no original, so it counts as missing and is offered
        // whenever it is non-empty.
        var originalMissing = originalInfo is null || !originalInfo.Exists;

        // Equal timestamps count as already saved, so the snapshot is dropped.
        if (!originalMissing && info.LastWriteTimeUtc <= originalInfo!.LastWriteTimeUtc)
        {
            // The project was saved after the snapshot, so it already holds the work.
            return null;
        }

        return new RecoveryCandidate(snapshotPath, original, written, originalMissing);
    }
}
