using System;

namespace AppAnimation2d.Core.Tracing;

/// <summary>
/// Which colours the drawing is mixed from: each mixed pixel's colour laid between two
/// neighbouring palette colours, as a share of the second.
/// </summary>
/// <remarks>
/// A pixel only counts as a mixture when a two-way blend of the colours around it
/// explains it measurably better than its own colour alone.
/// </remarks>
public sealed class TraceMix
{
    /// <summary>A pixel this close to a drawn colour is laid in it and no other.</summary>
    private const float Pure = 0.05f;

    private readonly byte[] _labels;
    private readonly byte[] _partner;
    private readonly float[] _share;

    /// <summary>How much chroma counts against luminance when comparing colours.</summary>
    private const float ChromaWeight = 0.35f;

    private TraceMix(byte[] labels, byte[] partner, float[] share)
    {
        _labels = labels;
        _partner = partner;
        _share = share;
    }

    /// <summary>
    /// labels is rewritten in place and kept by the returned mix, while neighbours are read from
    /// raw.
    /// </summary>
    public static TraceMix Unmix(TraceBitmap image, byte[] raw, byte[] labels, uint[] palette, bool[] dropped)
    {
        var (w, h) = (image.Width, image.Height);
        var no = TraceFields.NoLabel;
        var partner = new byte[labels.Length];
        var share = new float[labels.Length];
        // Ten slots hold the pixel's own colour plus all nine cells of its 3x3 neighbourhood.
        Span<byte> near = stackalloc byte[10];
        for (var i = 0; i < labels.Length; i++)
        {
            partner[i] = no;
            if (labels[i] == no) continue;
            // The colours the pixel could be mixed from: its own and the measured colours
            // around it.
            var x = i % w;
            var y = i / w;
            int count = Neighbors(raw, labels[i], x, y, w, h, dropped, near);
            // With a single candidate there is no pair, so the pixel keeps its label with no
            // partner and a share of 0.
            if (count < 2) continue;
            var (label, other, t) = Best(image.Argb[i], labels[i], near[..count], palette);
            // The label can become a neighbour's colour when that colour is the stronger side of
            // the best pair.
            labels[i] = label;
            partner[i] = other;
            share[i] = t;
        }
        return new TraceMix(labels, partner, share);
    }

    /// <summary>
    /// The colours within reach of a pixel's own: the in-bounds measurements not dropped,
    /// the pixel's own always first.
    /// </summary>
    private static int Neighbors(byte[] raw, byte center, int x, int y, int w, int h, bool[] dropped, Span<byte> near)
    {
        near[0] = center;
        var count = 1;
        for (var dy = -1; dy <= 1; dy++)
        for (var dx = -1; dx <= 1; dx++)
        {
            var nx = x + dx; var ny = y + dy;
            if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
            var l = raw[ny * w + nx];
            if (l == TraceFields.NoLabel || dropped[l]) continue;
            if (near[..count].IndexOf(l) >= 0) continue;
            near[count++] = l;
        }
        return count;
    }

    /// <summary>The colours a pixel is mixed from, with its share of the second.</summary>
    private static (byte, byte, float) Best(uint c, byte center, ReadOnlySpan<byte> near, uint[] palette)
    {
        // Ties to the own colour: a pixel is laid in its own ink unless a mixture fits
        // measurably better.
        var best = Residual(c, palette[center], palette[center], out _) * 0.7f;
        // The 0.7 on best means a mixture must fit 30% better than the own colour alone. Residuals
        // are at least 1, so an exact own match is never replaced.
        var label = center;
        byte other = TraceFields.NoLabel;
        float t = 0;
        // Every pair of the pixel's colours, the pixel's own included.
        for (var i = 0; i < near.Length; i++)
        for (var j = i + 1; j < near.Length; j++)
        {
            var residual = Residual(c, palette[near[i]], palette[near[j]], out var mix);
            if (residual >= best) continue;
            // The stronger colour becomes the label and t the weaker share. A mix of 0.8 toward
            // near[j] gives label near[j], other near[i] and t 0.2.
            best = residual;
            (label, other, t) = mix <= 0.5f
                ? (near[i], near[j], mix)
                : (near[j], near[i], 1 - mix);
        }
        // A mixture within noise of its stronger colour is that colour alone.
        return t < Pure ? (label, TraceFields.NoLabel, 0f) : (label, other, t);
    }

    /// <summary>
    /// How far the closest mixture of the two colours is from the pixel, and which
    /// fraction of the second colour it is mixed at.
    /// </summary>
    private static float Residual(uint c, uint a, uint b, out float t)
    {
        var (pr, pg, pb) = Rgb(c);
        var (ar, ag, ab) = Rgb(a);
        var (br, bg, bb) = Rgb(b);
        var (dr, dg, db) = (pr - ar, pg - ag, pb - ab);
        var (er, eg, eb) = (br - ar, bg - ag, bb - ab);
        var q = er * er + eg * eg + eb * eb;
        // t projects the pixel onto the segment from a to b, clamped to it. Colours closer than 1
        // count as equal and take t 0, which avoids dividing by a near-zero length.
        t = q < 1 ? 0 : Math.Clamp((dr * er + dg * eg + db * eb) / q, 0f, 1f);
        var (rr, rg, rb) = (dr - t * er, dg - t * eg, db - t * eb);
        // The added 1 keeps every residual positive, so the 0.7 scaling always lowers the
        // own-colour score.
        return rr * rr + rg * rg + rb * rb + 1;
    }

    /// <summary>Luminance plus a little chroma, so that near-equal luminances stay apart.</summary>
    private static (float, float, float) Rgb(uint c)
    {
        var r = (c >> 16) & 0xff;
        var g = (c >> 8) & 0xff;
        var b = c & 0xff;
        var y = 0.299f * r + 0.587f * g + 0.114f * b;
        // The three parts are luminance and the two BT.601 colour differences scaled by
        // ChromaWeight; Residual's r, g and b names hold these parts.
        return (y, (b - y) * 0.564f * ChromaWeight, (r - y) * 0.713f * ChromaWeight);
    }

    /// <summary>
    /// How much of a pixel belongs to the chosen colours: its own colour whole, unless a
    /// partner colour took a share of it.
    /// </summary>
    public float Coverage(int i, bool[] chosen)
    {
        var label = _labels[i];
        if (label == TraceFields.NoLabel) return 0;
        var other = _partner[i];
        var t = other == TraceFields.NoLabel ? 0 : _share[i];
        // Own colour and partner split the pixel. With t at 0.3, choosing only the own colour
        // gives 0.7, and choosing both gives 1.
        return (chosen[label] ? 1 - t : 0) + (other != TraceFields.NoLabel && chosen[other] ? t : 0);
    }

    /// <summary>
    /// Drops a colour as a mixing partner: pixels that shared with it keep their own colour whole.
    /// </summary>
    public void Absorb(byte ink)
    {
        for (var i = 0; i < _labels.Length; i++)
        {
            // After this, Coverage counts these pixels wholly in their own colour.
            if (_partner[i] != ink) continue;
            _partner[i] = TraceFields.NoLabel;
            _share[i] = 0;
        }
    }
}
