namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// Remembers the last patched draw-item stream of fused nodes so a rebuild that recomputed
/// an unchanged node can reuse the prior result instead of composing it again. Keyed by node
/// plus time so a re-timed rebuild can't return a stale composition. A hit also requires
/// inputs and join flags equal to those of the stored entry. A null result means the
/// composition left the inputs unchanged.
/// </summary>
public sealed class PatchCache
{
    private readonly record struct Key(int Node, int TimeBits);

    private sealed record Entry(DrawItem[] Inputs, bool[]? Joined, DrawItem[]? Patched);

    private readonly Dictionary<Key, Entry> _entries = new();
    private readonly object _gate = new();

    public const int MaxEntries = 96;

    /// <summary>Live entry count (diagnostics & tests).</summary>
    public int Count
    {
        get { lock (_gate) return _entries.Count; }
    }

    internal DrawItem[]? Resolve(NodeId node, float time, ReadOnlySpan<DrawItem> inputs, bool[]? joined = null)
    {
        // Keyed by the exact bit pattern of the time, so 0f and -0f are different keys.
        var key = new Key(node.Index, BitConverter.SingleToInt32Bits(time));
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var hit) && hit.Inputs.AsSpan().SequenceEqual(inputs)
                && SameJoins(hit.Joined, joined))
                return hit.Patched;
        }

        // Composed outside the lock; two callers missing on one key may both compose, and the
        // later store wins.
        var composed = PatchCompose.Build(inputs, joined);
        lock (_gate)
        {
            // At the cap the whole table is dropped rather than one entry evicted.
            if (_entries.Count >= MaxEntries) _entries.Clear();
            _entries[key] = new Entry(inputs.ToArray(), joined, composed);
        }

        return composed;
    }

    private static bool SameJoins(bool[]? a, bool[]? b) =>
        a is null ? b is null : b is not null && a.AsSpan().SequenceEqual(b);
}
