using System.Text.Json;

namespace AppAnimation2d.Core;

/// <summary>
/// Stores workspaces in the shared LocalStore, next to themes and preferences, and owns the built in
/// seeding rules: a built in is copied in once, and only re-copied, keeping its place, when its
/// preset revision moves on.
/// </summary>
public sealed class WorkspaceCatalog
{
    private LocalStore store;
    private const string Collection = "workspaces";
    private const string StateCollection = "workspace-state";

    /// <summary>The id of the workspace last applied, so the app reopens with it.</summary>
    private const string ActiveKey = "active";

    private const string SeededKey = "seeded";
    private const string RevisionsKey = "revisions";

    public WorkspaceCatalog(LocalStore store)
    {
        this.store = store;
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public List<Workspace> List() => [.. store.List<Workspace>(Collection).Select(x => x.Item2)];

    public Workspace? Get(string id) => store.Get<Workspace>(Collection, id);

    /// <summary>
    /// The workspace's view, or null when it has none.
    ///
    /// A catalogue entry written before there was a View field deserialises to null, and a built in
    /// that was duplicated rather than seeded keeps whatever view it was cloned with: either way the
    /// window would keep the freedom it was saved with instead of opening on the layout behind its
    /// tiles. Built ins therefore fall back to the preset, which is the one place their view is
    /// written down. A user's own workspace has no preset to fall back to and is left alone, so
    /// something they chose is never changed under them.
    /// </summary>
    public static WorkspaceView? ViewOf(Workspace workspace)
    {
        var view = workspace.View ?? (workspace.BuiltIn ? WorkspacePresets.Find(workspace.Id)?.View : null);
        return view?.Normalized();
    }

    /// <summary>The workspace the app last switched to, to reopen with.</summary>
    public string? ActiveId
    {
        get => store.Get<string>(StateCollection, ActiveKey);
        set
        {
            // A null value removes the key instead of storing null.
            if (value is null) store.Delete(StateCollection, ActiveKey); else store.Put(StateCollection, ActiveKey, value);
        }
    }

    public Workspace Create(string name, DockLayout layout, string? tool, WorkspaceView? view = null)
    {
        // A new workspace goes one past the highest Order, with no icon and not built in.
        var workspace = new Workspace(Guid.NewGuid().ToString("N"), name, "", layout.ToJson(), tool, NextOrder(), UpdatedUtc: Now(), View: view);
        Save(workspace);
        return workspace;
    }

    public Workspace? Update(string id, DockLayout layout, string? tool, WorkspaceView? view = null)
    {
        var existing = Get(id);
        if (existing is null)
        {
            return null;
        }

        // A null view keeps the saved one, so Update cannot clear a view.
        var updated = existing with { LayoutJson = layout.ToJson(), Tool = tool, UpdatedUtc = Now(), View = view ?? existing.View };
        Save(updated);
        return updated;
    }

    public Workspace? Rename(string id, string name)
    {
        var existing = Get(id);
        if (existing is null)
        {
            return null;
        }

        // A blank name keeps the old name, yet NameKey is still cleared and the timestamp still
        // moves.
        var updated = existing.Named(name.Trim().Length == 0 ? existing.Name : name.Trim()) with { UpdatedUtc = Now() };
        Save(updated);
        return updated;
    }

    public Workspace? Duplicate(string id, string name)
    {
        var existing = Get(id);
        if (existing is null)
        {
            return null;
        }

        // Dropping BuiltIn means the copy is never replaced by seeding or reset, and ViewOf does
        // not fall back to a preset for it.
        var copy = existing with
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            NameKey = null,
            DescriptionKey = null,
            BuiltIn = false,
            Order = NextOrder(),
            UpdatedUtc = Now(),
        };
        Save(copy);
        return copy;
    }

    public bool Delete(string id)
    {
        var removed = store.Delete(Collection, id);
        // The active id is cleared whether or not a row was removed, so the app does not reopen on
        // a workspace that is gone.
        if (ActiveId == id)
        {
            ActiveId = null;
        }

        return removed;
    }

    public void Save(Workspace workspace)
    {
        store.Put(Collection, workspace.Id, workspace, workspace.Order);
    }

    /// <summary>
    /// An empty list gives 0; with Orders 0 and 3 the next is 4.
    /// </summary>
    private int NextOrder() => List().Select(w => w.Order).DefaultIfEmpty(-1).Max() + 1;

    /// <summary>
    /// Called on every start. A built in that has never been seeded is copied in unless a workspace
    /// with its id already exists. One that was seeded before is replaced by its preset, keeping its
    /// place in the list, when the preset's revision is newer than the one recorded; a built in the
    /// user removed is not brought back here. The seeded ids and revisions are written back once.
    /// </summary>
    public void EnsureBuiltIns()
    {
        // Missing state reads as nothing seeded and no revisions.
        var seeded = new HashSet<string>(store.Get<string[]>(StateCollection, SeededKey) ?? []);
        var revisions = store.Get<Dictionary<string, int>>(StateCollection, RevisionsKey) ?? [];

        foreach (var preset in WorkspacePresets.All)
        {
            var revision = WorkspacePresets.Revision(preset.Id);

            if (!seeded.Contains(preset.Id))
            {
                // A workspace already holding the preset's id is left untouched, but the id is
                // still marked seeded so this is not tried again.
                if (Get(preset.Id) is null)
                {
                    Save(preset with { UpdatedUtc = Now() });
                }

                seeded.Add(preset.Id);
            }
            else if (revisions.GetValueOrDefault(preset.Id, 1) < revision)
            {
                var existing = Get(preset.Id);
                // A removed built in stays removed, yet its revision is still recorded below.
                if (existing is not null)
                {
                    Save(preset with { Order = existing.Order, UpdatedUtc = Now() });
                }
            }

            revisions[preset.Id] = revision;
        }

        store.Put(StateCollection, SeededKey, seeded.ToArray());
        store.Put(StateCollection, RevisionsKey, revisions);
    }

    /// <summary>Restores a built in to what it ships with, keeping its place in the list.</summary>
    public Workspace? ResetBuiltIn(string id)
    {
        var preset = WorkspacePresets.Find(id);
        if (preset is null)
        {
            return null;
        }

        var existing = Get(id);
        // Without a saved entry, the preset's own Order is used.
        var reset = preset with { Order = existing?.Order ?? preset.Order, UpdatedUtc = Now() };
        Save(reset);
        return reset;
    }

    /// <summary>Brings back any built in the user removed.</summary>
    public int RestoreBuiltIns()
    {
        var restored = 0;
        foreach (var preset in WorkspacePresets.All)
        {
            // Restored built ins take the preset's Order rather than going to the end.
            if (Get(preset.Id) is null)
            {
                Save(preset with { UpdatedUtc = Now() });
                restored++;
            }
        }

        return restored;
    }
}
