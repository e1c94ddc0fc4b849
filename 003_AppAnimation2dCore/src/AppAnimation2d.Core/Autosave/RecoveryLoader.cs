namespace AppAnimation2d.Core.Autosave;

/// <summary>Loads a recovery snapshot without letting one damaged file hide the rest.</summary>
public static class RecoveryLoader
{
    public static async Task<RecoveryResult> LoadAsync(string snapshotPath, CancellationToken cancellationToken = default)
    {
        // Cancellation still propagates. Any other failure becomes a result, so one damaged
        // snapshot does not stop the rest from loading.
        try
        {
            var project = await ProjectFile.LoadAsync(snapshotPath, cancellationToken);
            return new RecoveryResult(project, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new RecoveryResult(null, exception.Message);
        }
    }
}
