using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Puppeteer;
using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// The generic-node layer of the project: every node's record in the shared vocabulary. A dense array indexed by node index, so it covers any node kind uniformly —
/// the scene graph now keeps layers, cameras, and any future node the same way. Rename / position / flags / colour live here for every node; the kinds that also appear
/// in the layer list read and write through to their <see cref="Layer"/> object (the single source of truth), so the two views never diverge.
/// </summary>
public sealed partial class AnimationProject
{
    /// <summary>Adds a drawing node for <paramref name="layer"/>, attaches the layer to it, and hooks up the providers the layer reads at evaluation.
    /// The node remains the address.</summary>
    private void AttachNewNode(Layer layer)
    {
        NodeId id = Graph.Add(NodeKind.Drawing, layer.Name);
        layer.AttachNode(Graph, id);
        // These closures capture the layer and the project and read live state each time a frame
        // is evaluated, so later graph edits show up without rewiring.
        layer.ParentTransformProvider = frame => LayerParentTransform(layer, frame);
        layer.InbetweenEnabled = () => layer.IsInbetweenAuto(Graph);
        layer.PadRigProvider = frame => RigPoseForLayer(layer, frame);
        // With no deformer the offset is zero and RigEditOffset is never called.
        layer.RigEditOffsetProvider = frame => layer.DeformerNode.IsNone ? default : RigEditOffset(layer, frame);
        // Short-circuits to false without a deformer, so a rig key is redirected only when one
        // exists.
        layer.RigKeyRedirect = (frame, displayed) => !layer.DeformerNode.IsNone && TryPoseRig(layer, frame, displayed);
        layer.DrawingSwapProvider = frame => DrawingSwapFor(layer, frame);
        layer.PadOpacityProvider = frame => PadOpacityAt(layer, frame);
        layer.PadShapeProvider = (float frame, Vector2[] buffer, out PadShapeLayout layout) => PadShapeAt(layer, frame, buffer, out layout);
        layer.SoloChanged += () => OnSoloChanged(layer);
        // Keyed by slot index; FindLayer also compares layer.Node with the id, so a stale entry
        // for a reused slot doesn't match.
        _layersByNode[id.Index] = layer;
        layer.Changed += RefreshConnectedAfterEdit;
    }

    /// <summary>Evaluates what <paramref name="frame"/> composites — the display node over the graph — and returns the draw list, ready to rasterize; the
    /// subframe is passed on to the evaluation.</summary>
    public IReadOnlyList<DrawItem> EvaluateFrame(int frame, bool includeReference = false, bool ignoreSolo = false, float subFrame = 0f)
    {
        SyncTimeMap();
        RefreshDepth(); // push the live stack into the layers — the graph might have been restructured since the last evaluation
        return Engine.Evaluate(DisplayNode, frame, (includeReference ? EvaluationFlags.IncludeReference : EvaluationFlags.None)
            | (ignoreSolo ? EvaluationFlags.IgnoreSolo : EvaluationFlags.None), subFrame).Data as DrawItem[] ?? [];
    }

    /// <summary>Evaluates one node's own rendering at <paramref name="frame"/> (clamped to the project's frames), ignoring solo: the selected-node preview.
    /// Returns nothing for a node that is gone or yields no draw items.</summary>
    public DrawItem[] EvaluateNode(NodeId node, int frame)
    {
        if (!Graph.IsAlive(node)) return [];
        SyncTimeMap();
        RefreshDepth();
        var data = Engine.Evaluate(node,
            Math.Clamp(frame, 0, Math.Max(FrameCount - 1, 0)), EvaluationFlags.IgnoreSolo).Data;
        // A node's data may be a whole draw list or a single item; both come back as an array.
        return data is DrawItem[] items ? items : (data is DrawItem item ? [item] : []);
    }

    /// <summary>Whether any layer is soloed.</summary>
    public bool SoloActive
    {
        get
        {
            foreach (var layer in _layers)
                if (layer.IsSolo) return true;
            return false;
        }
    }

