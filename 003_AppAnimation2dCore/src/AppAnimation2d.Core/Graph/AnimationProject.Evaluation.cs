using System.Numerics;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

/// <summary>
/// What a layer asks the project for while it is drawn (the providers <see cref="AttachNewNode"/> hooks up), and what the
/// effect nodes ask for motion blur: answers that depend on the graph, the pads and the orchestrators rather than on the
/// layer alone.
/// </summary>
public sealed partial class AnimationProject
{
    /// <summary>
    /// What a layer hangs from at <paramref name="frame"/>: the controller chain or the attach above it, as the engine
    /// wires it into the layer's node. Its place in depth and the orchestrators' look come after the layer's whole
    /// transform (<see cref="DepthMatrixOf"/>, <see cref="OrchestratorLookOf"/>).
    /// </summary>
    private Matrix3x2 LayerParentTransform(Layer layer, float frame) => ParentMatrixOf(layer, frame);

    /// <summary>
    /// The rig pose the pads add to a layer's own at <paramref name="time"/>: the sum of every rig target on it sized for
    /// its rig. Null when no pad poses this layer's rig.
    /// </summary>
    private RigPose? RigPoseForLayer(Layer layer, float time)
    {
        if (_pads.Count == 0 || layer.Rig is not { IsEmpty: false } rig
            || !PadIndex().TryGetValue(layer.Node, out var links)) return null;
        Vector2[]? sum = null;
        Span<Vector2> sample = rig.PoseSize <= 256 ? stackalloc Vector2[rig.PoseSize] : new Vector2[rig.PoseSize];
        foreach (var link in links)
        {
            var target = link.Pad.Targets[link.Target];
            if (target.Kind != PadTargetKind.LayerRig || target.RigSize != rig.PoseSize) continue;
            link.Pad.SampleRig(link.Target, link.Pad.ValueAt(time), sample);
            sum ??= new Vector2[rig.PoseSize];
            for (int i = 0; i < sum.Length; i++) sum[i] += sample[i];
        }
        return sum is null ? null : new RigPose(sum);
    }

    /// <summary>The drawing the pads swap in for a layer at <paramref name="time"/>, out of its alternates; null to show the
    /// layer's own cel.</summary>
    private DrawingDocument? DrawingSwapFor(Layer layer, float time) =>
        layer.IsRaster || _pads.Count == 0 ? null : TemplateOf(layer, PadDrawingAt(layer.Node, time));

    /// <summary>A layer went in or out of solo: every layer's drawing depends on whether any is soloed, so all of them
    /// are drawn again.</summary>
    private void OnSoloChanged(Layer layer)
    {
        foreach (var other in _layers) Engine.MarkDirty(other.Node);
    }

    /// <summary>Counts an edit to a layer: an orchestrator that staggers its layers from left to right reads the order off
    /// where they are drawn, so its time map is rebuilt at the next evaluation.</summary>
    private void RefreshConnectedAfterEdit() => Interlocked.Increment(ref _layerEdits);

    /// <summary>
    /// The motion a motion blur smears its content along at <paramref name="time"/>: for each item, where its source node
    /// had placed it over the open shutter (see <see cref="MotionSampler.Sample"/>). Null with no content.
    /// </summary>
    public EffectMotion? MotionFor(EffectSettings settings, ReadOnlySpan<Matrix3x2> transforms, ReadOnlySpan<NodeId> sources,
        float time) =>
        MotionSampler.Sample(settings, transforms, sources, time, _sourceTransformAt ??= SourceTransformAt);

    /// <summary>
    /// Where a node placed its drawing at <paramref name="time"/>, as the engine places it: a layer's (or its deformer's)
    /// whole transform, then its place in depth. Null for a node with no layer behind it.
    /// </summary>
    private Matrix3x2? SourceTransformAt(NodeId source, float time) =>
        OwnerLayerOf(source) is { } layer ? layer.TotalTransformAt(time) * DepthMatrixOf(layer, time) : null;
}
