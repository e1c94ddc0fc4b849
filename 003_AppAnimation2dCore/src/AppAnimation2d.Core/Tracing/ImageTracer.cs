using System.Numerics;
using AppAnimation2d.Core.Import;

namespace AppAnimation2d.Core.Tracing;

/// <summary>
/// Turns a picture into editable vector shapes by contour tracing, with no other service
/// involved.
/// </summary>
public static class ImageTracer
{
    /// <summary>
    /// One half, so a pixel at least half covered by a colour is traced as that colour.
    /// </summary>
    private const float ColorLevel = 0.5f;

    /// <summary>How wide an ink line is when it is drawn: this many pixels of width.</summary>
    private const float SliverThickness = 2f;

    /// <summary>A pixel with no colour label.</summary>
    private const byte NoLabel = 255;

    /// <param name="image">the picture.</param>
    /// <param name="options">what kind of vector to make and how much detail.</param>
    /// <param name="palette">the picture's colours, the palette the colour labels index.</param>
    public static TraceResult Trace(TraceBitmap image, TraceOptions options, uint[] palette)
    {
        int w = image.Width, h = image.Height;
        byte[]? labels = null;
        TraceMix? mix = null;
        // Line mode builds no colour labels, and neither does an empty palette, so everything that
        // needs labels below is skipped and only the darkness trace runs.
        if (options.Mode != TraceMode.Line && palette.Length > 0)
        {
            byte[] raw = TraceFields.Labels(image, palette);
            // The smoothed labels drive the shapes, but the raw ones are still passed to Unmix, so
            // both arrays must stay alive here.
            labels = TraceFields.Majority(raw, w, h, palette.Length);
            // The darkest palette colour is passed as the one colour the mixture test may not
            // drop.
            mix = TraceMix.Unmix(image, raw, labels, palette, TraceEdges.DropMixtures(
                labels, w, h, palette.Length, Darkest(palette)));
        }

        // The line is found before SpreadUnder rewrites the labels under its mask, because ByMix
        // reads the labels as they are at this point.
        InkLine line = Line(image, options, palette, labels, mix);

        var items = new List<TracedItem>();
        bool cut = false;
        uint[] usedColours = [];
        if (labels != null && mix != null)
        {
            if (options.Mode == TraceMode.Both)
            {
                // Only when both kinds are made do the colours spread under the ink, so the fills
                // continue beneath the line rather than leaving a gap.
                TraceInk.SpreadUnder(labels, line.Mask, w, h);
            }

            if (options.Mode == TraceMode.Both && line.Label >= 0)
            {
                mix.Absorb((byte)line.Label);
            }

            // Outside Both, -1 matches no palette index, so no colour is skipped as ink.
            usedColours = Colors(labels, mix, w, h, options, palette,
                options.Mode == TraceMode.Both ? line.Label : -1, items, ref cut);
        }

        // The line is still computed in Color mode, because its threshold and colour go into the
        // result.
        if (options.Mode != TraceMode.Color)
        {
            Add(items, IsoContours.Trace(line.Field, w, h, line.Level), line.Color, ArtLayer.Line,
                options, ref cut);
        }

        return new TraceResult(items, line.Threshold, line.Color, usedColours, cut);
    }

    /// <summary>
    /// The line work: taken from the colour mix when both kinds are made and no threshold is
    /// set, and from the picture's darkness otherwise.
    /// </summary>
    private static InkLine Line(TraceBitmap image, TraceOptions options, uint[] palette, byte[]? labels, TraceMix? mix)
    {
        // Any one of these failing, or ByMix returning null, falls through to the darkness split
        // below.
        if (options.Mode == TraceMode.Both && options.Threshold == null && labels != null && mix != null)
        {
            InkLine? sliver = TraceInk.ByMix(image, labels, palette, mix);
            if (sliver != null)
            {
                return sliver.Value;
            }
        }

        float[] dark = TraceFields.Darkness(image);
        // An unset threshold is found by Otsu on the darkness field itself.
        return TraceInk.ByDarkness(image, dark, options.Threshold ?? TraceFields.Otsu(dark));
    }

    /// <summary>
    /// One shape per colour, in <see cref="Order"/>, so that later colours are drawn over
    /// earlier ones. The masks are stacked, so a colour standing on another is drawn over it
    /// instead of leaving a gap. The background is left out unless it is to be kept, and so is
    /// the colour the line was taken from, which the line draws.
    /// </summary>
    private static uint[] Colors(byte[] labels, TraceMix mix, int w, int h, TraceOptions options,
        uint[] palette, int ink, List<TracedItem> items, ref bool cut)
    {
        byte background = TraceFields.BorderLabel(labels, w, h, palette.Length);
        List<int> order = Order(labels, palette.Length, background);
        var rank = new int[palette.Length];
        // Colours absent from the order keep rank -1.
        Array.Fill(rank, -1);
        for (int k = 0; k < order.Count; k++)
        {
            rank[order[k]] = k;
        }

        var used = new List<uint>();
        for (int k = 0; k < order.Count; k++)
        {
            // The background is skipped but keeps its rank, so it still sits lowest in the
            // stacking order of the colours above it.
            if (order[k] == background && !options.KeepBackground)
            {
                continue;
            }

            if (order[k] == ink)
            {
                continue;
            }

            float[] field = TraceFields.Stacked(labels, rank, k, w, h, mix);
            Add(items, IsoContours.Trace(field, w, h, ColorLevel), palette[order[k]], ArtLayer.Color,
                options, ref cut);
            // The colour is listed even when its field yields no shape or the shape cap has
            // already been reached.
            used.Add(palette[order[k]]);
        }

        return used.ToArray();
    }

