using System.Buffers;
using AppAnimation2d.Core.Camera;

namespace AppAnimation2d.Core.Nodes;

internal sealed class GatherNodeProcessor : IPortAwareProcessor, INodeProcessor
{
    NodeGraph? graph;
    PatchCache? patchCache;
    Func<NodeId, bool>? joinsBelow;

    // Left unset the gather joins its inputs as data alone
    public GatherNodeProcessor(NodeGraph? graph = null, PatchCache? patchCache = null, Func<NodeId, bool>? joinsBelow = null)
    {
        this.graph = graph;
        this.patchCache = patchCache;
        this.joinsBelow = joinsBelow;
    }

    public bool IsTimeVarying => false;
    public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value)
        => Process(context, inputs, default, default, ref value);

    public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ReadOnlySpan<int> ports, ReadOnlySpan<NodeId> sources, ref NodeValue value)
    {
        // Without any depth the input order is the order of painting. The keys are read
        // before the inputs are moved
        if (!DepthOrder.AnyDepth(inputs)) return Join(context, inputs, sources, ref value);
        // Rented so a frame adds no garbage to the collector's pauses
        var keys = ArrayPool<float>.Shared.Rent(inputs.Length);
        var values = ArrayPool<NodeValue>.Shared.Rent(inputs.Length);
        var ids = ArrayPool<NodeId>.Shared.Rent(Math.Max(1, sources.Length));
        try
        {
            var rentedKeys = keys.AsSpan(0, inputs.Length);
            var rentedValues = values.AsSpan(0, inputs.Length);
            DepthOrder.Keys(inputs, rentedKeys);
            inputs.CopyTo(rentedValues);
            // The sources are sorted along with the values so each stays matched to its input
            var rentedIds = sources.Length == inputs.Length ? ids.AsSpan(0, sources.Length) : default;
            if (rentedIds.Length > 0)
            {
                // Sorted on a copy of the keys, since the keys themselves are sorted again with the values
                var echo = ArrayPool<float>.Shared.Rent(inputs.Length);
                rentedKeys.CopyTo(echo);
                sources.CopyTo(rentedIds);
                // Both sorts must order equal keys the same way, or the ids fall out of step with
                // the values.
                DepthOrder.Sort(echo.AsSpan(0, inputs.Length), rentedIds);
                ArrayPool<float>.Shared.Return(echo);
            }
            DepthOrder.Sort(rentedKeys, rentedValues);
            return Join(context, rentedValues, rentedIds, ref value);
        }
        finally
        {
            ArrayPool<float>.Shared.Return(keys);
            // The values are cleared so the pool keeps no references to this frame's data.
            ArrayPool<NodeValue>.Shared.Return(values, clearArray: true);
            ArrayPool<NodeId>.Shared.Return(ids);
        }
    }

    bool Join(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ReadOnlySpan<NodeId> sources, ref NodeValue value)
    {
        int total = 0;
        // Only a DrawItem or a DrawItem array counts. Null or other data adds nothing.
        foreach (var input in inputs) total += input.Data is DrawItem[] list ? list.Length : input.Data is DrawItem ? 1 : 0;
        // Rented, not built afresh: the buffer dies inside the call, so it goes back at once
        var rented = ArrayPool<DrawItem>.Shared.Rent(Math.Max(1, total));
        try
        {
            int count = 0;
            foreach (var input in inputs)
            {
                if (input.Data is DrawItem item) rented[count++] = item;
                else if (input.Data is DrawItem[] items) { items.CopyTo(rented.AsSpan(count)); count += items.Length; }
            }
            var span = rented.AsSpan(0, count);
            // A single item has nothing to patch against.
            var patched = count > 1 && patchCache != null ? Patch(context, inputs, sources, span) : null;
            var next = patched ?? span;
            // An equal array already held leaves the value as it is
            if (value.Data is DrawItem[] cached && cached.AsSpan().SequenceEqual(next)) return false;
            // The span is copied because the rented buffer goes back to the pool. An empty join
            // shares the one empty array.
            value.Data = count != 0 ? patched ?? span.ToArray() : Array.Empty<DrawItem>();
            return true;
        }
        finally { ArrayPool<DrawItem>.Shared.Return(rented, clearArray: true); }
    }

    bool IsPatched(NodeId node) => patchCache != null && graph != null && graph.HasFlag(node, NodeFlags.Patch);

    // A patched node resolves the whole join; otherwise each input that joins below marks,
    // by its first item's position, where the patch applies
    DrawItem[]? Patch(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ReadOnlySpan<NodeId> sources, ReadOnlySpan<DrawItem> items)
    {
        if (IsPatched(context.Node)) return patchCache!.Resolve(context.Node, context.Time, items);
        if (joinsBelow == null || sources.Length != inputs.Length) return null;
        bool[]? washed = null;
        int at = 0;
        for (int index = 0; index < inputs.Length; index++)
        {
            var input = inputs[index];
            // For example, inputs holding 2, 1 and 3 items start at 0, 2 and 3. If the third joins
            // below, washed[3] is set.
            int length = input.Data is DrawItem[] list ? list.Length : input.Data is DrawItem ? 1 : 0;
            // Only where something lies below
            if (length > 0 && at > 0 && joinsBelow(sources[index])) (washed ??= new bool[items.Length])[at] = true;
            at += length;
        }
        // When nothing is marked, null tells Join to use the plain items.
        return washed != null ? patchCache!.Resolve(context.Node, context.Time, items, washed) : null;
    }

    bool IPortAwareProcessor.Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ReadOnlySpan<int> ports, ReadOnlySpan<NodeId> sources, ref NodeValue value)
        => Process(context, inputs, ports, sources, ref value);
    bool INodeProcessor.Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value) => Process(context, inputs, ref value);
}
