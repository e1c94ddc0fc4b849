/*
 * Reduces an effect group to a 64-bit signature. The same values go into two HashCode
 * accumulators, and the high one starts with an extra seed value so the two halves differ. The
 * recursive Add walks the group's settings, its motion deltas and its content. Nested effect
 * groups recurse. Masked groups recurse into their content, then their matte. Drawn items add
 * their stroke count, strokes, image and pixels by reference identity, plus pixels version, card,
 * transform, tilt and opacity.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Rendering;

/// <summary>A stack's content identity as 64 bits: two HashCode runs over the
/// same content, the high one seeded apart from the low one.</summary>
public static class EffectSignature
{
    public static long Of(EffectGroup group)
    {
        HashCode low = default, high = default;
        high.Add(25214903917L);
        Add(ref low, ref high, group);
        // The low half is cast to uint so that a negative low hash does not sign-extend over the
        // high 32 bits.
        return ((long)high.ToHashCode() << 32) | (uint)low.ToHashCode();
    }

    static void Add(ref HashCode low, ref HashCode high, EffectGroup group)
    {
        low.Add(group.Settings); high.Add(group.Settings);
        if (group.Motion is { } motion) foreach (var m in motion.Deltas) { low.Add(m); high.Add(m); }
        foreach (var item in group.Content) Add(ref low, ref high, item);
    }

    static void Add(ref HashCode low, ref HashCode high, DrawItem item)
    {
        if (item is EffectItem nested) { Add(ref low, ref high, nested.Group); return; }
        if (item is MaskedItem masked)
        {
            low.Add(masked.Group.Inverted);
            foreach (var inner in masked.Group.Content) Add(ref low, ref high, inner);
            foreach (var matte in masked.Group.Matte) Add(ref low, ref high, matte);
            return;
        }
        Both(ref low, ref high, item.Strokes.Length);
        foreach (var stroke in item.Strokes) Both(ref low, ref high, RuntimeHelpers.GetHashCode(stroke));
        Both(ref low, ref high, item.Image is null ? 0 : RuntimeHelpers.GetHashCode(item.Image));
        Both(ref low, ref high, item.Pixels is null ? 0 : RuntimeHelpers.GetHashCode(item.Pixels));
        Both(ref low, ref high, item.PixelsVersion);
        Both(ref low, ref high, (int)item.Card);
        low.Add(item.Transform); high.Add(item.Transform);
        low.Add(item.Linear?.Tilt); high.Add(item.Linear?.Tilt);
        low.Add(item.Opacity); high.Add(item.Opacity);
    }

    static void Both(ref HashCode low, ref HashCode high, int value) { low.Add(value); high.Add(value); }
}
