namespace AppAnimation2d.Core;

/// <summary>
/// Maps the letter keys to drawing tools through the effective shortcut of each tool command. Only a plain single-letter gesture counts as a tool shortcut.
/// </summary>
public static class ToolShortcuts
{
    /// <summary>
    /// Order matters: For returns the first tool whose letter matches, so an earlier entry wins a
    /// shared letter, and Letters follows this order.
    /// </summary>
    private static readonly (string Id, ToolKind Tool)[] Map =
    {
        ("tool.brush", ToolKind.Brush),
        ("tool.pencil", ToolKind.Pencil),
        ("tool.pen", ToolKind.Pen),
        ("tool.eraser", ToolKind.Eraser),
        ("tool.picker", ToolKind.Picker),
        ("tool.select", ToolKind.Select),
        ("tool.deform", ToolKind.Deform),
        ("tool.anchor", ToolKind.Anchor),
        ("tool.bucket", ToolKind.Bucket),
        ("tool.move", ToolKind.Move),
        ("tool.morph", ToolKind.Morph),
        ("tool.knife", ToolKind.Knife),
        ("tool.focus", ToolKind.Focus),
        ("tool.width", ToolKind.Width),
        ("tool.shape", ToolKind.Rectangle),
        ("tool.shape.line", ToolKind.Line),
        ("tool.shape.ellipse", ToolKind.Ellipse),
        ("tool.shape.triangle", ToolKind.Triangle),
        ("tool.shape.polygon", ToolKind.Polygon),
        ("tool.shape.star", ToolKind.Star),
        ("tool.shape.polyline", ToolKind.Polyline),
        ("tool.shape.arc", ToolKind.Arc),
    };

    private static readonly ShortcutSet Defaults = new(null);

    /// <summary>The tool bound to this letter under the default keys (the letter is upper-cased); null when unbound.</summary>
    public static ToolKind? For(char letter) => For(letter, Defaults);

    /// <summary>The tool bound to this letter under this set (the letter is upper-cased); null when unbound.</summary>
    public static ToolKind? For(char letter, ShortcutSet shortcuts)
    {
        letter = char.ToUpperInvariant(letter);
        foreach ((string id, ToolKind tool) in Map)
        {
            // The effective binding is looked up on every call, so a changed set takes effect
            // without rebuilding anything.
            char? bound = PlainLetter(shortcuts.Effective(id));
            if (bound is char b && b == letter) { return tool; }
        }
        return null;
    }

    /// <summary>The letters bound to tools under the default keys, in map order.</summary>
    public static IReadOnlyList<char> Letters => LettersFor(Defaults);

    /// <summary>The letters bound to tools under this set, in map order.</summary>
    public static IReadOnlyList<char> LettersFor(ShortcutSet shortcuts)
    {
        List<char> letters = new(Map.Length);
        foreach ((string id, _) in Map)
        {
            // Unbound or modified bindings are skipped, and a letter shared by two tools appears
            // twice.
            if (PlainLetter(shortcuts.Effective(id)) is char c) { letters.Add(c); }
        }
        return letters;
    }

    /// <summary>The bare key of a single-key gesture; null for a modified key or a key name longer than one character.</summary>
    private static char? PlainLetter(ShortcutGesture? gesture)
    {
        // Any modifier disqualifies the gesture, since tool keys are bare letters.
        if (gesture is null || gesture.Ctrl || gesture.Alt || gesture.Shift || gesture.Meta) { return null; }
        // Multi-character key names yield null and never count as a tool letter.
        return gesture.Key.Length == 1 ? gesture.Key[0] : null;
    }
}
