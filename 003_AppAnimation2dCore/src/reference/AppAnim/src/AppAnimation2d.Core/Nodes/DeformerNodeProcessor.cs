/*
 * Poses the strokes of a rigged layer at the current time and swaps them into the incoming draw
 * item. The input passes through unchanged when there is no input item or its owning layer has no
 * rig, and the held value is replaced only when the result differs.
 */
namespace AppAnimation2d.Core.Nodes;

internal sealed class DeformerNodeProcessor : INodeProcessor
{
    AnimationProject project;
    public DeformerNodeProcessor(AnimationProject project) { this.project = project; }
    public bool IsTimeVarying => true;
    public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value)
    {
        // The input carries the whole payload; only the strokes change
        var item = inputs.Length > 0 ? inputs[0].Data as DrawItem : null;
        DrawItem? next = item;
        if (item != null)
        {
            var owner = project.OwnerLayerOf(context.Node);
            if (owner is { HasRig: true })
            {
                // Only the strokes are posed; everything else on the item is kept
                var drawn = LayerNodeProcessor.Unwrap(item, out _)!;
                var posed = owner.Snapshot(context.Time, deformed: true);
                // The snapshot array is compared by reference, so when posing hands back the very
                // same array no new record is made and later reference checks see no change.
                var deformed = ReferenceEquals(posed, drawn.Strokes) ? drawn : drawn with { Strokes = posed };
                // A bare item is replaced by the deformed one. A blurred EffectItem gets its group
                // rebuilt around the deformed inner item, and any other item is kept as is.
                next = ReferenceEquals(drawn, item) ? deformed
                    : item is EffectItem effect && !ReferenceEquals(deformed, drawn) ? effect with { Group = effect.Group! with { Content = [deformed] } }
                    : item;
            }
        }
        // Returning false tells the caller the held value is unchanged, whether it is the same
        // reference or an equal record.
        if (ReferenceEquals(value.Data, next) || (value.Data is DrawItem held && next != null && held.Equals(next))) return false;
        value.Data = next;
        return true;
    }
    bool INodeProcessor.Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value) => Process(context, inputs, ref value);
}
