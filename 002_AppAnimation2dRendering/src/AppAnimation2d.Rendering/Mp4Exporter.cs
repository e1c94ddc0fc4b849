using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Video;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Encodes a project to MP4 by streaming its rendered frames into FFmpeg's standard input, with the
/// project's audio mixed into a temporary WAV file beside the output.
/// </summary>
public sealed class Mp4Exporter
{
    /// <summary>
    /// Path of the FFmpeg executable; both encode runs and the fallback lookup launch this same
    /// path.
    /// </summary>
    private readonly string ffmpegPath;
    private readonly IProcessRunner runner;

    public Mp4Exporter(string ffmpegPath, IProcessRunner runner)
    {
        this.ffmpegPath = ffmpegPath;
        this.runner = runner;
    }

    /// <summary>
    /// Renders the project as an MP4, retrying once with a fallback encoder when FFmpeg fails with the
    /// chosen one.
    /// </summary>
    public async Task<Mp4ExportResult> ExportAsync(
        AnimationProject project,
        Mp4ExportOptions options,
        IProgress<Mp4Progress>? progress = null,
        CancellationToken cancellationToken = default,
        AudioMixPlan? audio = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(options);

        string? wav = null;
        try
        {
            // A WAV is written only when the plan has at least one clip; a null or empty plan
            // exports silent video.
            if (audio is { Clips.Length: > 0 })
            {
                // The WAV sits beside the output and is always deleted in the finally block,
                // whether the export succeeds or fails.
                wav = options.Path + ".audio.wav";
                // The audio length is measured in output frames at the export rate, so it spans
                // the same frames the video stream emits.
                var frames = AudioRender.VideoFrames(ProjectTime.OutputFrames(project.FrameCount, project.AuthorFps, options.Fps), options.Fps);
                await Task.Run(() => WriteAudio(audio, frames, wav, cancellationToken), cancellationToken);
                // The record copy keeps Path unchanged, so the catch block still deletes the right
                // output file.
                options = options with { AudioPath = wav };
            }
            return await RunWithFallbackAsync(project, options, progress, cancellationToken);
        }
        catch
        {
            // A cancelled or broken run must not leave a plausible-looking MP4 behind.
            DeletePartial(options.Path);
            throw;
        }
        finally
        {
            if (wav is not null)
            {
                DeletePartial(wav);
            }
        }
    }

    private static void WriteAudio(AudioMixPlan audio, long frames, string path, CancellationToken cancellationToken)
    {
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
        AudioRender.ToWav(audio, frames, file, WavFormat.Pcm16, true, cancellationToken: cancellationToken);
    }

    private async Task<Mp4ExportResult> RunWithFallbackAsync(
        AnimationProject project,
        Mp4ExportOptions options,
        IProgress<Mp4Progress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            return await RunAsync(project, options, progress, false, cancellationToken);
        }
        catch (FfmpegException)
        {
            // Only an FfmpegException asks for a fallback; cancellation and other errors propagate
            // without a second run.
            var fallback = await new FfmpegEncoders(runner).FallbackAsync(ffmpegPath, options.Encoder, cancellationToken);
            if (fallback is null)
            {
                // With no fallback encoder, the first run's exception is rethrown unchanged.
                throw;
            }
            // There is no further retry: if the fallback run fails too, its exception propagates.
            return await RunAsync(project, options with { Encoder = fallback }, progress, true, cancellationToken);
        }
    }

    /// <summary>
    /// Streams the rendered frames into one FFmpeg run and fails when FFmpeg exits with an error or not
    /// every frame was consumed.
    /// </summary>
    private async Task<Mp4ExportResult> RunAsync(
        AnimationProject project,
        Mp4ExportOptions options,
        IProgress<Mp4Progress>? progress,
        bool usedFallback,
        CancellationToken cancellationToken)
    {
        // A fresh frame stream is built for each run, because a run consumes the stream it was
        // given.
        using var frames = new RenderedFramesStream(project, options.Width, options.Height, options.Fps, cancellationToken);
        var parser = new Mp4ProgressParser(frames.TotalFrames, report => progress?.Report(report));
        var spec = new ProcessSpec(
            FileName: ffmpegPath,
            Arguments: Mp4Command.Build(options),
            Input: frames,
            OnOutputLine: parser.Feed);

        var result = await runner.RunAsync(spec, cancellationToken);
        // An exit code of 0 still counts as a failure when FFmpeg stopped reading before the last
        // frame. That failure is also what triggers the fallback.
        if (result.ExitCode != 0 || frames.RenderedFrames < frames.TotalFrames)
        {
            throw new FfmpegException(FfmpegFailure.EncodeFailed, $"FFmpeg terminó con código {result.ExitCode}: {result.Error}");
        }
        // A final report of every frame done, in case the parser never saw the last progress line.
        progress?.Report(new Mp4Progress(frames.TotalFrames, frames.TotalFrames, 0));
        return new Mp4ExportResult(options.Path, options.Encoder, usedFallback, frames.TotalFrames);
    }

    /// <summary>
    /// Best effort: I/O and permission errors are ignored so cleanup never hides the exception that
    /// started it. File.Delete does nothing when the file is absent.
    /// </summary>
    private static void DeletePartial(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
