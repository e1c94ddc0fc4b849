using System.Collections.Generic;

namespace AppAnimation2d.Core.Tracing;

/// <summary>Deriving an ink's extent from how dark each pixel is, or from how it is mixed.</summary>
public static class TraceInk
{
    /// <summary>
    /// A shade only counts as ink when it covers a measurable share of the drawing.
    /// </summary>
    private const float MinShare = 0.003f;

    /// <summary>Darkness a palette colour must reach to count as ink.</summary>
    private const float MinDarkness = 0.55f;

    /// <summary>
    /// Ink as everything darker than a level: the coverage is the smoothed darkness field,
    /// the colour is the mean of the pixels inside.
    /// </summary>
    public static InkLine ByDarkness(TraceBitmap image, float[] darkness, float level)
    {
        var inside = new bool[darkness.Length];
        for (var i = 0; i < inside.Length; i++) inside[i] = darkness[i] > level;
        var smoothed = TraceFields.Blur(darkness, image.Width, image.Height);
        // The last argument is -1 because this ink is not a palette colour; ByMix passes the
        // palette index there.
        return new InkLine(smoothed, level, inside, Mean(image, inside), level, -1);
    }

    /// <summary>
    /// Ink as the darkest palette colour that covers enough of the drawing, with its
    /// coverage taken from the mixing shares. None when no colour qualifies.
    /// </summary>
    public static InkLine? ByMix(TraceBitmap image, byte[] labels, uint[] palette, TraceMix mix)
    {
        var darkest = Darkest(labels, palette);
        if (darkest < 0) return null;

        var chosen = new bool[palette.Length];
        chosen[darkest] = true;
        var inside = new bool[labels.Length];
        var coverage = new float[labels.Length];
        for (var i = 0; i < inside.Length; i++)
        {
            coverage[i] = mix.Coverage(i, chosen);
            // A pixel lies inside when more than half of it is the chosen colour.
            inside[i] = coverage[i] > 0.5f;
        }
        return new InkLine(coverage, 0.5f, inside, palette[darkest], Darkness(palette[darkest]), darkest);
    }

    private static int Darkest(byte[] labels, uint[] palette)
    {
        var count = new int[palette.Length];
        foreach (var label in labels) if (label != TraceFields.NoLabel) count[label]++;
        var result = -1;
        for (var i = 0; i < palette.Length; i++)
        {
            // On a 100 by 100 image a colour needs at least 30 labelled pixels. Equal darkness
            // keeps the lower index.
            if (count[i] < labels.Length * MinShare || Darkness(palette[i]) < MinDarkness) continue;
            if (result < 0 || Darkness(palette[i]) > Darkness(palette[result])) result = i;
        }
        return result;
    }

    /// <summary>
    /// Unlike the pixel darkness, this ignores alpha. Pure red gives about 0.79 and passes; grey
    /// 128 gives about 0.50 and fails.
    /// </summary>
    private static float Darkness(uint c) => 1f -
        (0.2126f * ((c >> 16) & 0xff) + 0.7152f * ((c >> 8) & 0xff) + 0.0722f * (c & 0xff)) / 255f;

    /// <summary>The colour the area under a mask is, on average.</summary>
    private static uint Mean(TraceBitmap image, bool[] mask)
    {
        long r = 0, g = 0, b = 0, n = 0;
        for (var i = 0; i < mask.Length; i++)
        {
            if (!mask[i]) continue;
            var c = image.Argb[i];
            r += (c >> 16) & 0xff; g += (c >> 8) & 0xff; b += c & 0xff; n++;
        }
        // Integer division truncates each channel. An empty mask gives a fixed opaque dark grey.
        return n > 0
            ? 0xff000000u | (uint)((r / n) << 16) | (uint)((g / n) << 8) | (uint)(b / n)
            : 0xff111111u;
    }

    /// <summary>
    /// Clears the labels under the ink and fills them again from the nearest labelled
    /// pixels outside it, spreading step by step through the ink.
    /// </summary>
    public static void SpreadUnder(byte[] labels, bool[] ink, int w, int h)
    {
        var queue = new Queue<int>();
        for (var i = 0; i < labels.Length; i++)
        {
            // Ink labels are cleared first so they cannot seed the fill.
            if (ink[i]) { labels[i] = TraceFields.NoLabel; continue; }
            if (labels[i] != TraceFields.NoLabel) queue.Enqueue(i);
        }
        // All labelled pixels outside the ink start at once, so each ink pixel takes the label of
        // the nearest one, with ties going to the pixel earlier in scan order. Ink unreachable
        // from any label stays unlabelled.
        while (queue.Count > 0)
        {
            var i = queue.Dequeue();
            var x = i % w; var y = i / w;
            if (x > 0) Reach(labels, ink, queue, labels[i], i - 1);
            if (x < w - 1) Reach(labels, ink, queue, labels[i], i + 1);
            if (y > 0) Reach(labels, ink, queue, labels[i], i - w);
            if (y < h - 1) Reach(labels, ink, queue, labels[i], i + w);
        }
    }

    private static void Reach(byte[] labels, bool[] ink, Queue<int> queue, byte label, int to)
    {
        // Only ink pixels are written, so labels outside the ink never change.
        if (!ink[to] || labels[to] != TraceFields.NoLabel) return;
        labels[to] = label;
        queue.Enqueue(to);
    }
}
