/*
 * Turns a mask node's inputs into its output value: the port-aware Process sorts inputs by port
 * into host items (port 0) and cutting items (port 1), flattening each side with Collect. The
 * result is null with no hosts, a MaskedItem when cutters exist and the node is not disabled, and
 * otherwise the host array itself. Process then returns whether the stored value actually changed,
 * using Same. The overload without ports forwards an all-zero port list, so every input is treated
 * as a host.
 */
using System.Buffers;

namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// Mask node: the shapes wired to port 0 are the hosts, and the shapes wired to port 1 cut them.
/// The result is a <see cref="MaskedItem"/> around a <see cref="MaskGroup"/>. The hosts pass
/// through unchanged when nothing is wired to port 1 or the node is disabled.
/// </summary>
internal sealed class MaskNodeProcessor : IPortAwareProcessor, INodeProcessor
{
    private readonly NodeGraph _graph;

    public MaskNodeProcessor(NodeGraph graph) => _graph = graph;

    public bool IsTimeVarying => false;

    public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value)
    {
        // All entries are zero, so every input lands in hosts, operandHosts is empty, and the
        // result is the flattened inputs or null.
        Span<int> ports = stackalloc int[inputs.Length];
        return Process(in context, inputs, ports, default, ref value);
    }

    public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs,
        ReadOnlySpan<int> ports, ReadOnlySpan<NodeId> sources, ref NodeValue value)
    {
        DrawItem[] hosts = Collect(inputs, ports, 0);
        DrawItem[] operandHosts = Collect(inputs, ports, 1);
        object? result = hosts.Length == 0
            ? null
            : operandHosts.Length != 0 && !_graph.HasFlag(context.Node, NodeFlags.Disabled)
                ? new MaskedItem(new MaskGroup(hosts, operandHosts,
                    _graph.HasFlag(context.Node, NodeFlags.Inverted)))
            : hosts;
        if (Same(value.Data, result))
        {
            return false;
        }
        value.Data = result;
        return true;
    }

    // Flattened into one array; single items and item arrays both count.
    internal static DrawItem[] Collect(ReadOnlySpan<NodeValue> inputs,
        ReadOnlySpan<int> ports, int port)
    {
        DrawItem[] scratch = ArrayPool<DrawItem>.Shared.Rent(16);
        int count = 0;
        try
        {
            for (int i = 0; i < inputs.Length; i++)
            {
                // ports is indexed by input position, so it must be at least as long as inputs.
                if (ports[i] != port)
                {
                    continue;
                }
                // Data of any other type is skipped.
                if (inputs[i].Data is DrawItem item)
                {
                    Add(ref scratch, ref count, item);
                }
                else if (inputs[i].Data is DrawItem[] items)
                {
                    foreach (DrawItem one in items)
                    {
                        Add(ref scratch, ref count, one);
                    }
                }
            }
            // The items are copied out because scratch goes back to the pool in the finally block.
            return count == 0 ? [] : scratch.AsSpan(..count).ToArray();
        }
        finally
        {
            // Add swaps scratch by ref, so this returns the last, widest buffer; clearing drops
            // its DrawItem references.
            ArrayPool<DrawItem>.Shared.Return(scratch, clearArray: true);
        }
    }

    private static void Add(ref DrawItem[] buffer, ref int count, DrawItem item)
    {
        if (count == buffer.Length)
        {
            // The pool may hand back a larger array than asked for, so growth is at least double,
            // for example 16 to 32.
            var wider = ArrayPool<DrawItem>.Shared.Rent(buffer.Length * 2);
            buffer.AsSpan(..count).CopyTo(wider);
            ArrayPool<DrawItem>.Shared.Return(buffer, clearArray: true);
            buffer = wider;
        }
        buffer[count++] = item;
    }

    /// <summary>
    /// Arrays match element by element and masks match by MaskGroup.SameAs; any other non-null
    /// previous value always counts as changed.
    /// </summary>
    private static bool Same(object? previous, object? next) =>
        previous is null ? next is null
        : previous is DrawItem[] old ? next is DrawItem[] @new && old.AsSpan().SequenceEqual(@new)
        : previous is MaskedItem oldMask && next is MaskedItem newMask && oldMask.Group.SameAs(newMask.Group);

    bool IPortAwareProcessor.Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs,
        ReadOnlySpan<int> ports, ReadOnlySpan<NodeId> sources, ref NodeValue value) =>
        Process(in context, inputs, ports, sources, ref value);

    bool INodeProcessor.Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value) =>
        Process(in context, inputs, ref value);
}
