using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>Draws text through a first-match fallback chain for glyphs missing from the
/// face a font element names. Skia stops at the first face carrying the family name, so
/// emoji under the default family name would draw as empty boxes. Shaping stays per run:
/// joiner glyphs keep the face that carried the joiner, so sequences still ligate.</summary>
public static class FallbackText
{
    const int ZeroWidthJoiner = 0x200D;
    /// <summary>
    /// Shared across threads and keyed by family, weight and code point, so each lookup reaches the
    /// font manager only once.
    /// </summary>
    static readonly ConcurrentDictionary<(string, int, int), SKTypeface> Fallbacks = new();

    /// <summary>Splits text into maximal runs sharing one face, in draw order. Variation
    /// selectors stay with the run holding the base glyph; one traveling behind a fallback
    /// run would style the wrong base, or none at all.</summary>
    public static List<(int At, int Length, SKTypeface Face)> Runs(string text, SKTypeface primary)
    {
        var runs = new List<(int, int, SKTypeface)>();
        var face = primary;
        var start = 0;
        var previous = 0;
        for (var i = 0; i < text.Length;)
        {
            // An unpaired surrogate decodes as U+FFFD, but taken still advances past it.
            if (Rune.DecodeFromUtf16(text.AsSpan(i), out var rune, out var taken) != OperationStatus.Done) rune = Rune.ReplacementChar;
            // Selectors, skin-tone modifiers, joiners and the rune after a joiner stay on the
            // current face.
            var next = Joins(rune.Value, previous) ? face : FaceFor(rune.Value, primary);
            if (next != face && i > start) runs.Add((start, i - start, face));
            if (next != face) start = i;
            face = next; previous = rune.Value; i += taken;
        }
        // Closes the last run. Empty text yields no runs.
        if (text.Length > start) runs.Add((start, text.Length - start, face));
        return runs;
    }

    /// <summary>Advance of the full string, run by run; callers center against this
    /// and pass TextAlign.Left to DrawText so runs join without a gap.</summary>
    public static float Measure(string text, SKFont font)
    {
        text = Visible(text);
        // When the primary covers every rune, the string is measured in one call.
        if (!NeedsFallback(text, font.Typeface)) return font.MeasureText(text);
        var width = 0f;
        foreach (var run in Runs(text, font.Typeface))
        using (var sized = Like(font, run.Face))
            width += sized.MeasureText(text.AsSpan(run.At, run.Length));
        return width;
    }

    /// <summary>DrawText with per-run fallback; the plain call when the primary covers
    /// every character.</summary>
    public static void Draw(SKCanvas canvas, string text, float x, float y, SKTextAlign align, SKFont font, SKPaint paint)
    {
        text = Visible(text);
        if (!NeedsFallback(text, font.Typeface)) { canvas.DrawText(text, x, y, align, font, paint); return; }
        // Center or right alignment moves x left by half or all of the width, then each run draws
        // left-aligned.
        if (align != SKTextAlign.Left) x -= Measure(text, font) * (align == SKTextAlign.Center ? 0.5f : 1);
        foreach (var run in Runs(text, font.Typeface))
        using (var sized = Like(font, run.Face))
        {
            var fragment = text.Substring(run.At, run.Length);
            canvas.DrawText(fragment, x, y, SKTextAlign.Left, sized, paint);
            x += sized.MeasureText(fragment);
        }
    }

    /// <summary>The glyph path under the same runs and offsets Draw uses, so labels
    /// that travel as geometry — outlines, stamped text — never drop emoji either.</summary>
    public static SKPath Path(string text, SKFont font, float x, float y)
    {
        text = Visible(text);
        var path = new SKPath();
        foreach (var run in Runs(text, font.Typeface))
        using (var sized = Like(font, run.Face))
        {
            var fragment = text.Substring(run.At, run.Length);
            using var glyphs = sized.GetTextPath(fragment, new SKPoint(x, y));
            path.AddPath(glyphs); x += sized.MeasureText(fragment);
        }
        return path;
    }

    /// <summary>Variation selectors choose monochrome or emoji presentation; a
    /// monochrome face draws them as empty boxes wherever no fallback rescues them,
    /// so they are stripped at render time only.</summary>
    static string Visible(string text) =>
        text.Contains('\uFE0F') || text.Contains('\uFE0E') ? text.Replace("\uFE0F", "", StringComparison.Ordinal).Replace("\uFE0E", "", StringComparison.Ordinal) : text;

    static bool NeedsFallback(string text, SKTypeface primary)
    {
        foreach (var rune in text.EnumerateRunes()) if (!Has(primary, rune.Value)) return true;
        return false;
    }

    /// <summary>
    /// previous 0 means this is the first rune, which never joins.
    /// </summary>
    static bool Joins(int code, int previous) => previous != 0 && (code is >= 0xFE00 and <= 0xFE0F || code is >= 0x1F3FB and <= 0x1F3FF || code == ZeroWidthJoiner || previous == ZeroWidthJoiner);

    static SKTypeface FaceFor(int code, SKTypeface primary)
    {
        // Control codes below 32 always stay on the primary face.
        if (Has(primary, code) || code < 32) return primary;
        var key = (primary.FamilyName, primary.FontWeight, code);
        if (Fallbacks.TryGetValue(key, out var known)) return known;
        // With no matching face the primary is kept. That miss is cached as well, so it is not
        // queried again.
        var matched = SKFontManager.Default.MatchCharacter(primary.FamilyName, primary.FontStyle, null, code) ?? primary;
        // If two threads race, GetOrAdd keeps the first face stored.
        return Fallbacks.GetOrAdd(key, matched);
    }

    /// <summary>
    /// Glyph id 0 means the face has no glyph for that code point.
    /// </summary>
    static bool Has(SKTypeface face, int code) => code < 32 || face.GetGlyph(code) != 0;

    /// <summary>
    /// Fallback runs copy size, scale, skew and edging so that they match the primary text.
    /// </summary>
    static SKFont Like(SKFont font, SKTypeface face) => new(face, font.Size, font.ScaleX, font.SkewX)
    {
        Embolden = font.Embolden,
        Edging = font.Edging,
        Subpixel = font.Subpixel,
    };
}
