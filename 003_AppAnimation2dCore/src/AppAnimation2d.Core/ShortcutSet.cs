using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AppAnimation2d.Core;

/// <summary>
/// The live key table: the <see cref="ShortcutCatalog"/> defaults plus the user's overrides.
/// An override maps a command id to canonical gesture text, empty for a command the user
/// unbound, and exists only while it differs from the default. Changes made here never leave
/// one gesture on two commands.
/// </summary>
public sealed class ShortcutSet
{
    /// <summary>Command id → canonical gesture text ("" = unbound); only values that differ from the default.</summary>
    private readonly Dictionary<string, string> _overrides = new(StringComparer.Ordinal);

    /// <summary>Raised after any binding changed.</summary>
    public event Action? Changed;

    /// <summary>
    /// Start from the defaults plus these overrides (null = none). Unknown ids and unreadable
    /// gestures are dropped; an override equal to its default is not kept.
    /// </summary>
    public ShortcutSet(IReadOnlyDictionary<string, string>? overrides)
    {
        if (overrides is null)
        {
            return;
        }

        foreach ((string id, string text) in overrides)
        {
            if (ShortcutCatalog.Find(id) is not null && TryNormalize(text, out string? canonical))
            {
                Store(id, canonical);
            }
        }
    }

    /// <summary>The gesture this command answers to now; null when unbound or the id is unknown.</summary>
    public ShortcutGesture? Effective(string id)
    {
        return ShortcutGesture.TryParse(CurrentText(id), out ShortcutGesture? gesture) ? gesture : null;
    }

    /// <summary>
    /// True when the gesture holds Ctrl, Alt or Meta, so the window's key bindings must catch it;
    /// a bare or Shift-only key is resolved at press time through <see cref="MatchPlain"/>.
    /// </summary>
    public static bool NeedsWindowBinding(ShortcutGesture gesture)
    {
        return gesture.Ctrl || gesture.Alt || gesture.Meta;
    }

    /// <summary>
    /// Display text of the command's gesture in this platform's style (Cmd/Option on macOS), or
    /// empty when unbound. Compact writes the modifiers as symbols with no separators, e.g. ⌃⇧S.
    /// </summary>
    public string TextFor(string id, bool compact = false)
    {
        if (Effective(id) is not { } gesture)
        {
            return string.Empty;
        }

        bool apple = OperatingSystem.IsMacOS();
        if (!compact)
        {
            return gesture.ToText(apple);
        }

        var text = new StringBuilder();
        if (gesture.Ctrl) { text.Append(apple ? '⌘' : '⌃'); }
        if (gesture.Alt) { text.Append('⌥'); }
        if (gesture.Shift) { text.Append('⇧'); }
        if (gesture.Meta) { text.Append('◆'); }
        return text.Append(gesture.Key).ToString();
    }

    /// <summary>True when the command's binding differs from its catalog default.</summary>
    public bool IsCustomized(string id)
    {
        return _overrides.ContainsKey(id);
    }

    /// <summary>
    /// The command bound to this key name (as <see cref="ShortcutGesture.Key"/> spells it, any case)
    /// with exactly these modifiers; null when none. Catalog order decides a tie.
    /// </summary>
    public string? MatchPlain(string key, bool ctrl, bool alt, bool shift, bool meta)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        foreach (ShortcutDef def in ShortcutCatalog.All)
        {
            if (Effective(def.Id) is { } gesture
                && gesture.Ctrl == ctrl && gesture.Alt == alt && gesture.Shift == shift && gesture.Meta == meta
                && string.Equals(gesture.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return def.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// Bind the command to this gesture text (empty text unbinds it). Refuses with
    /// <see cref="ShortcutChangeStatus.Conflict"/> and the holder's id when another command uses it.
    /// </summary>
    public ShortcutChange Set(string id, string text)
    {
        return Change(id, text, take: false);
    }

    /// <summary>
    /// Like <see cref="Set"/>, but a gesture held by another command is taken from it: that command
    /// is left unbound and its id is returned as <see cref="ShortcutChange.OtherId"/>.
    /// </summary>
    public ShortcutChange Take(string id, string text)
    {
        return Change(id, text, take: true);
    }

    /// <summary>
    /// Restore one command's default; another command holding that default gesture by now is left
    /// unbound. An unknown or uncustomized id changes nothing.
    /// </summary>
    public void Reset(string id)
    {
        if (!_overrides.ContainsKey(id) || ShortcutCatalog.Find(id) is not { } def)
        {
            return;
        }

        string canonical = Canonical(def.Default);
        if (Holder(canonical, id) is { } other)
        {
            Store(other, string.Empty);
        }

        _overrides.Remove(id);
        Changed?.Invoke();
    }

    /// <summary>Restore every default; no event when nothing was customized.</summary>
    public void ResetAll()
    {
        if (_overrides.Count == 0)
        {
            return;
        }

        _overrides.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// The shortcuts.json export: one JSON object of every catalog id, in catalog order, to its
    /// effective canonical gesture text ("" = unbound).
    /// </summary>
    public string Serialize()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            writer.WriteStartObject();
            foreach (ShortcutDef def in ShortcutCatalog.All)
            {
                writer.WriteString(def.Id, CurrentText(def.Id));
            }
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Read a shortcuts.json export. False when the text is not a JSON object of strings, when no
    /// key is a catalog id, when a known id has an unreadable gesture, or when the result would
    /// leave one gesture on two commands. Unknown ids are skipped; missing ids keep their default.
    /// </summary>
    public static bool TryDeserialize(string text, [NotNullWhen(true)] out ShortcutSet? set)
    {
        set = null;
        var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    return false;
                }

                if (ShortcutCatalog.Find(property.Name) is null)
                {
                    continue;
                }

                if (!TryNormalize(property.Value.GetString(), out string? canonical))
                {
                    return false;
                }

                overrides[property.Name] = canonical;
            }
        }
        catch (JsonException)
        {
            return false;
        }

        if (overrides.Count == 0)
        {
            return false;
        }

        var result = new ShortcutSet(overrides);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ShortcutDef def in ShortcutCatalog.All)
        {
            string current = result.CurrentText(def.Id);
            if (current.Length > 0 && !seen.Add(current))
            {
                return false;
            }
        }

        set = result;
        return true;
    }

