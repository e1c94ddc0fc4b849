using AppAnimation2d.Core.Video;

namespace AppAnimation2d.Core.Audio;

public sealed class AudioDecoder
{
    private readonly IProcessRunner _runner;
    private readonly AudioCache _cache;

    public AudioDecoder(IProcessRunner runner, AudioCache cache)
    {
        _runner = runner;
        _cache = cache;
    }

    /// <summary>Caché sin lanzar ffmpeg (volver a un proyecto ya conocido).</summary>
    public DecodedAudio? TryCached(AudioAsset asset)
        => Remember(asset, _cache.TryLoad(AudioCache.KeyFor(asset.Data)));

    public async Task<DecodedAudio> DecodeAsync(
        AudioAsset asset, string ffmpeg, CancellationToken cancellationToken = default)
    {
        var key = AudioCache.KeyFor(asset.Data);
        // A cache hit skips writing the source and both ffmpeg runs.
        if (Remember(asset, _cache.TryLoad(key)) is { } cached) return cached;

        var folder = _cache.FolderFor(key);
        Directory.CreateDirectory(folder);
        var source = Path.Combine(folder, "source" + asset.Extension);
        var pcm = Path.Combine(folder, "audio.pcm");
        // ffmpeg writes to .tmp, which is renamed only after success, so an interrupted decode
        // never leaves a partial audio.pcm.
        var temp = pcm + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(source, asset.Data, cancellationToken);

            // Mono se sube a estéreo con el mismo nivel: sumarlo en ambos canales
            // bajaría 3 dB la voz y toda decisión de ganancia posterior
            // partiría de un error silencioso.
            var probe = await _runner.RunAsync(
                new ProcessSpec(ffmpeg, AudioDecodeCommand.Probe(source)), cancellationToken);
            // The probe's exit code is ignored and only its stderr is parsed.
            var mono = AudioDecodeCommand.IsMono(probe.Error);

            var spec = new ProcessSpec(ffmpeg, AudioDecodeCommand.Build(source, temp, mono));
            var result = await _runner.RunAsync(spec, cancellationToken);
            // A zero exit code with no output file still counts as a failure.
            if (result.ExitCode != 0 || !File.Exists(temp))
                throw new FfmpegException(
                    FfmpegFailure.DecodeFailed, result.Error.Trim(), null);

            File.Move(temp, pcm, overwrite: true);

            // Peaks are computed from the final pcm, after the rename.
            await WritePeaksAsync(pcm, Path.Combine(folder, "peaks.bin"), cancellationToken);
        }
        finally
        {
            // Ningún fallo deja en la caché la copia de la fuente ni un .tmp huérfano.
            File.Delete(source);
            File.Delete(temp);
        }

        // The result is read back through the cache, so a fresh decode and a later cache hit yield
        // the same object shape.
        return Remember(asset, _cache.TryLoad(key))
            ?? throw new FfmpegException(FfmpegFailure.DecodeFailed, "La caché de audio quedó incompleta.", null);
    }

    private static async Task WritePeaksAsync(string pcm, string path, CancellationToken cancellationToken)
    {
        AudioPeaks peaks;
        // The read is synchronous because it runs inside Task.Run.
        await using (var input = new FileStream(pcm, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: false))
        {
            // El cálculo de picos recorre todo el PCM: fuera del hilo que llama.
            peaks = await Task.Run(() =>
            {
                return AudioPeaks.FromPcm(input);
            }, cancellationToken);
        }

        // Same temp-then-move pattern as the pcm, so peaks.bin is never half written.
        var temp = path + ".tmp";
        await using (var target = File.Create(temp))
            peaks.Write(target);
        File.Move(temp, path, overwrite: true);
    }

    // También lo que sale de la caché fija la longitud del asset.
    private static DecodedAudio? Remember(AudioAsset asset, DecodedAudio? decoded)
    {
        if (decoded is not null) asset.SetLength(decoded.Frames);
        return decoded;
    }
}
