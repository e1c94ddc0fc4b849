using AppAnimation2d.Core.Import;
using System.Numerics;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Turns a piece of text into the same <see cref="VectorItem"/> the SVG and PDF importers produce,
/// so a title card lands on the shared import pipeline as ordinary drawing — one stroke per glyph
/// outline.
/// </summary>
public static class TextOutlines
{
    /// <summary>Line height as a multiple of the point size.</summary>
    public const float LineSpacing = 1.25f;

    /// <param name="text">May hold several lines; an empty line still advances one line height.</param>
    /// <param name="color">Opaque ARGB.</param>
    /// <param name="x">Where the alignment anchors: the text centre, the left edge, or the right edge.</param>
    /// <param name="y">The TOP of the first line; the baseline is derived from the font's ascent.</param>
    public static (VectorItem Item, SKRect Bounds) Build(
        string text, float size, bool bold, uint color, float x, float y, SKTextAlign align)
    {
        // A null family name asks the platform for its default typeface.
        using var font = new SKFont(SKTypeface.FromFamilyName(null, bold ? SKFontStyle.Bold : SKFontStyle.Normal), size);

        // The metrics are the font's, not any one glyph's, so every line shares a baseline and a
        // line height however its glyphs differ (an `f` ascends higher than a `u`).
        float baseline = y - font.Metrics.Ascent;
        var subpaths = new List<VectorSubpath>();
        var union = SKRect.Empty;

        // Dropping carriage returns lets CRLF text split into lines exactly as LF text does.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            using var outline = FallbackText.Path(raw, font, 0, baseline);
            // The path is laid out from x = 0, so its right edge is the line's width. Centred at x
            // = 100, a 40-wide line shifts by 80.
            float width = outline.IsEmpty ? 0 : outline.Bounds.Right;
            // Same object as outline, offset in place and disposed by its using.
            var line = outline;
            line.Offset(align switch
            {
                SKTextAlign.Center => x - width / 2,
                SKTextAlign.Right => x - width,
                _ => x,
            }, 0);
            AddContours(line, subpaths);
            // Empty lines add no bounds but still advance the baseline.
            if (!line.IsEmpty) union = union.IsEmpty ? line.Bounds : SKRect.Union(union, line.Bounds);
            // At size 32, each line moves 40 down.
            baseline += size * LineSpacing;
        }

        return (new VectorItem(subpaths, color, null, 0f, false, null, 0, false), union);
    }

    /// <summary>
    /// Converts a filled path into <see cref="VectorSubpath"/> contours, one per move.
    /// </summary>
    private static void AddContours(SKPath path, List<VectorSubpath> into)
    {
        using var iterator = path.CreateRawIterator();
        // Four points cover the largest verb, a cubic.
        Span<SKPoint> points = stackalloc SKPoint[4];
        VectorSubpath? current = null;
        for (SKPathVerb verb; (verb = iterator.Next(points)) != SKPathVerb.Done;)
        {
            switch (verb)
            {
                case SKPathVerb.Move:
                    current = new VectorSubpath(V(points[0]));
                    into.Add(current);
                    break;
                case SKPathVerb.Line:
                    // Segments before any Move have no subpath and are dropped.
                    current?.Segments.Add(new VectorSegment(default, default, V(points[1]), false));
                    break;
                // Quadratics and conics are both kept as curves.
                case SKPathVerb.Quad:
                // The conic weight is not read, so a conic is taken as a plain quadratic.
                case SKPathVerb.Conic:
                    current?.Segments.Add(Quad(V(points[0]), V(points[1]), V(points[2])));
                    break;
                case SKPathVerb.Cubic:
                    current?.Segments.Add(new VectorSegment(V(points[1]), V(points[2]), V(points[3]), true));
                    break;
                case SKPathVerb.Close:
                    if (current is not null) current.Closed = true;
                    break;
            }
        }
    }

    /// <summary>A quadratic restated as the equivalent cubic segment.</summary>
    private static VectorSegment Quad(Vector2 start, Vector2 control, Vector2 end)
    {
        // The controls lie two thirds of the way toward the quadratic control. Start (0,0),
        // control (3,0), end (3,3) gives (2,0) and (3,1).
        return new VectorSegment(start + (control - start) * (2f / 3f), end + (control - end) * (2f / 3f), end, true);
    }

    private static Vector2 V(SKPoint point) => new(point.X, point.Y);
}
