using System.Reflection;

namespace AppAnimation2d.App.Services;

/// <summary>How this build was made -- what the update check needs to know about itself, and nothing else.</summary>
public static class AppBuild
{
    /// <summary>Whether this build can name an agent preset. Not offered by this build.</summary>
    public static bool HasAgents => false;

    /// <summary>Whether this is a Debug build running under the test host.</summary>
    private static bool IsDebugBuild()
    {
#if DEBUG
        return Environment.ProcessPath is { } p
            && string.Equals(Path.GetFileNameWithoutExtension(p), "testhost", StringComparison.OrdinalIgnoreCase);
#else
        return false;
#endif
    }

    /// <summary>The number shown in Settings and compared against the channel's published one.
    /// Kept to major.minor.patch: a four-part version would be compared numerically
    /// against three-part channel versions.</summary>
    public static string Version { get; } = typeof(AppBuild).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>How this build is distributed: from a package, a development build, or side-loaded.</summary>
    public static AppChannel Channel { get; } =
        PackageInfo.IsPackaged ? AppChannel.Store
        : IsDebugBuild() ? AppChannel.Development
        : AppChannel.SideLoad;
}
