using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

/// <summary>
/// The timeline's track list arranged as the project's folder tree. Group nodes are folders; pose pads, controllers, effects and drawing layers sit in the folder that
/// owns them. A collapsed group hides its contents.
/// </summary>
public static class TimelineFolders
{
    /// <summary>The project's folder outline as <see cref="FolderRow"/> rows.</summary>
    public static List<FolderRow> Rows(AnimationProject project, IEnumerable<Layer> layersTopFirst)
    {
        // Layers must go in before nodes, because AddNodes lists only groups missing from
        // _withLayers as loose groups; reversing the order would list drawing groups twice.
        TimelineFolderTree tree = new(project.Graph);
        tree.AddLayers(layersTopFirst);
        tree.AddNodes();
        tree.AddPads(project.Pads);
        return tree.Flatten();
    }

    /// <summary>
    /// Only the Folded flag of ancestors counts, not the node's own, and a dead node is never
    /// reported as folded.
    /// </summary>
    public static bool InFoldedGroup(NodeGraph graph, NodeId node)
    {
        if (!graph.IsAlive(node)) { return false; }
        for (NodeId parent = graph.ParentOf(node); !parent.IsNone; parent = graph.ParentOf(parent)) { if (graph.HasFlag(parent, NodeFlags.Folded)) { return true; } }
        return false;
    }

    /// <summary>Whether every live node the pad drives (deleted nodes aside) sits inside a collapsed group — its track row is hidden then.</summary>
    public static bool IsPadFolded(NodeGraph graph, PosePad pad)
    {
        // With no live targets this stays false, so a pad whose nodes were all deleted still keeps
        // a row.
        bool any = false;
        foreach (PadTarget target in pad.Targets)
        {
            if (!graph.IsAlive(target.Node)) { continue; }
            if (!InFoldedGroup(graph, target.Node)) { return false; }
            any = true;
        }
        return any;
    }

    /// <summary>The folder a pad's row is drawn in: the parent of its first live driven node, walking up until that folder holds every live driven node.</summary>
    public static NodeId PadFolder(NodeGraph graph, PosePad pad)
    {
        // None is the root folder, and it is returned when the pad drives no live node.
        NodeId folder = NodeId.None;
        bool first = true;
        foreach (PadTarget target in pad.Targets)
        {
            if (!graph.IsAlive(target.Node)) { continue; }
            if (first) { folder = graph.ParentOf(target.Node); first = false; }
            // Widens to the nearest folder that also holds this target; with targets under A/B and
            // A/C the first gives B, the second climbs to A, and a common folder that is never
            // found ends at the root.
            while (!folder.IsNone && !graph.IsAncestor(folder, target.Node)) { folder = graph.ParentOf(folder); }
        }
        return folder;
    }

    /// <summary>The group node ids from the top group down to the node's direct parent (at most 64).</summary>
    public static List<NodeId> GroupsAbove(NodeGraph graph, NodeId node)
    {
        List<NodeId> path = new();
        NodeId parent = graph.ParentOf(node);
        // Inserting at the front yields top-first order; the cap keeps the 64 nearest groups and
        // drops any above them.
        while (!parent.IsNone && path.Count < 64) { path.Insert(0, parent); parent = graph.ParentOf(parent); }
        return path;
    }
}

/// <summary>
/// Arranges the <see cref="TimelineFolders"/> rows: a folder lists its pads, groups without drawings, controllers and effects, then its drawing groups and layers in
/// stack order.
/// </summary>
internal sealed class TimelineFolderTree
{
    private readonly NodeGraph _graph;
    private readonly Dictionary<NodeId, Contents> _folders = new();
    private readonly HashSet<NodeId> _withLayers = new();
    private readonly List<FolderRow> _rows = new();

    public TimelineFolderTree(NodeGraph graph) => _graph = graph;

