using Microsoft.Win32;

namespace AppAnimation2d.App.Services;

/// <summary>
/// Which graphics card Windows hands this application: the default one, or the high-performance
/// one. The choice is stored per user under the DirectX GPU preference key, keyed by the
/// executable's path.
/// </summary>
public static class GpuPreference
{
    private const string KeyPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string Setting = "GpuPreference";
    private const string HighPerformance = "2";

    /// <summary>Windows only — the key is meaningless anywhere else, so Linux and macOS ignore it.</summary>
    public static bool Supported => OperatingSystem.IsWindows() && Environment.ProcessPath is not null;

    public static bool IsHighPerformance
    {
        get
        {
            if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } path) return false;
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // A missing key or value parses to an empty dictionary, which reads as not
            // high-performance.
            return Parse(key?.GetValue(path) as string).TryGetValue(Setting, out var value) && value == HighPerformance;
        }
    }

    /// <summary>True on success. Other entries already recorded for this path are kept.</summary>
    public static bool Set(bool high)
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } path) return false;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath)!;
            var values = Parse(key.GetValue(path) as string);
            // Turning the choice off removes the pair instead of writing another value, so the
            // other pairs stay as they were.
            if (high) values[Setting] = HighPerformance;
            else values.Remove(Setting);

            // Once the last pair is gone the value itself is deleted, instead of leaving an empty
            // string behind.
            if (values.Count == 0)
                key.DeleteValue(path, false);
            else
                key.SetValue(path, Join(values));
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            return false;
        }
    }

    /// <summary>The value is `Name=Value;Name=Value` pairs; unknown entries are carried through untouched.</summary>
    private static Dictionary<string, string> Parse(string? text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = pair.IndexOf('=');
            // Requiring `separator > 0` drops entries with no name or no '='. A repeated name
            // keeps its last value, compared without case. "A=1;B;A=2" gives {A: 2}.
            if (separator > 0) result[pair[..separator]] = pair[(separator + 1)..];
        }
        return result;
    }

    private static string Join(Dictionary<string, string> values)
    {
        var text = "";
        // Every pair ends in ';', trailing one included: {GpuPreference: 2} joins to
        // "GpuPreference=2;".
        foreach (var (name, value) in values) text += $"{name}={value};";
        return text;
    }
}
