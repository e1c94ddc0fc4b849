namespace AppAnimation2d.Core.Nodes;

/// <summary>One stable insertion order for sorted drawings: by <see cref="DrawItem.Depth"/>, ties
/// keeping their current order. The GPU writes in this order, the CPU picker reads it from the
/// list, and both need the exact same order or the picker disagrees with what is on screen.</summary>
public static class DepthOrder
{
    /// <summary>Insertion sort, in place over parallel buffers. Groups hold a handful of children,
    /// so this allocates nothing and is stable; re-evaluation calls it for every sorted group.</summary>
    public static void Sort<T>(Span<float> keys, Span<T> items)
    {
        for (var i = 1; i < keys.Length; i++)
        {
            var key = keys[i];
            var item = items[i];
            var j = i - 1;
            // The strict compare leaves equal keys in their order, which keeps the sort stable.
            // Items is assumed to be at least as long as keys.
            while (j >= 0 && keys[j] > key)
            {
                keys[j + 1] = keys[j];
                items[j + 1] = items[j];
                j--;
            }

            keys[j + 1] = key;
            items[j + 1] = item;
        }
    }

    /// <summary>Whether anything at all is staged off-plane. When not, a sorted group falls through
    /// the ordinary one-mat path and every pixel stays exactly where it was.</summary>
    public static bool AnyDepth(ReadOnlySpan<NodeValue> inputs)
    {
        foreach (var input in inputs)
            if (input.Data is DrawItem { Depth: not 0f })
                return true;
        return false;
    }

    /// <summary>Each child's sort key: its input position carries the tie-break, so children put at
    /// the same depth keep the order they were wired in.</summary>
    public static void Keys(ReadOnlySpan<NodeValue> inputs, Span<float> keys)
    {
        for (var i = 0; i < inputs.Length; i++)
            keys[i] = i + (inputs[i].Data is DrawItem item ? item.Depth : 0f);
    }
}
