using System;
using System.Collections.Generic;

namespace AppAnimation2d.Core.Tracing;

/// <summary>
/// Field operations over a traced bitmap: darkness, its threshold, smoothing, palette
/// labels and the fields derived from them.
/// </summary>
public static class TraceFields
{
    /// <summary>
    /// Labels are palette indices stored in a byte, so a palette needs fewer than 255 colours;
    /// index 255 would read as no label.
    /// </summary>
    public const byte NoLabel = 255;

    /// <summary>
    /// How dark each pixel is, in 0..1: how far its luminance sits from white, faded out
    /// by its alpha.
    /// </summary>
    public static float[] Darkness(TraceBitmap image)
    {
        var result = new float[image.Argb.Length];
        for (var i = 0; i < result.Length; i++)
        {
            var p = image.Argb[i];
            var lum = (0.2126f * ((p >> 16) & 0xff) + 0.7152f * ((p >> 8) & 0xff) + 0.0722f * (p & 0xff)) / 255f;
            // Alpha scales the result, so a transparent pixel is never dark: opaque black gives 1,
            // black at alpha 128 about 0.5, and white always 0.
            result[i] = (1f - lum) * ((p >> 24) / 255f);
        }
        return result;
    }

    /// <summary>
    /// The single threshold between paper and ink as Otsu decides it, from the whole
    /// shade histogram: the cut that leaves the most room between the two.
    /// </summary>
    public static float Otsu(float[] darkness)
    {
        var bins = new int[256];
        // Clamping keeps the bin in 0..255: darkness 1 lands in bin 255, darkness 0.5 in bin 127.
        foreach (var d in darkness) bins[(int)(Math.Clamp(d, 0f, 1f) * 255)]++;
        var total = (double)darkness.Length;
        var sum = 0.0;
        for (var i = 0; i < 256; i++) sum += i * (double)bins[i];
        double below = 0, weight = 0, best = -1;
        // These stay at 128 when no cut splits the histogram, as with an empty field or every
        // pixel in one bin, which gives about 0.5.
        var first = 128; var last = 128;
        for (var t = 0; t < 256; t++)
        {
            weight += bins[t];
            // A cut with an empty side has no mean on that side and would divide by zero.
            if (weight == 0 || weight == total) continue;
            below += t * (double)bins[t];
            var mean = below / weight;
            var rest = (sum - below) / (total - weight);
            var variance = weight * (total - weight) * (mean - rest) * (mean - rest);
            // The relative margin treats near-equal variances as a tie, so float noise widens the
            // plateau instead of moving it. A plateau from bin 40 to 60 yields (50 + 0.5) / 255,
            // about 0.2.
            if (variance > best * (1 + 1e-9)) { best = variance; first = last = t; }
            else if (variance >= best * (1 - 1e-9)) last = t;
        }
        // Where the levels are (nearly) tied the cut belongs in the middle of the plateau.
        return Math.Clamp(((first + last) / 2f + 0.5f) / 255f, 0.08f, 0.92f);
    }

    /// <summary>A small smoothing (1 2 1)/4, once each way.</summary>
    public static float[] Blur(float[] field, int w, int h)
    {
        var tmp = new float[field.Length];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                // At the image edge the missing neighbour is the pixel itself, so the weights
                // still sum to 4 and a constant field stays unchanged.
                tmp[i] = (field[i] * 2f + field[x > 0 ? i - 1 : i] + field[x < w - 1 ? i + 1 : i]) / 4f;
            }

