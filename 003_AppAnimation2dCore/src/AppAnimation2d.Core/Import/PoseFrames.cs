namespace AppAnimation2d.Core.Import;

/// <summary>How one piece has to be resolved for one pose.</summary>
public enum PoseState
{
    /// <summary>
    /// Shown is zero, so the default state is a shown piece.
    /// </summary>
    Shown,
    Folded,
    Mounted,
}
