namespace AppAnimation2d.App.Controls;

/// <summary>Where the node graph keeps its working files (the clip the clipboard points at).</summary>
internal static class NodeWorkbench
{
    /// <summary>Run from a source checkout (the solution file above the executable), the clips go to
    /// the checkout's own ignored ".trash" folder, where a developer sees them; null otherwise.</summary>
    public static string? TrySourceFolder()
    {
        for (DirectoryInfo? dir = new(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "AppAnimation2d.sln")))
            {
                return Path.Combine(dir.FullName, ".trash");
            }
        }
        return null;
    }

    /// <summary>The user's local application data folder, the home folder when there is none.</summary>
    public static string ContentDir()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrEmpty(local)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : local;
    }
}
