using System;

namespace AppAnimation2d.Core.Tour;

/// <summary>
/// One step of a tour chapter. It names what to point at, which help page
/// explains it, and what has to happen before the tour moves on.
/// </summary>
public sealed record TourStep(
    string Id,
    string Target,
    string Help,
    string Shortcut = null,
    TourGoal Goal = TourGoal.None,
    ToolKind? Tool = null,
    string Panel = null,
    string HelpSection = null,
    string[] Also = null,
    TourGuide? Guide = null,
    int Frame = -1,
    int Count = 0,
    TourSeed Seed = TourSeed.None,
    string Workspace = null,
    bool AutoFrame = false)
{
    /// <summary>A target that starts with this names a panel.</summary>
    public const string PanelPrefix = "panel:";

    /// <summary>The step only picks a tool and waits for nothing else.</summary>
    public bool SelectsTool => Tool.HasValue && Goal == TourGoal.None;

    /// <summary>The panel named by the target, or else the step's own panel.</summary>
    public string PanelToOpen =>
        Target.StartsWith(PanelPrefix, StringComparison.Ordinal)
            ? Target.Substring(PanelPrefix.Length)
            : Panel;
}
