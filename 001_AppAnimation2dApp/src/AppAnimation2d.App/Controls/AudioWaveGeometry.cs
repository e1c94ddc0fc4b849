using AppAnimation2d.Core.Audio;
using Avalonia;
using Avalonia.Media;

namespace AppAnimation2d.App.Controls;

internal static class AudioWaveGeometry
{
    // One geometry regardless of how long the clip is: each pixel column spans
    // its own Min..Max, mirrored across the midline, outline filled once. The
    // peak pyramid caps the cost at the visible width whatever the zoom and
    // wherever the clip sits inside its file.
    public static Geometry Build(AudioPeaks peaks, AudioClip clip, int width, double height,
            double samplesPerPixel)
    {
        int level = peaks.LevelFor(samplesPerPixel);
        long perBucket = AudioPeaks.FramesPerBucket(level);
        int buckets = peaks.BucketCount(level);
        float g = AudioGain.ToLinear(clip.GainDb);
        var env = new MixClip(null, clip.Start, clip.SourceIn, clip.Length,
            g, g, clip.FadeIn, clip.FadeOut, clip.Envelope);
        double mid = height / 2;
        var top = new double[width];
        var bottom = new double[width];
        for (int x = 0; x < width; x++)
        {
            // Derived from the pixel index: a per-pixel float *sum* would drift
            // with the zoom and eventually fall off the clip entirely.
            long first = clip.SourceIn + (long)(x * samplesPerPixel);
            long last = clip.SourceIn + (long)((x + 1) * samplesPerPixel);
            (float min, float max) = Range(peaks, level, first / perBucket,
                Math.Max(first / perBucket, (last - 1) / perBucket), buckets);
            double amp = g * env.Shape(clip.Start + (long)(x * samplesPerPixel)) * mid;
            top[x] = mid - Math.Min(1, max) * amp;
            bottom[x] = mid - Math.Max(-1, min) * amp;
        }
        return Outline(top, bottom);
    }

    private static (float Min, float Max) Range(AudioPeaks peaks, int level, long first, long last, int buckets)
    {
        // Starting at zero keeps the midline inside every column. A span wholly past the last
        // bucket draws as a flat line.
        float min = 0, max = 0;
        for (long i = first; i <= last && i < buckets; i++)
        {
            (float lo, float hi) = peaks.Get(level, (int)i);
            min = MathF.Min(min, lo);
            max = MathF.Max(max, hi);
        }
        return (min, max);
    }

    private static Geometry Outline(double[] top, double[] bottom)
    {
        var stream = new StreamGeometry();
        // With zero width there is no top[0], so an empty geometry is returned.
        if (top.Length == 0) return stream;
        using StreamGeometryContext ctx = stream.Open();
        ctx.BeginFigure(new Point(0, top[0]), isFilled: true);
        for (int x = 1; x < top.Length; x++) ctx.LineTo(new Point(x, top[x]));
        // Walking bottom right-to-left joins top and bottom into one polygon, so the fill is a
        // single figure.
        for (int x = bottom.Length - 1; x >= 0; x--) ctx.LineTo(new Point(x, bottom[x]));
        ctx.EndFigure(isClosed: true);
        return stream;
    }
}
