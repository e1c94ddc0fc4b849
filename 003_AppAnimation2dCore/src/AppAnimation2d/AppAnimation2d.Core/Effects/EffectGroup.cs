using System.Numerics;

namespace AppAnimation2d.Core.Nodes;

public sealed record EffectGroup(
    DrawItem[] Content, EffectSettings Settings, EffectMotion? Motion = null)
{
    /// <summary>
    /// Compares Content element by element, where record equality would only compare the array
    /// references. Motion is compared through its own SameAs.
    /// </summary>
    public bool SameAs(EffectGroup other) =>
        Settings == other.Settings
        && Content.AsSpan().SequenceEqual(other.Content)
        && (Motion is null ? other.Motion is null : Motion.SameAs(other.Motion));
}

/// <summary>A group evaluated as one drawing: the members composited into one mat first, then the
/// effect applied to all of it at once, so a group shadow is one shadow under the pair and a glow
/// is one absorption band around both. What per-member effects cannot do.</summary>
public sealed record EffectItem(EffectGroup Group) : DrawItem;
