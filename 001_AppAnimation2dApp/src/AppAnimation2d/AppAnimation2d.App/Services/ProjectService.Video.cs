/*
 * Exports a project to MP4 through an external ffmpeg executable, and fetches that executable when
 * it is missing. ExportMp4Async and the storyboard animatic both call EnsureFfmpegAsync and then
 * EncodeAsync. EncodeAsync picks an encoder, makes the frame size even, plans the audio mix and
 * runs Mp4Exporter behind a progress window. EnsureFfmpegAsync searches the system first. Outside
 * packaged installs, when an installable package exists for the runtime identifier, it asks before
 * downloading with one shared HttpClient. RunWithProgressAsync owns the modal window for both long
 * jobs, and FfmpegMessage maps each ffmpeg failure to a localized text.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Story;
using AppAnimation2d.App.Views;
using AppAnimation2d.Rendering;
using AppAnimation2d.Core.Video;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace AppAnimation2d.App.Services;

public sealed partial class ProjectService
{
    private const string Mp4Extension = ".mp4";
    /// <summary>
    /// Divides byte counts to show them in MiB: 1,048,576 bytes per unit.
    /// </summary>
    private const double BytesPerMegabyte = 1024d * 1024;

    /// <summary>
    /// One client serves every download and is created on first use, with a 30-minute timeout per
    /// request.
    /// </summary>
    private static readonly Lazy<HttpClient> Http = new(() => new HttpClient { Timeout = TimeSpan.FromMinutes(30) });

    public async Task ExportMp4Async(AnimationProject project)
    {
        try
        {
            string? ffmpeg = await EnsureFfmpegAsync();
            if (ffmpeg is null)
            {
                return;
            }
            var type = new FilePickerFileType(Loc.T("file.type.mp4")) { Patterns = ["*.mp4"] };
            string? path = await PickSavePathAsync("file.dialog.mp4", type, project.Name, Mp4Extension);
            if (path is null)
            {
                return;
            }
            // This uses the same case-insensitive extension rule as the animatic export.
            string target = path.EndsWith(Mp4Extension, StringComparison.OrdinalIgnoreCase) ? path : path + Mp4Extension;
            await EncodeAsync(project, ffmpeg, target);
        }
        catch (FfmpegException ex)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), FfmpegMessage(ex));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("file.error.export.mp4", ex.Message));
        }
    }

    /// <summary>Encodes <c>project</c> to MP4 behind a progress window, with the sound mixed from
    /// <c>audioFrom</c> when given, else from the project itself.</summary>
    private async Task EncodeAsync(AnimationProject project, string ffmpeg, string path, AnimationProject? audioFrom = null)
    {
        // The encoder chooser is created on the first encode and kept in the field, so later
        // exports reuse it.
        _encoders ??= new FfmpegEncoders(_runner);
        var encoder = await _encoders.ChooseAsync(ffmpeg);
        var (width, height) = project.OutputSize;
        // Mp4ExportOptions.Even turns both dimensions into even values, and those values also feed
        // the bitrate.
        int evenWidth = Mp4ExportOptions.Even(width);
        int evenHeight = Mp4ExportOptions.Even(height);
        int fps = project.OutputFps;
        var options = new Mp4ExportOptions(evenWidth, evenHeight, fps, encoder,
            Mp4ExportOptions.AutoBitrateKbps(evenWidth, evenHeight, fps), path, null, 192);
        // The audio plan is built before the window opens, from audioFrom when given and otherwise
        // from the project.
        AudioMixPlan? audio = await ExportPlanAsync(audioFrom ?? project, AudioMixPlan.ForExport);
        Mp4ExportResult? result = await RunWithProgressAsync(Loc.T("mp4.progress.title"), Loc.T("mp4.progress.start"), (window, token) =>
        {
            var progress = new Progress<Mp4Progress>(p =>
                window.Report(p.Fraction, Loc.F("mp4.progress.frames", p.Frames, p.Total)));
            var exporter = new Mp4Exporter(ffmpeg, _runner);
            // The export runs on a worker thread with the window's token. A cancellation there
            // makes RunWithProgressAsync return null.
            return Task.Run(() => exporter.ExportAsync(project, options, progress, token, audio), token);
        });
        // Null covers both a missing owner window and a cancelled export, so no message is shown.
        if (result is null)
        {
            return;
        }
        string body = Loc.F("mp4.exported.body", result.Path);
        if (result.UsedFallback)
        {
            body += Loc.F("mp4.exported.fallback", result.Encoder);
        }
        // The audio note is added only when the plan has at least one clip.
        if (audio is { Clips.Length: > 0 })
        {
            body += Loc.T("mp4.exported.audio");
        }
        await ShowMessageAsync(Loc.T("mp4.exported.title"), body);
    }

    /// <summary>ffmpeg as found on the system; otherwise, where an installable build exists and the user agrees,
    /// downloaded into the app's local folder. Null when there is none to use.</summary>
    private async Task<string?> EnsureFfmpegAsync()
    {
        // Besides the search paths, this also supplies the runtime identifier and local app-data
        // folder used by the install steps below.
        FfmpegSearch search = FfmpegSearch.FromSystem();
        var location = await new FfmpegLocator(_runner).LocateAsync(search);
        if (location is not null)
        {
            return location.Path;
        }
        // Packaged installs never download; they only show an error.
        if (PackageInfo.IsPackaged)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.T("ffmpeg.error.packaged"));
            return null;
        }
        // A null runtime identifier means no package is looked up.
        FfmpegPackage? package = search.Rid is null ? null : FfmpegPackage.ForRid(search.Rid);
        if (package is null || !package.IsInstallable)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.T("ffmpeg.error.manual"));
            return null;
        }
        // A refusal, or no window to ask over, ends here without downloading.
        if (!await ConfirmDownloadAsync(package))
        {
            return null;
        }
        // The install folder depends on the local app-data path and the package version.
        string folder = FfmpegLocator.InstallFolder(search.LocalAppData, package.Version);
        return await RunWithProgressAsync(Loc.T("ffmpeg.progress.title"), Loc.T("mp4.progress.start"), (window, token) =>
        {
            var progress = new Progress<(long Done, long Total)>(p =>
                window.Report(p.Total <= 0 ? 0d : (double)p.Done / p.Total,
                    Loc.F("ffmpeg.progress.megabytes", p.Done / BytesPerMegabyte, p.Total / BytesPerMegabyte)));
            // The string returned by InstallAsync becomes this method's result; a cancellation
            // gives null.
            return Task.Run(() => new FfmpegInstall(Http.Value).InstallAsync(package, folder, progress, token), token);
        });
    }

    private static async Task<bool> ConfirmDownloadAsync(FfmpegPackage package)
    {
        var owner = Owner();
        // With no owner window the download counts as refused.
        if (owner is null)
        {
            return false;
        }
        // The package size is shown in MiB.
        string prompt = Loc.F("ffmpeg.download.prompt", package.Size / BytesPerMegabyte);
        return await new ConfirmDialog(Loc.T("ffmpeg.download.title"), prompt, Loc.T("ffmpeg.download.yes")).ShowDialog<bool>(owner);
    }

    /// <summary>Runs the work behind a modal progress window. Null when there is no window to show it over or
    /// the work was cancelled; the window is closed before anything else is returned or thrown.</summary>
    private static async Task<T?> RunWithProgressAsync<T>(string title, string status,
        Func<ProgressWindow, CancellationToken, Task<T>> work) where T : class
    {
        var owner = Owner();
        if (owner is null)
        {
            return null;
        }
        var window = new ProgressWindow(title, status);
        // The dialog task is kept but not yet awaited, so the work runs while the modal window is
        // open.
        Task shown = window.ShowDialog(owner);
        try
        {
            try
            {
                return await work(window, window.Token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
        finally
        {
            // Finish runs before the shown task is awaited, so the dialog has closed before the
            // method returns or rethrows.
            window.Finish();
            await shown;
        }
    }

    /// <summary>
    /// Any failure kind not listed falls back to the manual-install message.
    /// </summary>
    private static string FfmpegMessage(FfmpegException ex) => ex.Failure switch
    {
        FfmpegFailure.HashMismatch => Loc.F("ffmpeg.error.hash", ex.Message),
        FfmpegFailure.DownloadFailed => Loc.F("ffmpeg.error.download", ex.Message),
        FfmpegFailure.ExtractFailed => Loc.F("ffmpeg.error.extract", ex.Message),
        FfmpegFailure.NoEncoder => Loc.T("ffmpeg.error.noencoder"),
        FfmpegFailure.EncodeFailed => Loc.F("ffmpeg.error.encode", ex.Message),
        FfmpegFailure.DecodeFailed => Loc.F("ffmpeg.error.decode", ex.Message),
        _ => Loc.T("ffmpeg.error.manual")
    };
}
