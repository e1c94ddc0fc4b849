namespace AppAnimation2d.Core.Puppeteer;

/// <summary>
/// The name of the layer on the other side: a left or right word in the
/// name swapped for its partner, in the case it was written in.
/// </summary>
public static class PadMirror
{
    /// <summary>Tried in this order, so the longer Spanish words are matched before "izq".</summary>
    private static readonly (string Over, string Back)[] Pairs =
    {
        ("izquierda", "derecha"), ("izquierdo", "derecho"), ("izq", "der"),
        ("left", "right"), (".l", ".r"), ("_l", "_r"),
    };

    /// <summary>
    /// Returns null when no side word is found. "ArmLeft" becomes "ArmRight" and "arm.L" becomes
    /// "arm.R".
    /// </summary>
    public static string? Partner(string name)
    {
        // Matches are searched in the lower-case copy, and their indices are used on `name`.
        string lower = name.ToLowerInvariant();
        // Capitals that truly start a word first; then, for a name in capitals with nothing between words ("ARMLEFT"), any capital.
        foreach (bool strict in new[] { true, false })
            foreach ((string over, string back) in Pairs)
            {
                if (Swap(name, lower, over, back, strict) is { } flipped)
                    return flipped;
                // Both directions of a pair are tried before the next pair.
                if (Swap(name, lower, back, over, strict) is { } flipped2)
                    return flipped2;
            }
        return null;
    }

    /// <summary>
    /// Only where the word is its own: the first match that starts and
    /// ends a word is swapped, one inside a longer word is skipped.
    /// </summary>
    private static string? Swap(string name, string lower, string from, string to, bool strict)
    {
        for (int at = lower.IndexOf(from, StringComparison.Ordinal); at >= 0;
             at = lower.IndexOf(from, at + 1, StringComparison.Ordinal))
        {
            if (!StartsWord(name, at, strict) || !EndsWord(name, at + from.Length))
                continue;
            string found = name.Substring(at, from.Length);
            return name[..at] + MatchCase(found, to) + name[(at + from.Length)..];
        }
        return null;
    }

    /// <summary>A word starts at the start, after a non-letter, at a capital (when strict, one that follows or precedes a small letter), or with a non-letter of its own, as "_l" does.</summary>
    private static bool StartsWord(string name, int at, bool strict) =>
        !char.IsLetter(name[at]) || at == 0 || !char.IsLetter(name[at - 1])
        || (char.IsUpper(name[at]) && (!strict || !char.IsUpper(name[at - 1]) || (at + 1 < name.Length && char.IsLower(name[at + 1]))));

    /// <summary>
    /// A word also ends before a capital, so "LeftArm" matches "left".
    /// </summary>
    private static bool EndsWord(string name, int end) =>
        end == name.Length || !char.IsLetter(name[end]) || char.IsUpper(name[end]);

    /// <summary>
    /// When every letter is a capital, the whole word is made capitals, so ".L" becomes ".R" and
    /// "LEFT" becomes "RIGHT". Otherwise only the first letter's case is kept.
    /// </summary>
    private static string MatchCase(string original, string to) => original.Any(char.IsLetter) && original.Where(char.IsLetter).All(char.IsUpper)
        ? to.ToUpperInvariant()
        : char.IsUpper(original[0])
            ? char.ToUpperInvariant(to[0]) + to[1..]
            : to;
}
