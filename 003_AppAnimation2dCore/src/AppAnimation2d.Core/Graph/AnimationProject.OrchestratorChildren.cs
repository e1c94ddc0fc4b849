using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

/// <summary>The layers an orchestrator gathers, and the edits the inspector makes on all of them at once.</summary>
public sealed partial class AnimationProject
{
    /// <summary>The layers whose path runs through <paramref name="orchestrator"/>, in stacking order; for the
    /// master, every connected layer. Empty off an orchestrator.</summary>
    public List<Layer> ChildLayers(NodeId orchestrator)
    {
        var children = new List<Layer>();
        if (!IsOrchestrator(orchestrator)) return children;
        foreach (var layer in _layers)
            if (Graph.Reaches(OutputNodeOf(layer), orchestrator)) children.Add(layer);
        return children;
    }

    /// <summary>Attaches, at <paramref name="frame"/>, every layer hanging from a rigged child of the orchestrator to
    /// that child's rig, as one undo step. Returns the attach nodes made.</summary>
    public List<NodeId> AttachChildren(NodeId orchestrator, int frame)
    {
        var attached = new List<NodeId>();
        using (History.Group())
            foreach (var arm in ChildLayers(orchestrator))
                if (arm.HasRig) attached.AddRange(AttachHanging(arm, frame));
        return attached;
    }

    /// <summary>Sets how the rigs of the orchestrator's children bend: keeping their lengths and keeping their
    /// volume, as one undo step. Children without a rig, or already so, are left alone.</summary>
    public void ApplyRigOptions(NodeId orchestrator, bool keepLength, bool keepVolume)
    {
        using (History.Group())
            foreach (var layer in ChildLayers(orchestrator))
            {
                if (layer.Rig is not { } rig) continue;
                var options = (rig.Options with { KeepLength = keepLength, KeepVolume = keepVolume }).Normalized();
                if (options != rig.Options) layer.SetRig(rig.WithOptions(options));
            }
    }
}
