using AppAnimation2d.Core.Deform;

namespace AppAnimation2d.Core.Nodes;

/// <summary>An attach frame: where a listed point of its guide lands over the track now, as a transform the
/// editor places a shape by. It reads no input; the measuring is the project's, and this reports a change only
/// when the transform differs from the last one.</summary>
internal sealed class AttachNodeProcessor : INodeProcessor
{
    private readonly AnimationProject project;
    public AttachNodeProcessor(AnimationProject project) => this.project = project;

    /// <summary>
    /// Always true because the attach matrix is read at context.Time, so the frame has to be
    /// re-evaluated whenever the time changes.
    /// </summary>
    public bool IsTimeVarying => true;

    public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value)
    {
        var transform = new ControllerTransform(project.AttachMatrixAt(context.Node, context.Time));
        // Returning false when the new transform equals the stored one reports no change, so
        // dependents are not recomputed.
        if (value.Data is ControllerTransform existing && existing == transform) return false;
        value.Data = transform;
        return true;
    }
}