    /// <summary>Whether the layer's node still reaches the Display. The answer comes from one set of connected layers, rebuilt once per graph version.</summary>
    public bool IsLayerConnected(Layer layer)
    {
        // The set is rebuilt only after the graph version moves, so repeated per-layer queries
        // between edits cost one lookup each.
        if (_connected is null || _connectedVersion != Graph.Version)
        {
            _connected = [];
            foreach (var candidate in _layers)
                if (Graph.IsAlive(candidate.Node) && Graph.Reaches(candidate.Node, DisplayNode)) _connected.Add(candidate);
            _connectedVersion = Graph.Version;
        }
        return _connected.Contains(layer);
    }

    /// <summary>Wires the layer's node into the composite at <paramref name="index"/>.</summary>
    private void ConnectLayerNode(Layer layer, int index) => Graph.TryConnect(layer.Node, 0, CompositeNode, 0, index);

    /// <summary>Removes the layer's node from the graph, dissolving its deformer first, and returns the node's banked state (cables and their port order) for the undo.</summary>
    private NodeSnapshot DetachLayerNode(Layer layer)
    {
        // The deformer is dissolved while the layer's node is still in the graph.
        if (!layer.DeformerNode.IsNone && Graph.IsAlive(layer.DeformerNode)) DissolveDeformer(layer);
        layer.LeaveGraph();
        _layersByNode.Remove(layer.Node.Index);
        Graph.Remove(layer.Node, out var snapshot);
        return snapshot;
    }

    /// <summary>The inverse of <see cref="DetachLayerNode"/>: restores the banked node, or falls back to a fresh attach wired at the layer's stack index when the
    /// snapshot can't be restored; either way the layer's deformer is reconciled.</summary>
    private void ReattachLayerNode(Layer layer, NodeSnapshot? snapshot)
    {
        // A successful restore reuses the banked id, so the map entry goes under the snapshot's
        // index.
        if (snapshot is not null && Graph.Restore(snapshot))
        {
            _layersByNode[snapshot.Id.Index] = layer;
            ReconcileDeformer(layer);
            return;
        }
        AttachNewNode(layer);
        // The fresh node is wired at the layer's list index, so its composite place follows the
        // stack order.
        ConnectLayerNode(layer, _layers.IndexOf(layer));
        ReconcileDeformer(layer);
    }

    internal bool OrderSyncSuspended { get; set; }

    /// <summary>Moves the <paramref name="layer"/>'s row to new zero-based <paramref name="newIndex"/> (0 = bottom of the stack) — the timeline's stacking drag, and the Move up/down
    /// commands. Returns false when the move changed nothing.</summary>
    public bool MoveLayer(Layer layer, int newIndex)
    {
        int oldIndex = _layers.IndexOf(layer);
        // Clamp before comparing, so nudging past either end turns into "no change" and returns
        // false instead of indexing out of range.
        newIndex = Math.Clamp(newIndex, 0, _layers.Count - 1);
        if (oldIndex < 0 || oldIndex == newIndex) return false;
        // Both orders are copied so the reorder step can reapply either one by array, independent
        // of the live list.
        var before = _layers.ToArray();
        _layers.RemoveAt(oldIndex);
        _layers.Insert(newIndex, layer);
        var after = _layers.ToArray();
        ApplyLayerOrder(after);
        History.Record(new ReorderStep(this, before, after));
        return true;
    }

    /// <summary>Applies an order: the layer list, any orchestrators, and the structure signal.</summary>
    private void ApplyLayerOrder(Layer[] order)
    {
        _layers.Clear();
        _layers.AddRange(order);
        ReorderOrchestrators(order);
        StructureChanged?.Invoke();
    }

    /// <summary>Drops <paramref name="moving"/> onto the target's edge: <paramref name="above"/> puts it directly above <paramref name="target"/>, else directly below.</summary>
    public bool DropLayer(Layer moving, Layer target, bool above)
    {
        if (ReferenceEquals(moving, target) || !_layers.Contains(moving) || !_layers.Contains(target)) return false;
        // Worked example with stack [A,B,C,D]: dropping A (index 0) onto C (index 2) gives toIndex
        // 1, because removing A first shifts C down one. "Above" then inserts at 2, giving
        // [B,C,A,D], and "below" inserts at 1, giving [B,A,C,D].
        int toIndex = _layers.IndexOf(target) - (_layers.IndexOf(moving) < _layers.IndexOf(target) ? 1 : 0);
        return MoveLayer(moving, above ? toIndex + 1 : toIndex);
    }

