using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace AppAnimation2d.Core.Video;

/// <summary>
/// Downloads the FFmpeg build this app uses and puts it where the locator looks.
/// </summary>
/// <remarks>
/// What is written is given by the caller.
/// Nothing is chosen here, and no URL is fixed — the caller decides what to install,
/// and if the package is never requested, nothing is downloaded at all.
/// </remarks>
public sealed class FfmpegInstall
{
    /// <summary>
    /// Progress is reported once per read, and one read returns at most 81,920 bytes.
    /// </summary>
    private const int BufferSize = 81_920;
    private const string VersionFile = "version.txt";
    private readonly HttpClient _http;

    public FfmpegInstall(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Downloads, verifies, extracts and publishes the package.
    /// Returns the file the locator will find next time.
    /// </summary>
    /// <param name="progress">Bytes copied, and the length that was expected.</param>
    public async Task<string> InstallAsync(
        FfmpegPackage package,
        string folder,
        IProgress<(long Done, long Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Refused before any file is written: without a hash there is nothing to verify against,
        // and only zip is extracted here.
        if (!package.IsInstallable)
        {
            throw new FfmpegException(
                FfmpegFailure.UnsupportedPlatform,
                $"El paquete {package.Rid} no tiene hash verificado o no es un zip.");
        }

        // Beside the folder, so the final moves never cross a volume.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder))!;
        Directory.CreateDirectory(parent);

        // Named by version; File.Create truncates a leftover from an interrupted run instead of
        // appending to it.
        var download = Path.Combine(parent, package.Version + ".download");
        var staging = Path.Combine(parent, package.Version + ".staging");
        try
        {
            await DownloadAsync(package, download, progress, cancellationToken);
            await VerifyAsync(package, download, cancellationToken);
            Extract(package, download, staging);
            Publish(staging, folder);
        }
        finally
        {
            // Runs on success and failure alike. After a successful publish the staging folder has
            // already been moved, so only the download is left to delete.
            DeleteFile(download);
            DeleteFolder(staging);
        }

        // Files[0] must be the executable. For WinX64 this is folder\ffmpeg.exe.
        return Path.Combine(folder, Path.GetFileName(package.Files[0]));
    }

    private async Task DownloadAsync(
        FfmpegPackage package,
        string target,
        IProgress<(long Done, long Total)>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync(
                package.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A non-success status throws HttpRequestException, which is rewrapped below as
            // DownloadFailed.
            response.EnsureSuccessStatusCode();

            // Content-Length wins. package.Size is used only when the server omits it, so done may
            // end above or below total.
            long total = response.Content.Headers.ContentLength ?? package.Size;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var file = File.Create(target);

            var buffer = new byte[BufferSize];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                done += read;
                progress?.Report((done, total));
            }
        }
        catch (Exception exc) when (exc is HttpRequestException or IOException)
        {
            throw new FfmpegException(FfmpegFailure.DownloadFailed, exc.Message, exc);
        }
    }

    private static async Task VerifyAsync(
        FfmpegPackage package, string file, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(file);
        // Convert.ToHexString gives upper case, and the comparison ignores case, so a lower-case
        // stored hash still matches.
        string actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        if (!string.Equals(actual, package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new FfmpegException(
                FfmpegFailure.HashMismatch, $"sha256 esperado {package.Sha256}, recibido {actual}");
        }
    }

    private static void Extract(FfmpegPackage package, string archivePath, string staging)
    {
        // A staging folder left by an earlier run is cleared so stale files are never published.
        DeleteFolder(staging);
        Directory.CreateDirectory(staging);
        try
        {
            using var archive = ZipFile.OpenRead(archivePath);
            foreach (var name in package.Files)
            {
                // No separator is added here, so InnerFolder must end with "/", as zip entry names
                // do.
                var entry = archive.GetEntry(package.InnerFolder + name)
                    ?? throw new FfmpegException(FfmpegFailure.ExtractFailed, $"Falta {name} en el archivo descargado.");
                // Only the listed files are taken; the rest of the archive is ignored.
                entry.ExtractToFile(Path.Combine(staging, name), overwrite: true);
            }
        }
        catch (InvalidDataException exc)
        {
            throw new FfmpegException(FfmpegFailure.ExtractFailed, exc.Message, exc);
        }

        // A marker of which build this folder holds.
        File.WriteAllText(Path.Combine(staging, VersionFile), package.Version);
    }

    private static void Publish(string staging, string folder)
    {
        // Directory.Move fails when the target exists. Between these two steps no build is in the
        // folder.
        DeleteFolder(folder);
        Directory.Move(staging, folder);
    }

    private static void DeleteFile(string file)
    {
        if (File.Exists(file))
        {
            File.Delete(file);
        }
    }

    private static void DeleteFolder(string folder)
    {
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