    /// <summary>The palette index of its darkest colour (its own luma), for the edge test.</summary>
    private static int Darkest(uint[] palette)
    {
        int darkest = 0;
        for (int j = 1; j < palette.Length; j++)
        {
            // A strict comparison, so among equally dark colours the lowest index wins.
            if (Luma(palette[j]) < Luma(palette[darkest]))
            {
                darkest = j;
            }
        }

        return darkest;
    }

    /// <summary>
    /// Rec. 709 luma from the red, green and blue bytes, with alpha ignored; for example 0xFF808080
    /// gives 128.
    /// </summary>
    private static float Luma(uint c) =>
        (0.2126f * ((c >> 16) & 255)) + (0.7152f * ((c >> 8) & 255)) + (0.0722f * (c & 255));

    /// <summary>
    /// The palette indexes that occur in the picture, with the BACKGROUND FIRST, so the colour
    /// the picture sits on is drawn first and everything stands above it; the others follow,
    /// largest first.
    /// </summary>
    private static List<int> Order(byte[] labels, int count, byte background)
    {
        var pixels = new int[count];
        foreach (byte label in labels)
        {
            // Unlabelled pixels count for nothing; any other label must be below count.
            if (label != NoLabel)
            {
                pixels[label]++;
            }
        }

        var order = new List<int>(count);
        for (int k = 0; k < count; k++)
        {
            if (pixels[k] > 0 && k != background)
            {
                order.Add(k);
            }
        }

        order.Sort((a, b) => pixels[b].CompareTo(pixels[a]));
        // BorderLabel may give NoLabel, or a colour with no pixels, and then nothing is put in
        // front.
        if (background != NoLabel && pixels[background] > 0)
        {
            order.Insert(0, background);
        }

        return order;
    }

    /// <summary>
    /// Adds the shapes of one traced surface, capped by <c>options.MaxShapes</c>. A surface
    /// that cannot be contoured at all yields nothing.
    /// </summary>
    private static void Add(List<TracedItem> items, List<Vector2[]> loops, uint color, ArtLayer art,
        TraceOptions options, ref bool cut)
    {
        foreach (TraceShapes.Shape shape in TraceShapes.Group(loops, options.MinArea,
            art == ArtLayer.Line ? SliverThickness : 0))
        {
            // The cap counts items from both layers, so colours traced first can use it up and
            // leave the line cut short.
            if (items.Count >= options.MaxShapes)
            {
                cut = true;
                return;
            }

            // The outer ring first, holes after it, so the renderer can cut them out.
            var subpaths = new List<VectorSubpath>(1 + shape.Holes.Count) { Fit(shape.Outer, options) };
            foreach (Vector2[] hole in shape.Holes)
            {
                subpaths.Add(Fit(hole, options));
            }

            // items.Count before the add is this item's position, so positions run 0, 1, 2 in
            // drawing order.
            items.Add(new TracedItem(new VectorItem(subpaths, color, null, 0f, true, null,
                items.Count, false), art));
        }
    }

    /// <summary>
    /// One loop as a closed subpath: smoothed, then fitted within the tolerance.
    /// </summary>
    private static VectorSubpath Fit(Vector2[] loop, TraceOptions options)
    {
        // Smoothing comes before fitting, so the tolerance is measured against the smoothed loop.
        return TraceShapes.Fit(TraceShapes.Smooth(loop, options.SmoothRounds), options.Tolerance,
            options.CornerSpan);
    }
}

/// <summary>
/// The line work by itself: its level field, the level to trace it at, whether each pixel is
/// over the line, and its colour.
/// </summary>
/// <param name="Field">The line's field, above <c>Level</c> over the line.</param>
/// <param name="Level">The crossing the line is traced at.</param>
/// <param name="Mask">True where the line is.</param>
/// <param name="Color">What the line is drawn in.</param>
/// <param name="Threshold">The level that split the picture, recorded as it was found.</param>
/// <param name="Label">The palette colour the line was taken from; <c>-1</c> when there is none.</param>
public readonly record struct InkLine(float[] Field, float Level, bool[] Mask, uint Color,
    float Threshold, int Label);