    /// <summary>Steps the <paramref name="layer"/> <paramref name="steps"/> rows up (+) or down (−), clamping at the stack's ends (false when the move changed nothing).</summary>
    public bool NudgeLayer(Layer layer, int steps) => MoveLayer(layer, _layers.IndexOf(layer) + steps);

    /// <summary>Moves the <paramref name="layer"/> to the top of the stack — the timeline's "Bring to the Front".</summary>
    public bool BringToFront(Layer layer) => MoveLayer(layer, _layers.Count - 1);

    /// <summary>Moves the <paramref name="layer"/> to the bottom of the stack — "Send to the Back".</summary>
    public bool SendToBack(Layer layer) => MoveLayer(layer, 0);

    /// <summary>The list-view badge: 1-based depth of the <paramref name="layer"/> from the top, and the total layer count.</summary>
    public (int Depth, int Count) DepthOf(Layer layer) => (_layers.Count - _layers.IndexOf(layer), _layers.Count);

    /// <summary>Finds the layer driving a node, or null for a node with no layer behind it.</summary>
    public Layer? FindLayer(NodeId id) => Graph.IsAlive(id) && _layersByNode.TryGetValue(id.Index, out var layer) && layer.Node == id ? layer : null;

    /// <summary>Renames <paramref name="id"/>, layer or not: a layer's name is set through the layer, which records its own history step; any other node is renamed
    /// in the graph with one history step.</summary>
    public bool RenameNode(NodeId id, string name)
    {
        if (!Graph.IsAlive(id)) return false;
        // The layer records its own rename step; recording another here would make one undo take
        // two presses.
        if (FindLayer(id) is { } layer) { layer.Name = name; return true; }
        string old = Graph.NameOf(id);
        // An unchanged name still counts as success but banks no step.
        if (old == name) return true;
        Graph.SetName(id, name);
        History.Record(new NodeRenameStep(this, id, old, name));
        return true;
    }

    /// <summary>Repositions nodes for the node editor's drags, one history step per gesture (banks nothing when nothing moved); positions are placement-only — no re-evaluation.</summary>
    public void MoveNodes(IReadOnlyList<(NodeId Id, float X, float Y)> after)
    {
        var before = new List<(NodeId, float, float)>(after.Count);
        bool changed = false;
        foreach (var (id, x, y) in after)
        {
            if (!Graph.IsAlive(id)) continue;
            var (bx, by) = Graph.PositionOf(id);
            before.Add((id, bx, by));
            // A node that was never placed counts as moved even at the same coordinates, so its
            // first placement can be undone.
            changed |= bx != x || by != y || !Graph.IsPlaced(id);
        }
        if (!changed) return;
        // Dead ids are skipped here just as in the before list, so the two arrays hold the same
        // nodes in the same order.
        var applied = after.Where(node => Graph.IsAlive(node.Id)).ToArray();
        foreach (var (id, x, y) in applied) Graph.SetPosition(id, x, y);
        History.Record(new MoveNodesStep(this, before.ToArray(), applied));
    }

    /// <summary>Rearranges the node editor's layout; <paramref name="all"/> moves every node, else only the loose ones (the "Tidy up" button). Records one step when something moved.</summary>
    public void AutoArrangeNodes(bool all)
    {
        // The ids are captured before arranging, so both position lists describe the same nodes in
        // the same order.
        var before = new NodeId[Graph.NodeCount];
        int count = Graph.CopyNodes(before);
        var beforePositions = new List<(NodeId, float, float)>(count);
        for (int i = 0; i < count; i++) { var (x, y) = Graph.PositionOf(before[i]); beforePositions.Add((before[i], x, y)); }
        NodeLayout.Arrange(Graph, all);
        var after = new List<(NodeId, float, float)>(count);
        for (int i = 0; i < count; i++) { var (x, y) = Graph.PositionOf(before[i]); after.Add((before[i], x, y)); }
        if (!beforePositions.SequenceEqual(after)) History.Record(new MoveNodesStep(this, [.. beforePositions], [.. after]));
    }

