using System;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Localization;

/// <summary>The language key that names each kind of find, shared by the check panel and the
/// intervention screen so the two can never disagree about what a kind is called.</summary>
internal static class RigCheckKeys
{
    /// <summary>
    /// An unmapped kind throws, so adding a RigCheckKind without a key fails here instead of
    /// showing a raw key.
    /// </summary>
    public static string KeyFor(RigCheckKind kind) => kind switch
    {
        RigCheckKind.NoParts => "rig.check.empty",
        RigCheckKind.PivotOut => "rig.check.pivot",
        RigCheckKind.Gap => "rig.check.gap",
        RigCheckKind.Swallow => "rig.check.swallow",
        RigCheckKind.Unattached => "rig.check.unattached",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };
}

/// <summary>The checker speaks in codes; this turns one find into the words the author reads,
/// in the language they chose.</summary>
internal static class RigCheckTexts
{
    /// <summary>
    /// Placeholders are {0} piece name, {1} degrees, {2} amount; each translation uses only the
    /// ones it needs.
    /// </summary>
    public static string Describe(RigCheckIssue issue, string pieceName)
        => Loc.F(RigCheckKeys.KeyFor(issue.Kind), pieceName, issue.Degrees, issue.Amount);
}
