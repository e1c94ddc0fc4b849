namespace AppAnimation2d.Core;

/// <summary>
/// A named, saved dock arrangement. Built in workspaces ship with the app and are re-seeded, so local
/// changes to them would be silently overwritten after an update: to change what one looks like the
/// change goes into <see cref="WorkspacePresets"/>, which is the single source of their layout.
/// </summary>
public sealed record Workspace(
    string Id,
    string Name,
    string Icon,
    string LayoutJson,
    string? Tool = null,
    int Order = 0,
    bool BuiltIn = false,
    string? NameKey = null,
    string? DescriptionKey = null,
    long UpdatedUtc = 0,
    WorkspaceView? View = null)
{
    public DockLayout Layout() => DockLayout.FromJson(LayoutJson);

    /// <summary>
    /// NameKey is cleared along with the name, so the name given here is the one that stands rather
    /// than any keyed name.
    /// </summary>
    public Workspace Named(string name) => this with { Name = name, NameKey = null };
}
