namespace AppAnimation2d.Core;

/// <summary>
/// Machine-readable result of a gesture change on one command.
/// </summary>
/// <param name="Status">The change's disposition.</param>
/// <param name="OtherId">The competing command id on a conflict; otherwise empty.</param>
/// <param name="Message">Diagnostic display copy for a non-Ok status; empty on Ok.</param>
public sealed record ShortcutChange(
    ShortcutChangeStatus Status,
    string OtherId,
    string Message
);
