/*
 * Finds beat positions in a clip from rises in per-hop energy. Flux reads the clip in 512-frame
 * hops, sums the squared samples of each hop, and takes the positive difference between the next
 * four hops and the previous four. Detect then keeps local flux maxima that clear 1.5 times a
 * surrounding mean and lie far enough from the last kept beat. Tempo turns the resulting positions
 * into a BPM figure.
 */
using System.Numerics;

namespace AppAnimation2d.Core.Audio;

/// <summary>Flags beats where the frame energy flux peaks above its own local
/// mean, with a minimum gap between two beats.</summary>
public static class BeatDetector
{
    private const int HopFrames = 512;
    private const int BlockHops = 4;
    private const int WindowHops = 43;
    private const double Sensitivity = 1.5;
    private const double MinGapSeconds = 0.18;

    public static List<long> Detect(
        IAudioSource source,
        AudioClip clip,
        CancellationToken cancellationToken = default)
    {
        double[] flux = Flux(source, clip, cancellationToken);
        var beats = new List<long>();
        // Rounded in frames, then truncated to hops: at 48000 Hz, 8640 / 512 = 16.875 gives 16.
        int minGap = (int)(Math.Round(MinGapSeconds * AudioTime.SampleRate) / HopFrames);

        // Starting at -minGap lets hop 0 pass the gap test.
        int lastBeat = -minGap;
        for (int i = 0; i + 1 < flux.Length; i++)
        {
            if (i > 0 && flux[i] < flux[i - 1]) continue;
            if (flux[i] < flux[i + 1]) continue;
            if (i - lastBeat < minGap) continue;
            if (flux[i] <= LocalMean(flux, i) * Sensitivity + 1e-6) continue;

            // Positions are placed from clip.Start, while samples were read from clip.SourceIn.
            beats.Add(clip.Start + i * (long)HopFrames);
            lastBeat = i;
        }
        return beats;
    }

    /// <summary>Median beat interval as whole BPM, 0 when there are too few
    /// beats to have one.</summary>
    public static double Tempo(IReadOnlyList<long> beats)
    {
        if (beats.Count < 4) return 0;
        var intervals = new List<double>();
        for (int i = 1; i < beats.Count; i++)
            intervals.Add(AudioTime.ToSeconds(beats[i] - beats[i - 1]));
        intervals.Sort();
        // Count / 2 takes the upper middle for an even count; a 0.5 s median gives 120 BPM.
        double median = intervals[intervals.Count / 2];
        return median <= 0 ? 0 : Math.Round(60 / median);
    }

    private static double[] Flux(IAudioSource source, AudioClip clip, CancellationToken cancellationToken)
    {
        // A trailing part shorter than a hop is skipped, and a clip under 512 frames yields no
        // flux and no beats.
        int hops = (int)(clip.Length / HopFrames);
        var energy = new double[Math.Max(0, hops)];
        var block = new float[HopFrames * 2];
        for (int hop = 0; hop < hops; hop++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            source.Read(clip.SourceIn + hop * (long)HopFrames, block);
            foreach (float x in block) energy[hop] += x * x;
        }

        var flux = new double[energy.Length];
        for (int i = 0; i < energy.Length; i++)
            flux[i] = Math.Max(0, Sum(energy, i, BlockHops) - Sum(energy, i - BlockHops, BlockHops));
        return flux;
    }

    private static double Sum(double[] values, int from, int count)
    {
        double sum = 0;
        for (int i = Math.Max(0, from); i < Math.Min(values.Length, from + count); i++) sum += values[i];
        return sum;
    }

    private static double LocalMean(double[] flux, int at)
    {
        // Covers hops at-21 through at+20 and shrinks at the edges; Max(1, ...) avoids dividing by
        // zero.
        int windowFrom = Math.Max(0, at - WindowHops / 2);
        int windowTo = Math.Min(flux.Length, at + WindowHops / 2);
        double sum = 0;
        for (int i = windowFrom; i < windowTo; i++) sum += flux[i];
        return sum / Math.Max(1, windowTo - windowFrom);
    }
}