        var result = new float[field.Length];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                result[i] = (tmp[i] * 2f + tmp[y > 0 ? i - w : i] + tmp[y < h - 1 ? i + w : i]) / 4f;
            }
        return result;
    }

    /// <summary>Every visible pixel's nearest palette colour.</summary>
    public static byte[] Labels(TraceBitmap image, uint[] palette)
    {
        var labels = new byte[image.Argb.Length];
        for (var i = 0; i < labels.Length; i++)
        {
            var p = image.Argb[i];
            // Pixels under the alpha threshold get no label.
            labels[i] = (p >> 24) < 128 ? NoLabel : Nearest(p, palette);
        }
        return labels;
    }

    /// <summary>
    /// Which palette colour a reading is closest to, by a weighted RGB distance that
    /// weighs green most and blue least.
    /// </summary>
    public static byte Nearest(uint c, uint[] palette)
    {
        var label = 0; var best = int.MaxValue;
        for (var j = 0; j < palette.Length; j++)
        {
            var dr = ((int)(c >> 16) & 0xff) - ((int)(palette[j] >> 16) & 0xff);
            var dg = ((int)(c >> 8) & 0xff) - ((int)(palette[j] >> 8) & 0xff);
            var db = ((int)c & 0xff) - ((int)palette[j] & 0xff);
            // The largest possible distance, 9 * 255 * 255, fits an int. Ties keep the lower
            // index, and an empty palette yields 0.
            var d = 3 * dr * dr + 4 * dg * dg + 2 * db * db;
            if (d < best) { best = d; label = j; }
        }
        return (byte)label;
    }

    /// <summary>Majority filter over each inner pixel's 3x3 neighbourhood.</summary>
    public static byte[] Majority(byte[] labels, int w, int h, int count)
    {
        // Border pixels are copied unchanged, and votes are read from the input only, so the
        // result does not depend on scan order.
        var outLabels = (byte[])labels.Clone();
        var votes = new int[count];

        // A pixel only changes to a label held by at least five of the nine pixels;
        // otherwise it keeps its own.
        for (var y = 1; y < h - 1; y++)
            for (var x = 1; x < w - 1; x++)
            {
                Array.Clear(votes);
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var l = labels[(y + dy) * w + x + dx];
                        // Every label must be below count. Unlabelled pixels do not vote, but an
                        // unlabelled centre can take a label that five of its neighbours share.
                        if (l != NoLabel) votes[l]++;
                    }

                var choice = labels[y * w + x];
                for (var i = 0; i < count; i++)
                    if (votes[i] >= 5) choice = (byte)i;
                outLabels[y * w + x] = choice;
            }
        return outLabels;
    }

    /// <summary>Everything a stroke crosses, reachable from where it starts meeting others.</summary>
    public static float[] Stacked(byte[] labels, int[] rank, int from, int w, int h, TraceMix mix)
    {
        // Seeds are the pixels whose label has exactly this rank; the fill spreads through
        // pixels of this rank or higher.
        var reached = new bool[labels.Length];
        var queue = new Queue<int>();
        for (var i = 0; i < labels.Length; i++)
            if (labels[i] != NoLabel && rank[labels[i]] == from)
            { reached[i] = true; queue.Enqueue(i); }
        while (queue.Count > 0)
        {
            var i = queue.Dequeue();
            var x = i % w; var y = i / w;
            if (x > 0) Cover(labels, rank, from, reached, queue, i - 1);
            if (x < w - 1) Cover(labels, rank, from, reached, queue, i + 1);
            if (y > 0) Cover(labels, rank, from, reached, queue, i - w);
            if (y < h - 1) Cover(labels, rank, from, reached, queue, i + w);
        }

        // The mixed coverage of every colour at this rank or above, on the reached pixels
        // and one step beside them, smoothed.
        var onlyFrom = new bool[rank.Length];
        for (var j = 0; j < rank.Length; j++) onlyFrom[j] = rank[j] >= from;
        var covered = new float[labels.Length];
        for (var i = 0; i < labels.Length; i++)
            covered[i] = Near(reached, i, w, h) ? mix.Coverage(i, onlyFrom) : 0f;
        return Blur(covered, w, h);
    }

    /// <summary>Whether a pixel or one of its four direct neighbours was reached.</summary>
    private static bool Near(bool[] reached, int i, int w, int h)
    {
        var x = i % w; var y = i / w;
        // The bounds tests short-circuit before each index, since && binds tighter than ||.
        return reached[i] || x > 0 && reached[i - 1] || x < w - 1 && reached[i + 1]
            || y > 0 && reached[i - w] || y < h - 1 && reached[i + w];
    }

    private static void Cover(byte[] labels, int[] rank, int from, bool[] reached, Queue<int> queue, int to)
    {
        if (reached[to] || labels[to] == NoLabel || rank[labels[to]] < from) return;
        reached[to] = true;
        queue.Enqueue(to);
    }

    /// <summary>
    /// The label found most often along the image border, or <see cref="NoLabel"/> when
    /// the border holds no labelled pixel.
    /// </summary>
    public static byte BorderLabel(byte[] labels, int w, int h, int count)
    {
        var votes = new int[count];
        // Corner pixels are counted twice, once by a row and once by a column.
        for (var x = 0; x < w; x++) { Vote(votes, labels[x]); Vote(votes, labels[(h - 1) * w + x]); }
        for (var y = 0; y < h; y++) { Vote(votes, labels[y * w]); Vote(votes, labels[y * w + w - 1]); }
        var inkiest = 0;
        for (var i = 1; i < count; i++)
            if (votes[i] > votes[inkiest]) inkiest = i;
        return votes[inkiest] > 0 ? (byte)inkiest : NoLabel;
    }

    private static void Vote(int[] votes, byte label) { if (label != NoLabel) votes[label]++; }
}
