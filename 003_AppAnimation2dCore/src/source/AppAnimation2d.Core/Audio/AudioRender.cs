namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Del resultado del mezclador a un WAV.
/// </summary>
public static class AudioRender
{
    /// <summary>
    /// 2048 frames per mixer call.
    /// </summary>
    private const int BlockFrames = 1 << 11;

    /// <summary>
    /// Frames de audio que cubren un número de frames de vídeo, redondeado al más cercano.
    /// </summary>
    public static long VideoFrames(int outputFrames, FrameRate rate)
        => ((long)outputFrames * AudioTime.SampleRate * rate.Denominator + rate.Numerator / 2) / rate.Numerator;

    /// <summary>
    /// Rounds to nearest. 25 frames at 24 fps: (25 * 48000 + 12) / 24 = 50000.
    /// </summary>
    public static long VideoFrames(int outputFrames, int outputFps)
        => ((long)outputFrames * AudioTime.SampleRate + outputFps / 2) / outputFps;

    /// <summary>Renderiza el plan y escribe la cabecera y el PCM a un flujo que ya esté posicionado.</summary>
    public static void ToWav(AudioMixPlan plan, long frames, Stream target, WavFormat format, bool limiter, IProgress<double>? progress = null, CancellationToken cancellationToken = default, long start = 0)
    {
        var mixer = new AudioMixer { LimiterEnabled = limiter };
        var block = new float[BlockFrames * AudioTime.Channels];
        // Byte buffer sized once and reused for every block.
        var bytes = new byte[block.Length * WavWriter.BytesPerSample(format)];
        // The header carries the total frames up front, so exactly that many must follow.
        WavWriter.WriteHeader(target, frames, format);
        for (long at = 0; at < frames; at += BlockFrames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The last block may be shorter than BlockFrames.
            int count = (int)Math.Min(BlockFrames, frames - at);
            var span = block.AsSpan(0, count * AudioTime.Channels);
            // start shifts where the mix is read. The written PCM still counts from zero.
            mixer.Render(plan, start + at, span);
            WavWriter.WriteSamples(target, span, format, bytes);
            // El progreso se informa cada 64 bloques.
            if (at % (BlockFrames * 64) == 0)
                progress?.Report(at / (double)frames);
        }
        // Reported even when frames is 0 and the loop never ran.
        progress?.Report(1);
    }
}
