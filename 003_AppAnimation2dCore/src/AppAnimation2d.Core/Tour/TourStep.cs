using System;
using System.Runtime.CompilerServices;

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
    /// <summary>
    /// The lesson scripts (mission, pendulum, first steps) spell the fields in lower case:
    /// <c>next</c> is the help section, <c>sheet</c> the other places to outline,
    /// <c>expected</c> the frame the step asks for and <c>afterOpen</c> goes there on opening.
    /// </summary>
    [OverloadResolutionPriority(-1)]
    public TourStep(
        string id,
        string target,
        string help,
        string shortcut = null,
        TourGoal goal = TourGoal.None,
        ToolKind? tool = null,
        string panel = null,
        string next = null,
        string[] sheet = null,
        TourGuide? guide = null,
        int expected = -1,
        int count = 0,
        TourSeed seed = TourSeed.None,
        bool afterOpen = false)
        : this(id, target, help, shortcut, goal, tool, panel, next, sheet, guide, expected, count, seed, null, afterOpen)
    {
    }

    /// <summary>
    /// The workshop names the panel its <c>Group</c>, the help section its <c>BackTopic</c>
    /// and the other places to outline its <c>Sheet</c>.
    /// </summary>
    [OverloadResolutionPriority(-1)]
    public TourStep(
        string Id,
        string Target,
        string Help,
        string Shortcut = null,
        TourGoal Goal = TourGoal.None,
        ToolKind? Tool = null,
        string Group = null,
        string BackTopic = null,
        string[] Sheet = null,
        TourGuide? Guide = null,
        int Frame = -1,
        int Count = 0,
        TourSeed Seed = TourSeed.None)
        : this(Id, Target, Help, Shortcut, Goal, Tool, Group, BackTopic, Sheet, Guide, Frame, Count, Seed, null, false)
    {
    }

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
