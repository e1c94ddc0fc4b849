namespace AppAnimation2d.Core;

/// <summary>
/// A workspace's view values. A null member means the workspace makes no claim.
/// </summary>
public sealed record WorkspaceView(
    bool? OnionSkin = null,
    bool? ThroughCamera = null,
    bool? ShowSafeZone = null,
    TimelineLook? Timeline = null,
    bool? StoryGhost = null)
{
    /// <summary>
    /// Only Timeline is rewritten. A null Timeline stays null, and the other members are copied
    /// unchanged.
    /// </summary>
    public WorkspaceView Normalized() => this with { Timeline = Timeline?.Normalized() };
}
