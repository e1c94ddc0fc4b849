/*
 * Builds two lookup tables in the static constructor, one from a case-insensitive name to a key
 * and one from a key back to its display name. Map fills both, so each mapped key reads back under
 * the name it was registered with. TryGetGesture resolves a stored gesture's key name and folds
 * its four modifier flags into a KeyGesture.
 */
using System;
using System.Collections.Generic;
using Avalonia.Input;
using AppAnimation2d.Core;
using KeyInput = Avalonia.Input.Key;

namespace AppAnimation2d.App.Services;

// Turns a stored key name into an Avalonia key, and back. Only the names
// mapped here are accepted.
public static class ShortcutKeys
{
    /// <summary>
    /// Lookups ignore case, so "a" resolves to Key.A, while NameOf(Key.A) returns the registered
    /// spelling "A".
    /// </summary>
    private static readonly Dictionary<string, KeyInput> ByName =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<KeyInput, string> ByKey = new();

    static ShortcutKeys()
    {
        for (var c = 'A'; c <= 'Z'; c++)
            Map(c.ToString(), Enum.Parse<KeyInput>(c.ToString()));

        // Digit keys are the D0 to D9 enum members, so the name "5" maps to Key.D5 and reads back
        // as "5".
        for (var c = '0'; c <= '9'; c++)
            Map(c.ToString(), Enum.Parse<KeyInput>($"D{c}"));

        for (var i = 1; i <= 24; i++)
            Map($"F{i}", Enum.Parse<KeyInput>($"F{i}"));

        // The named OEM keys.
        Map(",", KeyInput.OemComma);
        Map(".", KeyInput.OemPeriod);
        Map("/", KeyInput.OemQuestion);
        Map(";", KeyInput.OemSemicolon);
        Map("'", KeyInput.OemQuotes);
        Map("[", KeyInput.OemOpenBrackets);
        Map("]", KeyInput.OemCloseBrackets);
        Map("\\", KeyInput.OemPipe);
        Map("-", KeyInput.OemMinus);
        // "=" maps to OemPlus. "+" is added below to ByName only, so it resolves to Key.Add, but
        // NameOf(Key.Add) returns the empty string.
        Map("=", KeyInput.OemPlus);
        Map("`", KeyInput.OemTilde);

        // '+' also names the numpad plus key, without becoming its display name.
        ByName["+"] = KeyInput.Add;

        Map("Space", KeyInput.Space);
        Map("Tab", KeyInput.Tab);
        Map("Enter", KeyInput.Enter);
        Map("Escape", KeyInput.Escape);
        Map("Backspace", KeyInput.Back);
        Map("Delete", KeyInput.Delete);
        Map("Insert", KeyInput.Insert);
        Map("Home", KeyInput.Home);
        Map("End", KeyInput.End);
        Map("PageUp", KeyInput.PageUp);
        Map("PageDown", KeyInput.PageDown);
        Map("Up", KeyInput.Up);
        Map("Down", KeyInput.Down);
        Map("Left", KeyInput.Left);
        Map("Right", KeyInput.Right);
    }

    public static bool TryGetKey(string name, out KeyInput key)
        => ByName.TryGetValue(name, out key);

    public static string NameOf(KeyInput key)
        => ByKey.GetValueOrDefault(key, string.Empty);

    public static bool TryGetGesture(ShortcutGesture gesture, out KeyGesture result)
    {
        // The out parameter must be assigned before the early return, so callers should read the
        // gesture only when true comes back.
        result = null!;
        if (!TryGetKey(gesture.Key, out var key)) return false;

        var modifiers = KeyModifiers.None;
        if (gesture.Ctrl) modifiers |= KeyModifiers.Control;
        if (gesture.Alt) modifiers |= KeyModifiers.Alt;
        if (gesture.Shift) modifiers |= KeyModifiers.Shift;
        if (gesture.Meta) modifiers |= KeyModifiers.Meta;

        result = new KeyGesture(key, modifiers);
        return true;
    }

    private static void Map(string name, KeyInput key)
    {
        ByName[name] = key;
        ByKey[key] = name;
    }
}
