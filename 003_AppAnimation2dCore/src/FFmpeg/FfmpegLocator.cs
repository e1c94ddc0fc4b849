namespace AppAnimation2d.Core.Video;

/// <summary>Finds an FFmpeg this machine can run.</summary>
/// <remarks>
/// In order: the one beside the application, the one this app downloads,
/// the environment variable, PATH.
/// A build that is there but does not run is not found (GPL in a folder of LGPL files, for example).
/// </remarks>
public sealed class FfmpegLocator
{
    private static readonly string[] VersionArguments = ["-hide_banner", "-version"];
    private readonly IProcessRunner _runner;

    public FfmpegLocator(IProcessRunner runner)
    {
        _runner = runner;
    }

    /// <summary>
    /// Where this app puts a downloaded build. The version is part of the
    /// path, so a new one is a new folder.
    /// </summary>
    public static string InstallFolder(string localAppData, string version)
        => Path.Combine(localAppData, "AppAnimation2d", "ffmpeg", version);

    /// <summary>
    /// The first candidate that exists and exits 0 on -version wins. Null when none does.
    /// </summary>
    public async Task<FfmpegLocation?> LocateAsync(
        FfmpegSearch search, CancellationToken cancellationToken = default)
    {
        foreach (var candidate in Candidates(search))
        {
            // Checked between candidates as well, since each run sees the token only while it
            // lasts.
            cancellationToken.ThrowIfCancellationRequested();

            // A file that is there but does not start —
            // a GPL build in the folder for an LGPL one, say — is not that one.
            if (search.FileExists(candidate.Path) && await WorksAsync(candidate.Path, cancellationToken))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Where to look, in order.</summary>
    public static IEnumerable<FfmpegLocation> Candidates(FfmpegSearch search)
    {
        // Without a RID there is no bundled or installed candidate, only the variable and PATH.
        if (search.Rid is { } finalRid)
        {
            // The package shipped beside the application, for this RID.
            string? finalBeside = Path.Combine(search.BaseDirectory, "tools", "ffmpeg", finalRid,
                search.ExecutableName);
            yield return new FfmpegLocation(finalBeside, FfmpegSource.Bundled);
        }

        if (search.Rid is { } rid)
        {
            if (FfmpegPackage.ForRid(rid) is { } package)
            {
                var installed = Path.Combine(InstallFolder(search.LocalAppData, package.Version), search.ExecutableName);
                yield return new FfmpegLocation(installed, FfmpegSource.Installed);
            }
        }

        // After the build — somebody who set the variable did so knowing the system's binary.
        if (!string.IsNullOrWhiteSpace(search.EnvironmentValue))
        {
            // The variable names the executable itself, not a folder.
            yield return new FfmpegLocation(search.EnvironmentValue, FfmpegSource.Environment);
        }

        // A null PATH gives no candidates. Empty segments are dropped, so "C:\a;;C:\b" gives two
        // folders.
        var folders = (search.PathValue ?? "").Split(Path.PathSeparator,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string folder in folders)
        {
            yield return new FfmpegLocation(Path.Combine(folder, search.ExecutableName), FfmpegSource.Path);
        }
    }

    private async Task<bool> WorksAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _runner.RunAsync(new ProcessSpec(path, VersionArguments), cancellationToken);
            // Only the exit code counts; what -version prints is not read.
            return result.ExitCode == 0;
        }
        catch (FfmpegException)
        {
            return false;
        }
    }
}
