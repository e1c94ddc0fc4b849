namespace AppAnimation2d.Core;

/// <summary>Formats tooltip text: a button hints the shortcut bound to its command, so every surface agrees on how the hint is shown.</summary>
public static class TooltipText
{
    /// <summary>The separator between a button's label and its shortcut hint ("Undo  ·  Ctrl+Z").</summary>
    public const string Separator = "  ·  ";

    /// <summary>The button's tooltip text: its label with the shortcut hint appended, or just the label when no shortcut is bound.</summary>
    public static string WithShortcut(string text, string shortcut)
    {
        // An empty shortcut means none is bound; shortcut must not be null, since Length is read.
        return shortcut.Length == 0 ? text : text + Separator + shortcut;
    }
}
