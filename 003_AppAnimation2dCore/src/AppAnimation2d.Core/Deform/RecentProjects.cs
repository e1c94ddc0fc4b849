namespace AppAnimation2d.Core;

/// <summary>
/// List of Name, FrameCount, Fps, OpenedAt, Pinned
/// </summary>
/// <param name="Path">Path to the .a2d folder, full and normalised</param>
/// <param name="Name">Name of the current file</param>
/// <param name="OpenedAt">Moment it was last opened, used to sort the unpinned files</param>
/// <param name="FrameCount">File info</param>
/// <param name="Fps">File info</param>
/// <param name="Pinned">true if user wants to keep it in the list</param>
public sealed record RecentProject(string Path, string Name, DateTimeOffset OpenedAt,
    int FrameCount = 0, int Fps = 0, bool Pinned = false)
{
    /// <summary>
    /// Length in seconds, 0 if the fps is not positive
    /// </summary>
    public double Seconds => Fps > 0 ? (double)FrameCount / Fps : 0;
}

/// <summary>
/// List the file that user has works on
/// </summary>
/// <remarks>
/// Initial LocalStore
/// </remarks>
/// <param name="store">File Manager</param>
public sealed class RecentProjects(LocalStore store)
{
    /// <summary>
    /// How many unpinned files the list shows
    /// </summary>
    public const int MaxShown = 10;
    
    /// <summary>
    /// list cap, older unpinned files beyond it are deleted
    /// </summary>
    public const int MaxKept = 30;
    
    /// <summary>
    /// LocalStore collection that save this list
    /// </summary>
    public const string Collection = "recent-projects";
    
    private readonly LocalStore store = store;
    
    /// <summary>
    /// Standard path key for Windows and Linux
    /// </summary>
    public static string KeyFor(string path) =>
        OperatingSystem.IsWindows() ? Path.GetFullPath(path).ToUpperInvariant() : Path.GetFullPath(path);
    
    /// <summary>
    /// Remember this file in list
    /// </summary>
    public RecentProject Remember(string path, string name, int frameCount, int fps, DateTimeOffset now)
    {
        // On Windows the key is upper-cased so paths that differ only in case share one entry,
        // while the stored Path keeps its own casing.
        string key = KeyFor(path);
        // Carries the pin over, so reopening a pinned project keeps it pinned.
        bool pinned = store.Get<RecentProject>(Collection, key)?.Pinned ?? false;
        // The offset is normalised to UTC. Sorting compares the instant, so ordering is the same
        // either way.
        var project = new RecentProject(System.IO.Path.GetFullPath(path), name, now.ToUniversalTime(), frameCount, fps, pinned);
        store.Put(Collection, key, project);
        // Runs after Put so the new entry counts toward MaxKept. Being the newest, it sorts first
        // and is kept.
        Forget();
        return project;
    }
    
    /// <summary>
    /// Return the list with pinned file on the top
    /// </summary>
    public List<RecentProject> List(int maxShown = MaxShown)
    {
        List<RecentProject> pinned = [], recent = [];
        // The ref conditional picks which list receives the project.
        foreach (RecentProject project in All().Select(e => e.Value))
            (project.Pinned ? ref pinned : ref recent).Add(project);
        // Pinned entries are sorted by name, ignoring case. Recent entries are sorted newest
        // first.
        pinned.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        recent.Sort((a, b) => b.OpenedAt.CompareTo(a.OpenedAt));
        // Only unpinned entries are capped and every pinned entry is shown. maxShown is expected
        // to be zero or more; zero lists pinned entries only.
        if (recent.Count > maxShown) recent.RemoveRange(maxShown, recent.Count - maxShown);
        // Pinned entries come first, followed by the recent ones.
        pinned.AddRange(recent);
        return pinned;
    }
    
    /// <summary>
    /// Check if the project is pinned
    /// </summary>
    public bool IsPinned(string path) => store.Get<RecentProject>(Collection, KeyFor(path))?.Pinned ?? false;
    
    /// <summary>
    /// Pin or unpin a project on the list
    /// </summary>
    /// <returns>false if the entry was not on the list</returns>
    public bool SetPinned(string path, bool pinned)
    {
        string key = KeyFor(path);
        RecentProject? project = store.Get<RecentProject>(Collection, key);
        // An unknown path is not added here; only Remember creates entries.
        if (project == null) return false;
        store.Put(Collection, key, project with { Pinned = pinned });
        return true;
    }
    
    /// <summary>
    /// User delete/move a project external and we want to remove it from the list
    /// </summary>
    public bool Remove(string path) => store.Delete(Collection, KeyFor(path));
    
    /// <summary>
    /// Check if the project is still exist, if not then removed it
    /// </summary>
    /// <returns> how many entries were removed</returns>
    public int Prune(Func<string, bool> exists)
    {
        int removed = 0;
        // All() returns a separate list, so deleting from the store inside this loop is allowed.
        foreach ((string key, RecentProject project) in All())
        {
            // exists receives the stored full path, not the upper-cased key.
            if (exists(project.Path)) continue;
            store.Delete(Collection, key);
            removed++;
        }
        return removed;
    }
    
    /// <summary>
    /// Clear out the list. If the project is pinned, keep it
    /// </summary>
    /// <returns> how many entries were removed</returns>
    public int ClearUnpinned()
    {
        int removed = 0;
        foreach ((string key, RecentProject project) in All())
        {
            if (project.Pinned) continue;
            store.Delete(Collection, key);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// collect all data from store
    /// </summary>
    private List<KeyValuePair<string, RecentProject>> All()
    {
        List<KeyValuePair<string, RecentProject>> result = [];
        foreach ((string key, RecentProject? project) in store.List<RecentProject>(Collection))
        {
            // Null entries and entries with no Path are skipped. They are never listed, pruned,
            // counted by Forget or deleted.
            if (project is not { Path.Length: > 0 }) continue;
            // Legacy file might missing this value
            result.Add(new KeyValuePair<string, RecentProject>(key, project with { Name = project.Name ?? "" }));
        }
        return result;
    }
    
    /// <summary>
    /// Delete the oldest unpinned files beyond MaxKept
    /// </summary>
    private void Forget()
    {
        List<KeyValuePair<string, RecentProject>> unpinned = [];
        foreach (KeyValuePair<string, RecentProject> e in All())
            if (!e.Value.Pinned) unpinned.Add(e);
        // Pinned entries never count toward MaxKept.
        if (unpinned.Count <= MaxKept) return;
        unpinned.Sort((a, b) => b.Value.OpenedAt.CompareTo(a.Value.OpenedAt));
        // Keeps the newest MaxKept. With 33 unpinned entries, the 3 oldest are deleted.
        for (int i = MaxKept; i < unpinned.Count; i++) store.Delete(Collection, unpinned[i].Key);
    }
}
