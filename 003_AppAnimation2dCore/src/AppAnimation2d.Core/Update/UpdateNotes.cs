namespace AppAnimation2d.Core.Update;

/// <summary>
/// Turns release notes written as plain text into lines, and back. A note written across several
/// lines becomes several entries, and a multi-line text field gets one note per line.
/// </summary>
public static class UpdateNotes
{
    /// <summary>Characters a note may be written with, removed when breaking text apart.</summary>
    private static readonly char[] Bullets = ['-', '•', '*'];

    /// <summary>The text a note field should show: one note per line.</summary>
    public static string Join(IReadOnlyList<string> items) => string.Join('\n', items);

    /// <summary>
    /// The notes present in <paramref name="text"/>, one per non-blank line, with any written
    /// bullet already removed so the view can draw its own.
    /// </summary>
    public static List<string> Lines(string? text)
    {
        List<string> lines = [];
        // Null or blank text gives an empty list rather than a single blank note.
        if (string.IsNullOrWhiteSpace(text))
        {
            return lines;
        }

        // Only '\n' splits lines, and the Trim below removes any '\r' left by CRLF text.
        foreach (string raw in text.Split('\n'))
        {
            // All leading bullets go, then the space after them. For example, "- * fix" becomes
            // "fix".
            string line = raw.Trim().TrimStart(Bullets).Trim();
            if (line.Length > 0)
            {
                lines.Add(line);
            }
        }

        return lines;
    }
}
