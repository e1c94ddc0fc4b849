using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppAnimation2d.Core.Update;

/// <summary>One release's notes, their language already resolved.</summary>
public sealed record ReleaseEntry(
    string Version = "",
    string Date = "",
    List<string>? Es = null,
    List<string>? En = null)
{
    /// <summary>
    /// The notes in <paramref name="locale"/>, falling back to whichever language exists so a
    /// release is never shown empty just because its author wrote it in one language.
    /// </summary>
    public IReadOnlyList<string> For(string locale)
    {
        // Only the exact string "es" selects Spanish, so "es-ES" or any other locale prefers
        // English first.
        List<string>? preferred = locale == "es" ? Es : En;
        // An empty preferred list counts as missing. The fallback then takes En whenever it is
        // non-null, otherwise Es, otherwise an empty list.
        return preferred is { Count: > 0 } ? preferred : En ?? Es ?? [];
    }
}

/// <summary>
/// The bundled history of what changed in each release, keyed by version rather than by language
/// in the key so one entry serves every locale.
/// </summary>
public sealed record ReleaseNotes(List<ReleaseEntry>? Versions = null)
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>An empty history, so a missing or damaged file never leaves the list unbound.</summary>
    public static ReleaseNotes Empty { get; } = new();

    public static ReleaseNotes Parse(string json)
    {
        try
        {
            // Deserialize returns null for a JSON null document, and that maps to Empty, so
            // callers never receive null.
            return JsonSerializer.Deserialize<ReleaseNotes>(json, Options) ?? Empty;
        }
        catch (JsonException)
        {
            return Empty;
        }
    }

    /// <summary>
    /// The release for <paramref name="version"/>, matched as versions rather than strings so a
    /// missing <c>.0</c> still finds its entry. Null when no entry matches.
    /// </summary>
    public ReleaseEntry? Find(string version)
    {
        // An unreadable requested version matches nothing rather than throwing.
        if (Versions is null || !UpdateVersion.TryRead(version, out Version target))
        {
            return null;
        }

        foreach (var entry in Versions)
        {
            // Entries with unreadable versions are skipped, and with duplicate versions the first
            // entry wins.
            if (UpdateVersion.TryRead(entry.Version, out Version current) && current == target)
            {
                return entry;
            }
        }

        return null;
    }
}
