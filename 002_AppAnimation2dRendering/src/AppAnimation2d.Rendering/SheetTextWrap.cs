using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Breaks sheet text to a measured width. Newlines fold into spaces, so a field reflows as one run.
/// <see cref="FallbackText.Measure"/> prices each run against the fonts that draw it.
/// </summary>
public static class SheetTextWrap
{
    private const string Ellipsis = "…";

    /// <summary>At most <paramref name="maxLines"/> lines drawn word-wrapped to <paramref name="width"/>.</summary>
    public static List<string> Lines(string text, SKFont font, float width, int maxLines)
    {
        List<string> lines = new(maxLines);
        var line = new System.Text.StringBuilder();
        string[] words = text.Replace('\n', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            string candidate = line.Length == 0 ? words[i] : $"{line} {words[i]}";
            // A word wider than the width still takes an empty line by itself, so no word is
            // dropped.
            if (FallbackText.Measure(candidate, font) <= width || line.Length == 0)
            {
                line.Clear().Append(candidate);
                continue;
            }

            // On the last allowed line, the rest of the text joins that line and is clipped there.
            if (lines.Count == maxLines - 1) return Close(lines, $"{line} {string.Join(' ', words[i..])}", font, width);
            lines.Add(line.ToString());
            line.Clear().Append(words[i]);
        }

        // Close appends to lines itself. The final line passes through it too, so an overlong last
        // word is still clipped.
        if (line.Length > 0) Close(lines, line.ToString(), font, width);
        return lines;
    }

    /// <summary>The wrap's last line, clipped with an ellipsis when it still carries a remainder.</summary>
    private static List<string> Close(List<string> lines, string rest, SKFont font, float width)
    {
        if (FallbackText.Measure(rest, font) <= width)
        {
            lines.Add(rest);
            return lines;
        }

        int cut = rest.Length;
        while (cut > 0 && (char.IsHighSurrogate(rest[cut - 1]) || FallbackText.Measure(rest[..cut] + Ellipsis, font) > width)) cut--;
        lines.Add(rest[..cut].TrimEnd() + Ellipsis);
        return lines;
    }
}
