using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Story;
using AppAnimation2d.Rendering;
using AppAnimation2d.Core.Video;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace AppAnimation2d.App.Services;

public sealed partial class ProjectService
{
    /// <summary>Takes already render in a fixed rate and channel count, so encoding one into FLAC (later takes
    /// are new assets, nothing already recorded is replaced) is the same pass a stored FLAC goes through.</summary>
    public async Task<AudioAsset?> AssetFromTakeAsync(string pcm, string name)
    {
        // The FLAC sits beside the take's PCM file: "take.pcm" gives "take.flac". The finally
        // block deletes it whatever happens.
        string flac = Path.ChangeExtension(pcm, ".flac");
        try
        {
            string? ffmpeg = await EnsureFfmpegAsync();
            if (ffmpeg is null)
            {
                return null;
            }
            ProcessResult result = await _runner.RunAsync(
                new ProcessSpec(ffmpeg, AudioDecodeCommand.EncodeFlac(pcm, flac)), CancellationToken.None);
            if (result.ExitCode != 0 || !File.Exists(flac))
            {
                // A zero exit code counts as failure too when no output file appeared.
                throw new FfmpegException(FfmpegFailure.DecodeFailed, result.Error.Trim(), null);
            }
            Guid id = Guid.NewGuid();
            var asset = new AudioAsset(id, name, ".flac", await File.ReadAllBytesAsync(flac));
            // The asset is decoded before it is returned, so an asset the decoder cannot read is
            // never handed back.
            return await DecodeAudioAsync(asset) is null ? null : asset;
        }
        catch (FfmpegException ex)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), FfmpegMessage(ex));
            return null;
        }
        finally
        {
            File.Delete(flac);
        }
    }
}
