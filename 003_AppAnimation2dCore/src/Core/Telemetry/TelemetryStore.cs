/*
 * Keeps one TelemetryState as JSON in a single file, picked from an explicit path, then the
 * APPANIMATION2D_TELEMETRY variable, then the application data folder. Loading answers a default
 * state instead of failing, and saving creates the folder first.
 */
namespace AppAnimation2d.Core.Telemetry;

using System.IO;
using System.Text.Json;

/// <summary>Persists the telemetry state, shared by the editor and the player.</summary>
public sealed class TelemetryStore
{
    private readonly string _path;

    public TelemetryStore(string? path = null)
    {
        _path = path
            ?? Environment.GetEnvironmentVariable("APPANIMATION2D_TELEMETRY")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                            "AppAnimation2d", "telemetry.json");
    }

    /// <summary>Reads the state, answering the clean default when there is none to read.</summary>
    public async Task<TelemetryState> LoadAsync()
    {
        try
        {
            if (!File.Exists(_path)) return new TelemetryState();
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<TelemetryState>(stream) ?? new TelemetryState();
        }
        catch (Exception)
        {
            // A malformed file or an I/O error also falls back to the default state, so a corrupt
            // file reads as if the user was never asked.
            return new TelemetryState();
        }
    }

    public async Task SaveAsync(TelemetryState state)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // File.Create truncates an existing file, and unlike loading, failures here reach the
        // caller.
        await using var stream = File.Create(_path);
        await JsonSerializer.SerializeAsync(stream, state, new JsonSerializerOptions { WriteIndented = true });
    }
}
