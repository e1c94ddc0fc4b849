using System.Text.Json;

namespace AppAnimation2d.Core;

/// <summary>
/// Reads and writes <see cref="AppSettings"/> as JSON under the user's application data folder.
/// </summary>
/// <remarks>
/// New keys join <see cref="AppSettings"/> and fall back to its defaults when an older file lacks them.
/// </remarks>
public sealed class SettingsStore
{
    private readonly string _path;

    /// <param name="path">File to use; when null, an override from the <c>APPANIMATION2D_SETTINGS</c>
    /// environment variable, then the standard file in application data.</param>
    public SettingsStore(string? path = null)
    {
        // DoNotVerify returns the folder path even if the folder does not exist yet; SaveAsync
        // creates it on first save.
        _path = path
            ?? Environment.GetEnvironmentVariable("APPANIMATION2D_SETTINGS")
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "AppAnimation2d", "settings.json");
    }

    /// <summary>Loads the settings, or the defaults when there is no file or it cannot be read.</summary>
    public async Task<AppSettings> LoadAsync()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new AppSettings();
            }

            await using FileStream stream = File.OpenRead(_path);
            AppSettings? loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream);
            // A file holding a JSON null deserializes to null and also falls back to the defaults.
            return loaded?.Normalized() ?? new AppSettings();
        }
        catch (Exception)
        {
            // Any read or parse failure gives the defaults, so loading never throws. The
            // unreadable file stays on disk until the next save replaces it.
            return new AppSettings();
        }
    }

    /// <summary>Writes the settings to disk as indented JSON.</summary>
    public async Task SaveAsync(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // File.Create truncates an existing file before the new JSON is written.
        await using FileStream stream = File.Create(_path);
        await JsonSerializer.SerializeAsync(stream, settings, new JsonSerializerOptions { WriteIndented = true });
    }
}
