namespace AppAnimation2d.Core.Tracing;

/// <summary>
/// Finds the colours that are only blending along the edges between other colours, and hands
/// their pixels to the colours around them.
/// </summary>
public static class TraceEdges
{
    /// <summary>
    /// A colour with fewer than this share of its pixels inside its own area (all four
    /// neighbours the same colour) is taken for a mixture along an edge.
    /// </summary>
    private const float MinInterior = 0.2f;

    /// <summary>A pixel with no colour label.</summary>
    private const byte NoLabel = 255;

    /// <summary>
    /// Marks each palette colour that is only a mixture, except <paramref name="keep"/>, and
    /// spreads the neighbouring colours under its pixels.
    /// </summary>
    /// <returns>Per palette index, whether that colour was dropped.</returns>
    public static bool[] DropMixtures(byte[] labels, int w, int h, int count, int keep)
    {
        var pixels = new int[count];
        var interior = new int[count];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                byte label = labels[y * w + x];
                if (label == NoLabel)
                {
                    continue;
                }

                pixels[label]++;
                // Pixels on the picture's edge never count as interior, since Same reads all four
                // neighbours.
                if (x > 0 && y > 0 && x < w - 1 && y < h - 1 && Same(labels, y * w + x, w, label))
                {
                    interior[label]++;
                }
            }
        }

        var dropped = new bool[count];
        for (int k = 0; k < count; k++)
        {
            // For example, 100 pixels with 19 interior gives 19 < 20, so the colour is dropped. A
            // colour with no pixels is never dropped.
            dropped[k] = k != keep && pixels[k] > 0 && interior[k] < pixels[k] * MinInterior;
        }

        var mask = new bool[labels.Length];
        for (int p = 0; p < labels.Length; p++)
        {
            // Unlabelled pixels are never marked.
            mask[p] = labels[p] != NoLabel && dropped[labels[p]];
        }

        // This call hands the dropped pixels to the colours around them; only the flags are
        // returned.
        TraceInk.SpreadUnder(labels, mask, w, h);
        return dropped;
    }

    /// <summary>Whether all four neighbours of the pixel carry the same label.</summary>
    private static bool Same(byte[] labels, int at, int w, byte label) =>
        labels[at - 1] == label && labels[at + 1] == label && labels[at - w] == label && labels[at + w] == label;
}
