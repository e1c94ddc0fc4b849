/*
 * Turns nodes of a project graph into the text and theme-role keys the node editor shows.
 * Localized labels come from Loc.T with keys built from the lowercased enum name. A layer node
 * uses its layer's type when FindLayer finds one. Of picks a display name: the stored name first,
 * with fallbacks for unnamed composites and cameras, and an owner-prefixed label for deformer and
 * weight nodes.
 */
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.App.Services;

/// <summary>NodeEditor item names.</summary>
public static class NodeNames
{
    /// <summary>A kind's new-node name. Layers get none here.</summary>
    public static string? NewName(NodeKind kind) =>
        kind == NodeKind.Layer ? null : Loc.T($"node.kind.{kind.ToString().ToLowerInvariant()}");

    /// <summary>The label that tells a group from a layer from a deformer.</summary>
    public static string KindLabel(AnimationProject project, NodeId id)
    {
        // A dead node gets an empty label.
        if (!project.Graph.IsAlive(id)) return "";
        var kind = project.Graph.KindOf(id);
        // A layer node with no matching layer falls through to the plain kind label.
        if (kind == NodeKind.Layer)
        {
            var layerHere = project.FindLayer(id);
            if (layerHere != null)
                return Loc.T($"layertype.{layerHere.Type.ToString().ToLowerInvariant()}");
        }
        if (kind == NodeKind.Composite && project.IsMasterOrchestrator(id))
            return Loc.T("node.kind.master");
        // The key is the kind name in lowercase; for example NodeKind.Peg gives "node.kind.peg".
        return Loc.T($"node.kind.{kind.ToString().ToLowerInvariant()}");
    }

    /// <summary>
    /// What a node is, as a theme role — the colour the node editor paints it in.
    /// A layer reports its layer type, so a sketch and a bitmap read as themselves.
    /// </summary>
    public static string ColorRole(AnimationProject project, NodeId id)
    {
        var kind = project.Graph.KindOf(id);
        if (kind == NodeKind.Layer)
        {
            var layerHere = project.FindLayer(id);
            // Layer types other than Bitmap, Image and ColorCard all paint as drawings.
            if (layerHere != null)
                return layerHere.Type switch
                {
                    LayerType.Bitmap => "node.bitmap",
                    LayerType.Image => "node.image",
                    LayerType.ColorCard => "node.colorcard",
                    _ => "node.drawing",
                };
        }
        // Transformation and Weight share the deformer colour. Any kind not listed, including a
        // layer node whose layer was not found, gets "node.group".
        return kind switch
        {
            NodeKind.Peg => "node.peg",
            NodeKind.Composite => "node.composite",
            NodeKind.Display => "node.display",
            NodeKind.Transformation or NodeKind.Weight => "node.deformer",
            NodeKind.Camera => "node.camera",
            NodeKind.Guide => "node.guide",
            NodeKind.Mask => "node.mask",
            NodeKind.Effect => "node.effect",
            _ => "node.group",
        };
    }

    /// <summary>
    /// Follows outgoing edges from attach in edge order and returns the first layer found either at
    /// an edge target or one edge further on; null if none within two steps.
    /// </summary>
    public static Layer? AttachedLayer(AnimationProject project, NodeId attach)
    {
        foreach (var e in project.Graph.Edges)
        {
            if (e.From != attach) continue;
            var direct = project.FindLayer(e.To);
            if (direct != null) return direct;
            // For each first-hop target, every edge is scanned again, so the cost grows with the
            // square of the edge count.
            foreach (var step in project.Graph.Edges)
                if (step.From == e.To)
                {
                    var layer = project.FindLayer(step.To);
                    if (layer != null) return layer;
                }
        }
        return null;
    }

    public static string Of(AnimationProject project, NodeId id)
    {
        // A dead node shows "?".
        if (!project.Graph.IsAlive(id)) return "?";
        var name = project.Graph.NameOf(id);
        // An unset or default "Composite" name is replaced by the localized master or composite
        // label, so the default name follows the language.
        if (project.Graph.KindOf(id) == NodeKind.Composite &&
            (name == "" || name == "Composite"))
            return Loc.T(project.IsMasterOrchestrator(id) ? "node.kind.master" : "node.kind.composite");
        // Any other stored name is shown as it is.
        if (name.Length > 0) return name;
        // With one camera the plain label is enough; with more, CameraNumber is appended after a
        // space.
        if (project.Graph.KindOf(id) == NodeKind.Camera)
            return project.Cameras.Count <= 1
                ? Loc.T("node.kind.camera")
                : Loc.T("node.kind.camera") + " " + project.CameraNumber(id);
        var kind = project.Graph.KindOf(id);
        if (kind == NodeKind.Transformation || kind == NodeKind.Weight)
        {
            // A weight node finds its layer by following edges, while a transformation asks the
            // project for its owner layer.
            var owner = kind == NodeKind.Weight ? AttachedLayer(project, id)?.Name : project.OwnerLayerOf(id)?.Name;
            var kindLabel = Loc.T(project.Graph.KindOf(id) == NodeKind.Weight
                ? "node.kind.attach"
                : "node.kind.deformer");
            // For example, owner "Arm" gives "Arm · " followed by the kind label.
            return owner == null ? kindLabel : $"{owner} · {kindLabel}";
        }
        // Here name is empty, so any other unnamed kind shows as an empty string.
        return name;
    }
}
