/*
 * Writes an export delivery to disk in the format the request names: a GIF file, a folder of
 * numbered PNGs with an optional WAV, a folder of WAV stems, a sprite sheet, or, for any other
 * format, a video encoded by an external FFmpeg process. ExportAsync checks the frame range,
 * decides whether audio goes with the output, and dispatches, running the CPU-bound formats
 * through Task.Run. Video renders the mix once to a temporary WAV beside the output, streams
 * rendered frames into FFmpeg through the injected runner, and retries an MP4 once with a fallback
 * encoder. A failed video deletes its partial output, and the temporary WAV is removed whether or
 * not encoding succeeds.
 */
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Video;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>Escribe la entrega de exportación: vídeo/GIF/PNG con su audio, stems por pista, hoja de sprites.
/// Para el vídeo, el audio se renderiza una sola vez a un WAV temporal que acompaña a la codificación.</summary>
public sealed class DeliveryExporter
{
    /// <summary>
    /// Null means FFmpeg was not found; only the video path needs it, and VideoAsync throws
    /// NotFound in that case.
    /// </summary>
    private readonly string? _ffmpegPath;
    /// <summary>
    /// Runs FFmpeg and is also handed to FfmpegEncoders when it looks for a fallback encoder.
    /// </summary>
    private readonly IProcessRunner _runner;

    public DeliveryExporter(string? ffmpegPath, IProcessRunner runner)
    {
        _ffmpegPath = ffmpegPath;
        _runner = runner;
    }

    /// <summary>Exporta según el destino de la solicitud. <paramref name="audio"/> es la mezcla global del proyecto y
    /// <paramref name="stem"/> produce la de un solo stem (solo para stems). Reporta un avance 0..1 a <paramref name="progress"/>.</summary>
    public async Task<string> ExportAsync(AnimationProject project, ExportRequest request, AudioMixPlan? audio,
                                          Func<AudioTrackKind, AudioMixPlan>? stem,
                                          IProgress<double>? progress = null,
                                          CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        // First and Last are inclusive frame indices: with 100 frames, First 0 to Last 99 passes,
        // while Last 100 or First greater than Last throws.
        if (request.First < 0 || request.Last >= project.FrameCount || request.First > request.Last)
            throw new ArgumentOutOfRangeException(nameof(request), "El fragmento no cabe en la animación.");

        // Audio reaches the PNG and video paths only when the request asks for it and the mix has
        // at least one clip, so an empty mix writes no WAV. Stems receive the raw mix and ignore
        // this flag.
        var sound = request.Audio && audio is { Clips.Length: > 0 } ? audio : null;
        // Any format not listed here, MP4 included, falls to the FFmpeg video path.
        return request.Format switch
        {
            ExportFormat.Gif => await GifAsync(project, request, cancellationToken),
            ExportFormat.PngSequence => await Task.Run(() => PngSequence(project, request, sound, progress, cancellationToken), cancellationToken),
            ExportFormat.Stems => await Task.Run(() => Stems(project, request, audio, stem, progress, cancellationToken), cancellationToken),
            ExportFormat.SpriteSheet => await Task.Run(() => SpriteSheetExporter.Export(project, request, progress, cancellationToken), cancellationToken),
            _ => await VideoAsync(project, request, sound, progress, cancellationToken),
        };
    }

    /// <summary>Primera muestra y longitud en muestras del fragmento exportado.</summary>
    private static (long Start, long Length) AudioSpan(AnimationProject project, ExportRequest request)
        => (AudioTime.FrameToSample(request.First, project.AuthorFps),
            AudioRender.VideoFrames(request.OutputFrames(project.AuthorFps), request.Rate));

    /// <summary>
    /// The WAV starts at the sample of the first exported frame and lasts as many samples as the
    /// output frames at the export rate. FileMode.Create overwrites any existing file.
    /// </summary>
    private static void WriteWav(AnimationProject project, ExportRequest request, AudioMixPlan plan, string path,
                                 WavFormat format, bool limiter, IProgress<double>? progress,
                                 CancellationToken cancellationToken)
    {
        var (start, length) = AudioSpan(project, request);
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
        AudioRender.ToWav(plan, length, stream, format, limiter, progress, cancellationToken, start);
    }

    private async Task<string> VideoAsync(AnimationProject project, ExportRequest request, AudioMixPlan? sound,
                                          IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Checked before the WAV is rendered, so a missing FFmpeg leaves nothing behind.
        if (_ffmpegPath is null)
            throw new FfmpegException(FfmpegFailure.NotFound, "Falta FFmpeg.", null);

        // The temporary name extends the output path, so "out.mp4" gives "out.mp4.audio.wav" in
        // the same folder.
        var wav = sound is null ? null : request.Path + ".audio.wav";
        try
        {
            // No progress is passed here; video progress comes only from FFmpeg's output.
            if (wav is not null)
                await Task.Run(() => WriteWav(project, request, sound!, wav, WavFormat.Float32, true, null, cancellationToken),
                               cancellationToken);

            // Width and height are made even, for example 1921 by 1081 becomes 1920 by 1080. The
            // bitrate uses the unrounded size and the rate rounded to an integer, so 29.97 becomes
            // 30.
            var options = new VideoExportOptions(request.Format, Even(request.Width), Even(request.Height), request.Rate,
                                                 request.Encoder,
                                                 Mp4ExportOptions.AutoBitrateKbps(request.Width, request.Height,
                                                                                  (int)Math.Round(request.Rate.Value)),
                                                 request.Path, wav);
            try
            {
                await RunFfmpegAsync(project, request, options, progress, cancellationToken);
            }
            catch (FfmpegException) when (request.Format == ExportFormat.Mp4)
            {
                // Reached only when an MP4 encode failed; with no fallback for the failed encoder,
                // the original exception is rethrown. The retry builds a fresh frame stream, so
                // every frame is rendered again.
                var fallback = await new FfmpegEncoders(_runner).FallbackAsync(_ffmpegPath, options.Encoder, cancellationToken);
                if (fallback is null)
                    throw;
                await RunFfmpegAsync(project, request, options with { Encoder = fallback }, progress, cancellationToken);
            }
            return request.Path;
        }
        catch
        {
            // Any failure, cancellation included, deletes the partial output before the exception
            // continues.
            TryDelete(request.Path);
            throw;
        }
        finally
        {
            // The temporary WAV is removed on success as well as on failure.
            if (wav is not null)
                TryDelete(wav);
        }
    }

