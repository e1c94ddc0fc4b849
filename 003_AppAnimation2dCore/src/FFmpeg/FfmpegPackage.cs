using System.Runtime.InteropServices;

namespace AppAnimation2d.Core.Video;

/// <summary>One downloadable FFmpeg build — a .NET runtime identifier, a URL, and a hash that will be verified.</summary>
/// <remarks>
/// The version, size and hashes are facts about these URLs,
/// which point at the latest build for each operating system,
/// so they move with it.
/// Changing one means changing all of them, from the same build.
/// </remarks>
public sealed record FfmpegPackage(
    string Rid,
    string Url,
    long Size,
    string? Sha256,
    string Version,
    FfmpegArchiveKind Archive,
    string InnerFolder,
    string[] Files)
{
    /// <summary>
    /// A "latest" release changes as new builds go out, so Size, Sha256 and Version must be renewed
    /// together from one build.
    /// </summary>
    private const string BaseUrl = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/";

    /// <summary>
    /// Files[0] must be the executable, because InstallAsync builds its returned path from it. The
    /// libraries are extracted beside it.
    /// </summary>
    public static readonly FfmpegPackage WinX64 = new(
        "win-x64",
        BaseUrl + "ffmpeg-n9.0-latest-win64-lgpl-shared-9.0.zip",
        77_222_939,
        "f6affc440dd120d582e427bf2345b8c346bd1547851228cf2e7a75504663252b",
        "n9.0.2-28-g669f5ab083",
        FfmpegArchiveKind.Zip,
        "ffmpeg-n9.0-latest-win64-lgpl-shared-9.0/bin/",
        ["ffmpeg.exe", "avcodec-63.dll", "avformat-63.dll", "avutil-61.dll", "swscale-10.dll",
         "swresample-7.dll", "avfilter-12.dll", "avdevice-63.dll"]);

    // The size stands in for the total when the server sends no Content-Length.
    // It is moved together with every other number at release,
    // and checked against the file then.
    public static readonly FfmpegPackage LinuxX64 = new(
        "linux-x64",
        BaseUrl + "ffmpeg-n9.0-latest-linux64-lgpl-9.0.tar.xz",
        131_500_000,
        null,
        "n9.0",
        FfmpegArchiveKind.TarXz,
        "ffmpeg-n9.0-latest-linux64-lgpl-9.0/bin/",
        ["ffmpeg"]);

    /// <summary>
    /// ForRid searches this array in order, and the first matching RID wins.
    /// </summary>
    public static readonly FfmpegPackage[] All = [WinX64, LinuxX64];

    /// <summary>
    /// A package without a hash, or that is not a zip, is never installed —
    /// it is still listed, so that the numbers can be taken before they are filled in.
    /// </summary>
    public bool IsInstallable => Sha256 is not null && Archive == FfmpegArchiveKind.Zip;

    public static FfmpegPackage? ForRid(string rid)
    {
        for (int i = 0; i < All.Length; i++)
        {
            // The RID comparison is ordinal and case-sensitive.
            if (All[i].Rid == rid) return All[i];
        }
        return null;
    }

    /// <summary>The runtime identifier of this computer, or null when no package covers it.</summary>
    public static string? CurrentRid()
    {
        // Every package is x64, so any other process architecture, including a 32-bit process on a
        // 64-bit system, gets null.
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            return null;
        }

        if (OperatingSystem.IsWindows())
        {
            return "win-x64";
        }

        // Any other operating system, macOS included, gets null.
        return OperatingSystem.IsLinux() ? "linux-x64" : null;
    }

    public static string CurrentExecutableName =>
        OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
}