    /// <summary>A copy of the overrides (id → canonical gesture text, "" = unbound) for the settings file.</summary>
    public IReadOnlyDictionary<string, string> ToOverrides()
    {
        return new Dictionary<string, string>(_overrides, StringComparer.Ordinal);
    }

    /// <summary>Shared body of <see cref="Set"/> and <see cref="Take"/>.</summary>
    private ShortcutChange Change(string id, string text, bool take)
    {
        if (ShortcutCatalog.Find(id) is null)
        {
            return new ShortcutChange(ShortcutChangeStatus.UnknownCommand, string.Empty, $"Unknown command '{id}'.");
        }

        if (!TryNormalize(text, out string? canonical))
        {
            return new ShortcutChange(ShortcutChangeStatus.InvalidGesture, string.Empty, $"'{text}' is not a key gesture.");
        }

        if (canonical == CurrentText(id))
        {
            string shown = canonical.Length == 0 ? "no key" : canonical;
            return new ShortcutChange(ShortcutChangeStatus.SameAsPrevious, string.Empty, $"'{id}' already uses {shown}.");
        }

        string? other = Holder(canonical, id);
        if (other is not null)
        {
            if (!take)
            {
                return new ShortcutChange(ShortcutChangeStatus.Conflict, other, $"{canonical} is already used by '{other}'.");
            }

            Store(other, string.Empty);
        }

        Store(id, canonical);
        Changed?.Invoke();
        return new ShortcutChange(ShortcutChangeStatus.Ok, other ?? string.Empty, string.Empty);
    }

    /// <summary>The other command whose binding is this canonical text; null when none or the text is empty.</summary>
    private string? Holder(string canonical, string exceptId)
    {
        if (canonical.Length == 0)
        {
            return null;
        }

        foreach (ShortcutDef def in ShortcutCatalog.All)
        {
            if (def.Id != exceptId && CurrentText(def.Id) == canonical)
            {
                return def.Id;
            }
        }

        return null;
    }

    /// <summary>Canonical text bound to the command now; empty when unbound or unknown.</summary>
    private string CurrentText(string id)
    {
        if (_overrides.TryGetValue(id, out string? text))
        {
            return text;
        }

        return ShortcutCatalog.Find(id) is { } def ? Canonical(def.Default) : string.Empty;
    }

    /// <summary>Keep the text as an override only while it differs from the command's default.</summary>
    private void Store(string id, string canonical)
    {
        if (ShortcutCatalog.Find(id) is { } def && canonical == Canonical(def.Default))
        {
            _overrides.Remove(id);
        }
        else
        {
            _overrides[id] = canonical;
        }
    }

    /// <summary>Canonical form of a gesture text; empty for empty or unreadable text.</summary>
    private static string Canonical(string text)
    {
        return ShortcutGesture.TryParse(text, out ShortcutGesture? gesture) ? gesture.ToString() : string.Empty;
    }

    /// <summary>Canonical form of user text; blank means unbound. False for unreadable text.</summary>
    private static bool TryNormalize(string? text, [NotNullWhen(true)] out string? canonical)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            canonical = string.Empty;
            return true;
        }

        canonical = ShortcutGesture.TryParse(text, out ShortcutGesture? gesture) ? gesture.ToString() : null;
        return canonical is not null;
    }
}
