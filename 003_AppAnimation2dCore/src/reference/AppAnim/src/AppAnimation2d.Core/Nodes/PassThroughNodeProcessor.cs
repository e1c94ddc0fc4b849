/*
 * Holds two processors that keep no state. SilentNodeProcessor empties its output, and
 * PassThroughNodeProcessor forwards the first input's data or null when there is none. Each
 * reports a change only when the held reference differs.
 */
namespace AppAnimation2d.Core.Nodes;

internal sealed class SilentNodeProcessor : INodeProcessor
{
    public bool IsTimeVarying => false;
    public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value)
    {
        // An already empty value means nothing changed.
        if (value.Data == null) return false;
        value.Data = null;
        return true;
    }
    bool INodeProcessor.Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value) => Process(context, inputs, ref value);
}
// Forwards the first input unchanged
// Nothing to compute, so it declares the output does not vary in time
internal sealed class PassThroughNodeProcessor : INodeProcessor
{
    public bool IsTimeVarying => false;
    public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value)
    {
        object? data = inputs.Length > 0 ? inputs[0].Data : null;
        // The == on object compares references, so an equal but distinct object still counts as a
        // change.
        if (value.Data == data) return false;
        value.Data = data;
        return true;
    }
    bool INodeProcessor.Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value) => Process(context, inputs, ref value);
}
