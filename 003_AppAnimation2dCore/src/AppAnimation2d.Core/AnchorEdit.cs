using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>Outcome of inserting or removing anchor points: strokes replaced, strokes removed, and the resulting selection.</summary>
public sealed class AnchorEdit
{
    /// <summary>Replaced strokes (point inserted or removed): the old <see cref="Stroke"/> → its successor.</summary>
    public Dictionary<Stroke, Stroke> Replaced { get; } = new();

    /// <summary>Whole strokes dropped by the edit.</summary>
    public List<Stroke> Removed { get; } = new();

    /// <summary>The per-stroke point selection after the edit: <see cref="Stroke"/> → point indices.</summary>
    public Dictionary<Stroke, HashSet<int>> Selection { get; } = new();
}