    private async Task RunFfmpegAsync(AnimationProject project, ExportRequest request, VideoExportOptions options,
                                      IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // The rendered frames feed FFmpeg's input and are disposed once the process finishes.
        using var frames = new RenderedFramesStream(project, options.Width, options.Height, options.Rate,
                                                    request.First, request.Last, request.RenderOptions,
                                                    cancellationToken, null);
        // The parser turns FFmpeg's progress output into a fraction of TotalFrames.
        var parser = new Mp4ProgressParser(frames.TotalFrames, p => progress?.Report(p.Fraction));
        var result = await _runner.RunAsync(
            new ProcessSpec(_ffmpegPath!, VideoCommand.Build(options), frames, parser.Feed, null, null),
            cancellationToken);
        // A zero exit code is not enough: if fewer frames were rendered than expected, the encode
        // is treated as failed.
        if (result.ExitCode != 0 || frames.RenderedFrames < frames.TotalFrames)
            throw new FfmpegException(FfmpegFailure.EncodeFailed,
                                      $"FFmpeg terminó con código {result.ExitCode}: {result.Error}", null);
        progress?.Report(1d);
    }

    private static async Task<string> GifAsync(AnimationProject project, ExportRequest request,
                                               CancellationToken cancellationToken)
    {
        // The GIF is built in memory and written in one call, with no audio and no progress
        // reports.
        var bytes = await GifExporter.ExportTimelineAsync(project, request.First, request.Last, request.Width,
                                                          request.Height, cancellationToken,
                                                          request.RenderOptions.Shutter);
        await File.WriteAllBytesAsync(request.Path, bytes, cancellationToken);
        return request.Path;
    }

    private static string PngSequence(AnimationProject project, ExportRequest request, AudioMixPlan? sound,
                                      IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Here request.Path is a folder, not a file.
        Directory.CreateDirectory(request.Path);
        // Counts frames at the export rate, which can differ from the number of authored frames in
        // the fragment.
        var total = request.OutputFrames(project.AuthorFps);
        // One stroke renderer serves every frame of the sequence.
        using var strokes = new StrokeRenderer();
        for (var i = 0; i < total; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Maps output index i to an authored-frame offset and a phase; the Math.Min clamp
            // keeps the last output frames from reading past Last.
            var (offset, phase) = ProjectTime.At(i, project.AuthorFps, request.Rate);
            using var bitmap = FrameExporter.Render(project, Math.Min(request.Last, request.First + offset),
                                                    request.Width, request.Height, strokes, phase,
                                                    request.RenderOptions);
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            using var file = File.Create(Path.Combine(request.Path,
                                                      SequenceExporter.FileName(request.BaseName, i, total)));
            data.SaveTo(file);
            // Reports before the next frame, so the loop ends at (total - 1) / total; the final 1
            // comes only after the WAV is written.
            progress?.Report((double)i / total);
        }

        // The sequence's WAV is 16-bit PCM, named after BaseName, in the same folder.
        if (sound is not null)
            WriteWav(project, request, sound, Path.Combine(request.Path, request.BaseName + ".wav"),
                     WavFormat.Pcm16, true, null, cancellationToken);
        progress?.Report(1d);
        return request.Path;
    }

    private static string Stems(AnimationProject project, ExportRequest request, AudioMixPlan? mix,
                                Func<AudioTrackKind, AudioMixPlan>? stem, IProgress<double>? progress,
                                CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(request.Path);
        // The full mix is written as BaseName_mix.wav, 16-bit with limiter, whenever it has clips,
        // whatever request.Audio says.
        if (mix is { Clips.Length: > 0 })
            WriteWav(project, request, mix, Path.Combine(request.Path, request.BaseName + "_mix.wav"),
                     WavFormat.Pcm16, true, null, cancellationToken);

        var kinds = Enum.GetValues<AudioTrackKind>();
        // With no stem factory the loop does not run, and no progress is reported.
        for (var i = 0; i < kinds.Length && stem is not null; i++)
        {
            var plan = stem(kinds[i]);
            // A kind with no clips writes no file but still advances progress; stems are Float32
            // without the limiter, named BaseName_ plus the lowercase kind.
            if (plan.Clips.Length != 0)
                WriteWav(project, request, plan,
                         Path.Combine(request.Path,
                                      request.BaseName + "_" + kinds[i].ToString().ToLowerInvariant() + ".wav"),
                         WavFormat.Float32, false, null, cancellationToken);
            progress?.Report((double)(i + 1) / kinds.Length);
        }
        return request.Path;
    }

    /// <summary>Redondea hacia abajo a par (los códecs lo exigen), como mínimo 2.</summary>
    private static int Even(int size) => Math.Max(2, size & -2);

    /// <summary>
    /// Best-effort cleanup: IO and permission errors are swallowed so they never replace the
    /// exception that triggered the deletion.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
