using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppAnimation2d.Core.Update;

/// <summary>
/// One installer. Both platforms travel together in the manifest so a single request decides the
/// notice for whichever operating system is running.
/// </summary>
public sealed record UpdatePackage(string Url = "", string Sha256 = "");

/// <summary>
/// What the server says is current. Every field defaults so a partial manifest still deserializes.
/// </summary>
public sealed record UpdateManifest(
    string Version = "",
    string? Store = null,
    string? Page = null,
    UpdatePackage? Windows = null,
    UpdatePackage? Linux = null,
    Dictionary<string, string>? Notes = null)
{
    /// <summary>Tolerant of casing so a hand-edited or pretty-printed manifest still parses.</summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Returns null rather than throwing: the caller treats that as "no update known", which is the
    /// only safe answer for input that did not come from us.
    /// </summary>
    public static UpdateManifest? Parse(string json)
    {
        try
        {
            // Casing is ignored here too, so "version" and "Version" bind alike.
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, Options);
            // Refuse a version we could never compare, so a corrupted file cannot raise a notice at
            // all rather than a notice reading "undefined".
            return manifest is not null && UpdateVersion.TryRead(manifest.Version, out _) ? manifest : null;
        }
        catch (JsonException)
        {
            // Malformed JSON gets the same null as an unreadable version, so the caller has a
            // single "no update" case.
            return null;
        }
    }

    /// <summary>
    /// The note for <paramref name="locale"/>, falling back to English and then to nothing. A
    /// missing translation must not blank the notice: the version and the download are the part a
    /// user acts on, the note is only context.
    /// </summary>
    public string NotesFor(string locale)
    {
        // A manifest without notes yields an empty note, not an error.
        if (Notes is null) return "";
        // Keys match exactly, so "es-MX" finds only an "es-MX" entry and otherwise falls back to
        // "en".
        if (Notes.TryGetValue(locale, out string? text)) return text;
        return Notes.TryGetValue("en", out string? english) ? english : "";
    }
}
