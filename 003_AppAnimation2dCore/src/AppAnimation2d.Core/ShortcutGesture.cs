using System.Diagnostics.CodeAnalysis;

namespace AppAnimation2d.Core;

/// <summary>
/// One parsed key gesture. Modifier names are case-insensitive and may be written in any
/// order, but text is canonical: Ctrl, Alt, Shift, Meta, then the key. Only the
/// modifiers needed by this editor are modeled; an unknown token or a gesture without a key is
/// invalid.
/// </summary>
public sealed record ShortcutGesture
{
    /// <summary>True when Ctrl/Command is part of the gesture.</summary>
    public bool Ctrl { get; }

    /// <summary>True when Alt/Option is part of the gesture.</summary>
    public bool Alt { get; }

    /// <summary>True when Shift is part of the gesture.</summary>
    public bool Shift { get; }

    /// <summary>True when Meta/Super/Windows is part of the gesture.</summary>
    public bool Meta { get; }

    /// <summary>Canonical key name, A-Z, 0-9, F1-F24, punctuation, or a named special key.</summary>
    public string Key { get; }

    private ShortcutGesture(bool ctrl, bool alt, bool shift, bool meta, string key)
    {
        Ctrl = ctrl;
        Alt = alt;
        Shift = shift;
        Meta = meta;
        Key = key;
    }

    /// <summary>
    /// Parse a gesture such as “Cmd+Shift+F6” or “]”. The last token is the key; preceding
    /// tokens are modifiers. Empty input, an unknown key, or an unknown modifier returns false.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out ShortcutGesture? gesture)
    {
        gesture = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string input = text.Trim();
        string prefix;
        string keyToken;
        // A trailing '+' is the key itself. "Ctrl++" leaves prefix "Ctrl+", whose separator is
        // dropped to give modifiers "Ctrl" and key "+", and a lone "+" has no modifiers. "Ctrl+"
        // leaves prefix "Ctrl" with no separator, so it is rejected as a gesture without a key.
        if (input.EndsWith('+'))
        {
            prefix = input[..^1].TrimEnd();
            keyToken = "+";
            if (prefix.Length > 0 && !prefix.EndsWith('+'))
            {
                return false;
            }

            if (prefix.Length > 0)
            {
                prefix = prefix[..^1];
            }
        }
        else
        {
            int split = input.LastIndexOf('+');
            prefix = split < 0 ? string.Empty : input[..split];
            keyToken = split < 0 ? input : input[(split + 1)..];
            // A leading separator such as "+A" names no modifier and is rejected.
            if (split == 0)
            {
                return false;
            }
        }

        // Spaces around separators are allowed. The table ignores case and returns the canonical
        // spelling, so "f6" becomes "F6".
        if (!KeyNames.TryGetValue(keyToken.Trim(), out string? key))
        {
            return false;
        }

        if (!TryReadModifiers(prefix, out bool ctrl, out bool alt, out bool shift, out bool meta))
        {
            return false;
        }

        gesture = new ShortcutGesture(ctrl, alt, shift, meta, key);
        return true;
    }

    /// <summary>
    /// Render in one of the two text styles. Apple style uses Cmd and Option prefixes;
    /// every other platform uses Ctrl and Alt. The key is emitted as parsed.
    /// </summary>
    public string ToText(bool appleStyle)
    {
        // Modifiers always come out in Ctrl, Alt, Shift, Meta order whatever the input order. So
        // "shift+ctrl+a" renders as "Ctrl+Shift+A" and is equal to it, since record equality uses
        // only the flags and Key.
        string text = string.Empty;
        if (Ctrl)
        {
            text += appleStyle ? "Cmd+" : "Ctrl+";
        }

        if (Alt)
        {
            text += appleStyle ? "Option+" : "Alt+";
        }

        if (Shift)
        {
            text += "Shift+";
        }

        if (Meta)
        {
            text += "Meta+";
        }

        return text + Key;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return ToText(false);
    }

    /// <summary>Parse the modifier prefix left of the key; false on an unknown modifier token.</summary>
    private static bool TryReadModifiers(string text, out bool ctrl, out bool alt, out bool shift, out bool meta)
    {
        ctrl = false;
        alt = false;
        shift = false;
        meta = false;
        if (text.Length == 0)
        {
            return true;
        }

        // An empty token, as in "Ctrl++A", falls to default and fails. A repeated modifier such as
        // "Ctrl+Cmd+A" only sets the same flag again.
        foreach (string token in text.Split('+'))
        {
            switch (token.Trim().ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                case "command":
                case "cmd":
                    ctrl = true;
                    break;
                case "alt":
                case "opt":
                case "option":
                    alt = true;
                    break;
                case "shift":
                    shift = true;
                    break;
                case "meta":
                case "win":
                case "super":
                    meta = true;
                    break;
                default:
                    return false;
            }
        }

        return true;
    }

    /// <summary>Case-insensitive key spelling table: letters, digits, F1-F24, punctuation, special keys.</summary>
    private static readonly Dictionary<string, string> KeyNames = BuildKeyNames();

    /// <summary>Build <see cref="KeyNames"/>; canonical spelling normalizes case for keys that have one.</summary>
    private static Dictionary<string, string> BuildKeyNames()
    {
        // With OrdinalIgnoreCase, "a" and "A" are one entry whose stored value is the uppercase
        // spelling.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (char letter = 'A'; letter <= 'Z'; letter++)
        {
            names[letter.ToString()] = letter.ToString();
        }

        for (char digit = '0'; digit <= '9'; digit++)
        {
            names[digit.ToString()] = digit.ToString();
        }

        for (int number = 1; number <= 24; number++)
        {
            names[$"F{number}"] = $"F{number}";
        }

        // '+' is listed so the trailing-separator branch of TryParse finds a key. The doubled
        // backslash in the literal is a single backslash key.
        foreach (char punctuation in ",./;'[]\\-=`+")
        {
            names[punctuation.ToString()] = punctuation.ToString();
        }

        foreach (string named in new[]
        {
            "Space", "Tab", "Enter", "Escape", "Backspace", "Delete", "Insert", "Home", "End",
            "PageUp", "PageDown", "Up", "Down", "Left", "Right"
        })
        {
            names[named] = named;
        }

        return names;
    }
}
