/*
 * Turns help content into plain strings: it joins inline text, folds accents and case, derives
 * hyphenated anchors, and counts words. Anchor builds on Fold, so anchors share the same lowercase
 * form with accents stripped.
 */
using System.Globalization;
using System.Text;

namespace AppAnimation2d.Core.Help;

public static class HelpText
{
    public static string Plain(IReadOnlyList<HelpInline> inlines)
    {
        var builder = new StringBuilder();
        foreach (var inline in inlines)
        {
            builder.Append(inline.Text);
        }

        return builder.ToString();
    }

    public static string Anchor(string text)
    {
        // Folding first keeps accented letters as their base letter: "Sonría ahora" becomes
        // "sonria ahora", then the space turns into a hyphen, giving "sonria-ahora".
        var folded = Fold(text);
        var builder = new StringBuilder(folded.Length);

        foreach (char character in folded)
        {
            bool letter = character is >= 'a' and <= 'z';
            bool digit = character is >= '0' and <= '9';

            if (letter || digit)
            {
                builder.Append(character);
                continue;
            }

            // One '-' for each run of anything else (" · ", a string of spaces);
            // leading and trailing ones are trimmed below.
            if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        return builder.ToString().Trim('-');
    }

    // Accent and case folding, so "sonria" matches "SONRÍA".
    public static string Fold(string text)
    {
        var decomposed = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);

        foreach (char character in decomposed)
        {
            // Only nonspacing marks are dropped, so the acute split off from "í" disappears while
            // its base "i" stays.
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    public static int Words(string text)
    {
        int count = 0;
        bool inWord = false;

        foreach (char character in text)
        {
            bool word = char.IsLetterOrDigit(character);
            if (word && !inWord)
            {
                // A word starts at each letter or digit that follows the string start or a
                // non-word character: "a-b c" counts three.
                count += 1;
            }

            inWord = word;
        }

        return count;
    }
}