    /// <summary>Wires a node's output port to another node's input port. When the input is occupied and <paramref name="replace"/> is set, the cables already on it are
    /// disconnected first, all in one history group. <paramref name="position"/> is the cable's place in the destination port's order (<c>-1</c> appends).</summary>
    public ConnectResult ConnectNodes(NodeId from, int fromPort, NodeId to, int toPort, bool replace = true, int position = -1)
    {
        var result = Graph.CanConnect(from, fromPort, to, toPort);
        if (result is ConnectResult.Occupied && replace)
        {
            using var group = History.Group();
            // Edges is copied because each disconnect changes it during the loop.
            foreach (var edge in Graph.Edges.ToArray().Where(e => e.To == to && e.ToPort == toPort))
                DisconnectNodes(edge.From, edge.FromPort, to, toPort);
            // The recursive call passes replace: false, so it can't loop, and it stays inside the
            // group, so the disconnects and the new cable undo together.
            return ConnectNodes(from, fromPort, to, toPort, replace: false, position);
        }
        if (result is not ConnectResult.Ok) return result;
        var connect = Graph.TryConnect(from, fromPort, to, toPort, position);
        // The position is read after connecting, so undo and redo reinsert the cable at the same
        // place in the port's order.
        if (connect is ConnectResult.Ok) History.Record(new CableStep(this, new Edge(from, fromPort, to, toPort), PositionOfCable(new Edge(from, fromPort, to, toPort)), connected: true));
        return connect;
    }

    /// <summary>Dissolves a specific node-editor edge between a source node and a node's port, with one history step. Returns false when the edge was wrong or gone.</summary>
    public bool DisconnectNodes(NodeId from, int fromPort, NodeId to, int toPort)
    {
        var edge = new Edge(from, fromPort, to, toPort);
        // Read before disconnecting; once the edge is gone the scan returns -1.
        int position = PositionOfCable(edge);
        if (!Graph.Disconnect(from, fromPort, to, toPort)) return false;
        History.Record(new CableStep(this, edge, position, connected: false));
        return true;
    }

    /// <summary>The <paramref name="edge"/>'s place among its destination port's cables, scanning <see cref="Graph"/><c>.Edges</c> directly. -1 if the edge is not there.</summary>
    private int PositionOfCable(Edge edge)
    {
        int n = 0;
        foreach (var other in Graph.Edges)
        {
            if (other == edge) return n;
            // Only cables into the same port are counted. Example: cables X, Y, Z into port 0 of
            // one node give Z position 2.
            if (other.To == edge.To && other.ToPort == edge.ToPort) n++;
        }
        return -1;
    }

    /// <summary>
    /// Adds a new graph node at a position. A drawing layer's node and its placement form one history step, so one undo removes both.
    /// </summary>
    public NodeId AddNode(NodeKind kind, string? name, float x, float y)
    {
        // Display and Deformer nodes aren't added here.
        if (kind is NodeKind.Display or NodeKind.Deformer) return NodeId.None;
        if (kind is NodeKind.Camera) return AddCamera(); // cameras have their own entry
        if (kind is NodeKind.Guide) return AddGuideNode(PerspectiveKind.TwoPoint, name, x, y); // a guide starts as two-point
        using var group = History.Group(); // a seeded layer's node and placement form ONE step
        // AddLayer and MoveNodes both record inside the open group, so one undo removes the layer
        // and its placement.
        if (kind == NodeKind.Drawing) { var layer = AddLayer(name); MoveNodes([(layer.Node, x, y)]); return layer.Node; }
        var id = Graph.Add(kind, name ?? kind.ToString());
        Graph.SetPosition(id, x, y);
        History.Record(new NodeLifeStep(this, id, null, added: true));
        return id;
    }

    /// <summary>
    /// Adds a raster layer's node at a position. The layer and its placement are ONE history step — the same reasoning as <see cref="AddNode"/>'s Drawing path.
    /// </summary>
    public Layer AddRasterNode(string? name, float x, float y)
    {
        using var group = History.Group();
        var layer = AddRasterLayer(name);
        MoveNodes([(layer.Node, x, y)]);
        return layer;
    }