    /// <summary>Drops the drawing layers into their folders in the given top-first order; a group is listed in its parent where its first drawing arrives.</summary>
    public void AddLayers(IEnumerable<Layer> layersTopFirst)
    {
        foreach (Layer layer in layersTopFirst)
        {
            NodeId folder = NodeId.None;
            foreach (NodeId group in TimelineFolders.GroupsAbove(_graph, layer.Node))
            {
                // Add succeeds only on a group's first layer, so each drawing group is listed
                // once, at the place of its topmost layer.
                if (_withLayers.Add(group)) { Of(folder).Items.Add((group, null)); }
                folder = group;
            }
            Of(folder).Items.Add((NodeId.None, layer));
        }
    }

    /// <summary>Sorts the graph's group folders (holding no drawings), controllers and effects into their folders.</summary>
    public void AddNodes()
    {
        // Only the first count entries are filled and read.
        NodeId[] nodes = new NodeId[_graph.NodeCount];
        int count = _graph.CopyNodes(nodes);
        for (int i = 0; i < count; i++)
        {
            NodeKind kind = _graph.KindOf(nodes[i]);
            // Pegs are shown as controllers.
            if (kind == NodeKind.Peg) { Of(_graph.ParentOf(nodes[i])).Controllers.Add(nodes[i]); }
            else if (kind == NodeKind.Effect) { Of(_graph.ParentOf(nodes[i])).Effects.Add(nodes[i]); }
            else if (kind == NodeKind.Group && !_withLayers.Contains(nodes[i])) { Of(_graph.ParentOf(nodes[i])).LooseGroups.Add(nodes[i]); }
        }
    }

    /// <summary>Every pad that is not fully folded goes into the folder of its driven nodes; a fully-folded pad gets no row.</summary>
    public void AddPads(IEnumerable<PosePad> pads)
    {
        foreach (PosePad pad in pads) { if (!TimelineFolders.IsPadFolded(_graph, pad)) { Of(TimelineFolders.PadFolder(_graph, pad)).Pads.Add(pad); } }
    }

    public List<FolderRow> Flatten()
    {
        // The root folder is keyed by NodeId.None.
        Emit(NodeId.None, 0);
        return _rows;
    }

    private void Emit(NodeId folder, int depth)
    {
        // A folder gets an entry only when something was added to it, so an empty folder emits
        // nothing.
        if (!_folders.TryGetValue(folder, out Contents? contents)) { return; }
        foreach (PosePad pad in contents.Pads) { _rows.Add(new FolderRow(FolderRowKind.Pad, NodeId.None, null, pad, depth)); }
        foreach (NodeId group in contents.LooseGroups) { EmitGroup(group, depth); }
        foreach (NodeId controller in contents.Controllers) { _rows.Add(new FolderRow(FolderRowKind.Controller, controller, null, null, depth)); }
        foreach (NodeId effect in contents.Effects) { _rows.Add(new FolderRow(FolderRowKind.Effect, effect, null, null, depth)); }
        foreach ((NodeId node, Layer? layer) item in contents.Items)
        {
            if (item.layer is null) { EmitGroup(item.node, depth); } else { _rows.Add(new FolderRow(FolderRowKind.Layer, item.layer.Node, item.layer, null, depth)); }
        }
    }

    private void EmitGroup(NodeId group, int depth)
    {
        _rows.Add(new FolderRow(FolderRowKind.Group, group, null, null, depth));
        // A folded group keeps its own row but emits nothing beneath it.
        if (!_graph.HasFlag(group, NodeFlags.Folded)) { Emit(group, depth + 1); }
    }

    private Contents Of(NodeId folder)
    {
        if (!_folders.TryGetValue(folder, out Contents? contents)) { _folders[folder] = contents = new Contents(); }
        return contents;
    }

    /// <summary>One folder's direct members while building the track list.</summary>
    private sealed class Contents
    {
        public List<PosePad> Pads { get; } = new();
        public List<NodeId> LooseGroups { get; } = new();
        public List<NodeId> Controllers { get; } = new();
        public List<NodeId> Effects { get; } = new();
        public List<(NodeId Node, Layer? Layer)> Items { get; } = new();
    }
}
