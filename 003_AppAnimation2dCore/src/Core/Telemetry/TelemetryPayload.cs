namespace AppAnimation2d.Core.Telemetry;

using System.Security.Cryptography;
using System.Text;

/// <summary>Builds the Matomo query fields for one event from anonymised facts.</summary>
public static class TelemetryPayload
{
    /// <summary>The marketing domain identifies what is being measured.</summary>
    public const string AppUrl = "https://www.product.example/descargar";

    /// <summary>A stable, non-reversible visitor identifier (the Matomo visitor id).</summary>
    public static string VisitorId(string installId)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installId)))[..16].ToLowerInvariant();

    /// <summary>
    /// Sixteen random bytes become 32 lowercase hex characters. Build sends only the VisitorId of
    /// this value, which is the first 16 hex characters of its SHA-256 hash.
    /// </summary>
    public static string NewInstallId()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>Assembles the fields for one event, with the version and platform as dimensions.</summary>
    public static IReadOnlyDictionary<string, string> Build(string category, string action, string? name,
                                                            string installId, string version, string system)
    {
        // The keys are Matomo tracking parameters, where e_c and e_a are the event category and
        // action.
        var fields = new Dictionary<string, string>
        {
            ["e_c"] = category,
            ["e_a"] = action,
            ["url"] = AppUrl,
            ["_id"] = VisitorId(installId),
            ["dimension1"] = version,
            ["dimension2"] = system,
        };
        // A blank name is left out rather than sent empty, and a name that is kept is trimmed.
        if (!string.IsNullOrWhiteSpace(name)) fields["e_n"] = name.Trim();
        return fields;
    }
}
