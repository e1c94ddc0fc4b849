namespace AppAnimation2d.Core.Story;

using System.Globalization;

/// <summary>Draws a panel number as vector strokes, seven segments per digit and a badge behind them, so the
/// label inherits the file format, the history and the renderer of a stroke and adds no asset.</summary>
/// <remarks>The badge is what keeps it readable over a drawing that is still under the pencil.</remarks>
public static class PanelNumberStrokes
{
    private const uint Ink = 0xFFFFFFFF;
    private const uint Label = 0xE61C1C1C;

    /// <summary>
    /// Lengths are authored for a 1080-pixel-high sheet and then scaled, so every length doubles on
    /// a 2160-high sheet. A negative number is drawn as 0.
    /// </summary>
    public static IReadOnlyList<Stroke> For(int number, int sheetHeight)
    {
        var scale = sheetHeight / 1080f;
        // The invariant culture keeps the text to the ASCII digits, which the Digits lookup below
        // indexes by subtracting '0'.
        var digits = Math.Max(0, number).ToString(CultureInfo.InvariantCulture);
        var size = 72f * scale;
        var width = size * 0.55f;
        var gap = size * 0.30f;
        var padding = 18f * scale;
        var x = 24f * scale + padding;
        var y = 24f * scale + padding;

        // Badge width at scale 1 with two digits is 2 × (39.6 + 21.6) − 21.6 + 36 = 136.8, and its
        // height is 72 + 36 = 108.
        var strokes = new List<Stroke> { Badge(24f * scale, 24f * scale, digits.Length * (width + gap) - gap + 2 * padding, size + 2 * padding) };
        foreach (var digit in digits)
        {
            AddDigit(strokes, Digits[digit - '0'], x, y, width, size, thickness: 9f * scale);
            x += width + gap;
        }
        return strokes;
    }

    private static Stroke Badge(float x, float y, float width, float height)
    {
        var stroke = new Stroke(Label, 2f, false, true, Label, false, 0, 0, true);
        foreach (var (px, py) in new[] { (x, y), (x + width, y), (x + width, y + height), (x, y + height) })
            stroke.Add(new StrokePoint(px, py));
        stroke.Seal();
        return stroke;
    }

    private static void AddDigit(List<Stroke> strokes, byte segments, float x, float y, float w, float h, float thickness)
    {
        var mid = y + h / 2f;
        // Row i is drawn when bit i of the mask is set. Reordering these rows changes what every
        // entry in Digits draws.
        var segment = new (float X1, float Y1, float X2, float Y2)[]
        {
            (x, y,     x + w, y),
            (x + w, y, x + w, mid),
            (x + w, mid, x + w, y + h),
            (x, y + h, x + w, y + h),
            (x, mid, x, y + h),
            (x, y, x, mid),
            (x, mid, x + w, mid),
        };
        for (var i = 0; i < segment.Length; i++)
        {
            if ((segments & (1 << i)) == 0) continue;
            var (x1, y1, x2, y2) = segment[i];
            var stroke = new Stroke(Ink, thickness, false, false, 0u, true, 0, 0, false);
            stroke.Add(new StrokePoint(x1, y1));
            stroke.Add(new StrokePoint(x2, y2));
            stroke.Seal();
            strokes.Add(stroke);
        }
    }

    /// <summary>Seven segments per digit, the classic seven-segment layout.</summary>
    private static readonly byte[] Digits =
    {
        0b0111111, 0b0000110, 0b1011011, 0b1001111, 0b1100110,
        0b1101101, 0b1111101, 0b0000111, 0b1111111, 0b1101111,
    };
}
