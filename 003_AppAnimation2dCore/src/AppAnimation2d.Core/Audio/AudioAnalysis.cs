
namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Measurements of a clip's peak and a mix's loudness, and the normalizing gain derived from a peak.
/// </summary>
public static class AudioAnalysis
{
    /// <summary>The peak level normalizing aims for, one dB below full scale.</summary>
    public const float NormalizePeakDb = -1f;

    /// <summary>
    /// Frames read per <see cref="IAudioSource.Read"/> by <see cref="ClipPeak"/>.
    /// </summary>
    public const int BlockFrames = 8192;

    /// <summary>The largest absolute sample the clip reads from its source.</summary>
    /// <returns>Never negative; 0 only on silence.</returns>
    public static float ClipPeak(IAudioSource source, AudioClip clip,
        CancellationToken cancellationToken = default)
    {
        // Two interleaved floats per frame, so 8192 frames fill 16384 floats.
        var decode = new float[BlockFrames * 2];
        var peak = 0f;
        for (var done = 0L; done < clip.Length; done += BlockFrames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The last block is short: a 10000-frame clip reads 8192 frames, then 1808.
            var frames = (int)Math.Min(BlockFrames, clip.Length - done);
            var span = decode.AsSpan(0, frames * 2);
            // Reads are offset by SourceIn, so only the clip's own span of the source is measured.
            source.Read(clip.SourceIn + done, span);
            foreach (var sample in span)
            {
                peak = Math.Max(peak, Math.Abs(sample));
            }
        }

        return peak;
    }

    /// <summary>The gain, clamped to a clip's range, that puts <paramref name="peak"/> on <see cref="NormalizePeakDb"/>.</summary>
    /// <returns><see langword="null"/> on a zero peak.</returns>
    public static float? NormalizeGain(float peak)
    {
        // Gain in dB is -1 - 20·log10(peak); a peak of 0.5 gives about 5.02 dB before clamping.
        // The log is undefined at zero, hence the null.
        return peak <= 0f ? null : AudioGain.ClampClip(NormalizePeakDb - (20f * MathF.Log10(peak)));
    }

    /// <summary>Destinations and their loudness targets in LUFS.</summary>
    public static readonly (string Name, double Target)[] Targets = [("youtube", -14d), ("web", -16d), ("tv", -23d), ("cinema", -27d)];

    /// <summary>
    /// Integrated loudness of the mix over its first <paramref name="frames"/> frames, rendered through the mixer in
    /// 2048-frame blocks.
    /// </summary>
    public static double MixLoudness(AudioMixPlan plan, long frames, CancellationToken cancellationToken = default)
    {
        var mixer = new AudioMixer();
        var meter = new LoudnessMeter();
        // 2048 stereo frames, two floats each.
        var buffer = new float[4096];
        for (long done = 0; done < frames; done += 2048)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = (int)Math.Min(2048, frames - done);
            var span = buffer.AsSpan(0, count * 2);
            mixer.Render(plan, done, span);
            meter.Add(span);
        }

        return meter.Integrated();
    }
}
