namespace AppAnimation2d.Core;

/// <summary>
/// One fixed command entry. Ids are the values stored in documents and preference files;
/// changing an id for reorganization is not compatible. Default uses “Ctrl” for Command; an empty
/// default is an unbound command.
/// </summary>
/// <param name="Id">Stable dotted command id, for example timeline.key.</param>
/// <param name="Group">Case-sensitive editor group.</param>
/// <param name="Default">Cross-platform default gesture in canonical text form, or empty.</param>
public sealed record ShortcutDef(
    string Id,
    string Group,
    string Default
);