    /// <summary>Adds a colour-fill card as ONE history step — see <see cref="AddRasterNode"/> for the why.</summary>
    public Layer AddColorCardNode(string? name, uint argb, float x, float y)
    {
        using var group = History.Group();
        var layer = AddColorCard(name, argb);
        MoveNodes([(layer.Node, x, y)]);
        return layer;
    }

    /// <summary>
    /// Removes <paramref name="id"/> from the graph. A layer's node goes through <see cref="RemoveLayer"/>; deformers, cameras, masks, effects and orchestrators
    /// have their own removals; any other node is removed with its exact pre-state banked for undo. The composite and Display can't go.
    /// </summary>
    public bool RemoveNode(NodeId id)
    {
        // The composite and Display nodes are permanent anchors of the graph.
        if (!Graph.IsAlive(id) || id == CompositeNode || id == DisplayNode) return false;
        if (FindLayer(id) is { } layer) return RemoveLayer(layer);
        if (Graph.KindOf(id) == NodeKind.Deformer) return RemoveDeformerNode(id);
        if (CameraNumber(id) > 0) return RemoveCamera(id);
        if (IsMask(id)) return DissolveMask(id);
        if (IsEffect(id)) return DissolveEffect(id);
        if (IsOrchestrator(id)) return DissolveOrchestrator(id);
        Graph.Remove(id, out var snapshot);
        History.Record(new NodeLifeStep(this, id, snapshot, added: false));
        return true;
    }

    /// <summary>
    /// Whether a node's lamp/eye reads "on": Visible for most kinds; for a deformer, mask, or effect the lamp means "enabled", so the lit state is the absence of Disabled.
    /// </summary>
    public bool IsNodeOn(NodeId id)
    {
        if (!Graph.IsAlive(id)) return false;
        var kind = Graph.KindOf(id);
        return kind is NodeKind.Deformer or NodeKind.Mask or NodeKind.Effect ? !Graph.HasFlag(id, NodeFlags.Disabled) : Graph.HasFlag(id, NodeFlags.Visible);
    }

    /// <summary>
    /// Sets an eye/lock flag. On a layer's node the visible and locked flags go through the <see cref="Layer"/> property, which records its own history step; any other
    /// flag or node is written to the graph with one history step. For a deformer, mask, or effect, Visible is stored as the inverted Disabled flag.
    /// </summary>
    public void SetNodeFlag(NodeId id, NodeFlags flag, bool on)
    {
        if (!Graph.IsAlive(id)) return;
        // The swap to the inverted Disabled flag happens before the no-change check, so that check
        // compares the flag that is actually stored.
        if (flag == NodeFlags.Visible && Graph.KindOf(id) is NodeKind.Deformer or NodeKind.Mask or NodeKind.Effect)
        {
            flag = NodeFlags.Disabled;
            on = !on;
        }
        if (Graph.HasFlag(id, flag) == on) return; // already that way — no phantom step to undo
        // On a layer only Visible and Locked go through the layer; any other flag falls through to
        // the graph write below.
        if (FindLayer(id) is { } layer && flag is NodeFlags.Visible or NodeFlags.Locked)
        {
            if (flag == NodeFlags.Visible) layer.IsVisible = on;
            else layer.IsLocked = on;
            return;
        }
        var before = Graph.FlagsOf(id);
        Graph.SetFlag(id, flag, on);
        // The colour is passed unchanged on both sides, so this step restores flags only.
        History.Record(new NodeStateStep(this, id, before, Graph.FlagsOf(id), Graph.ColorOf(id), Graph.ColorOf(id)));
    }

    /// <summary>Sets a node's display chip colour, banking one history step (lets any kind be colour-coded, not just the seeded drawing layers).</summary>
    public void SetNodeColor(NodeId id, uint color)
    {
        if (!Graph.IsAlive(id) || Graph.ColorOf(id) == color) return;
        var before = Graph.ColorOf(id);
        Graph.SetColor(id, color);
        History.Record(new NodeStateStep(this, id, Graph.FlagsOf(id), Graph.FlagsOf(id), before, color));
    }
}
