using AppAnimation2d.Core.Nodes;
using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>The node editor's organisation tools: group boxes (backdrops) and cable bends — placement-only, no re-evaluation — each change recorded as one history step.</summary>
public sealed partial class AnimationProject
{
    /// <summary>The store: backdrops and bends together. Read-only — every change goes through the methods below.</summary>
    public GraphNotes Notes => _notes;
    /// <summary>
    /// The notes are swapped in with no history step and no change signal.
    /// </summary>
    internal void AdoptNotes(GraphNotes notes) => _notes = notes;

    // ---- backdrops (group boxes) -----------------------------------------------------------

    /// <summary>Adds a backdrop at graph-doc position (<paramref name="x"/>,<paramref name="y"/>) with the given size, tint, and title — one history step. Returns its id.</summary>
    public int AddBackdrop(NodeId scope, float x, float y, float width, float height, string title, uint color)
    {
        int id = _notes.NextId;
        // Backdrops are never smaller than 120 by 70, whatever size is asked for.
        WriteNotes(_notes.With(new Backdrop(id, scope, x, y, Math.Max(120f, width), Math.Max(70f, height), color, title, "")));
        return id;
    }

    /// <summary>Edits a backdrop through its fields, keeping its minimum size. <paramref name="coalesce"/> groups the adjust gestures that edit in place.</summary>
    public void EditBackdrop(int id, Func<Backdrop, Backdrop> change, string? coalesce = null)
    {
        var before = _notes.Find(id);
        if (before is null) return;
        var after = change(before);
        // The minimum is re-applied after the caller's change, so no edit can shrink a backdrop
        // below 120 by 70. An edit that only hit the clamp compares equal and banks nothing.
        after = after with { Width = Math.Max(120f, after.Width), Height = Math.Max(70f, after.Height) };
        if (after != before) WriteNotes(_notes.With(after), coalesce);
    }

    public void RemoveBackdrop(int id)
    {
        if (_notes.Find(id) is not null) WriteNotes(_notes.Without(id));
    }

    // ---- cable bends (inflection points) ---------------------------------------------------

    /// <summary>Inserts a bend handle at <paramref name="index"/> in the (possibly bend-less) cable — "Add inflection point" on a cable's menu.</summary>
    public void AddBend(Edge edge, int index, Vector2 point)
    {
        var points = _notes.BendsOf(edge).ToList();
        // An out-of-range index is clamped. Example: with 2 bends, index 5 appends at 2 and index
        // -3 inserts at 0.
        points.Insert(Math.Clamp(index, 0, points.Count), point);
        WriteNotes(_notes.WithBends(edge, points.ToArray()));
    }

    /// <summary>Drags one handle — a coalescing group, so a drag is one history step.</summary>
    public void MoveBend(Edge edge, int index, Vector2 point)
    {
        // Copied so the write doesn't alter the array read from the current notes, which the
        // history step keeps as the previous state.
        var points = (Vector2[])_notes.BendsOf(edge).Clone();
        // The unsigned compare rejects negative and too-large indices in one test; an unchanged
        // point banks no step.
        if ((uint)index >= (uint)points.Length || points[index] == point) return;
        points[index] = point;
        WriteNotes(_notes.WithBends(edge, points), coalesce: "bend");
    }

    public void RemoveBend(Edge edge, int index)
    {
        var points = _notes.BendsOf(edge).ToList();
        if ((uint)index >= (uint)points.Count) return;
        points.RemoveAt(index);
        WriteNotes(_notes.WithBends(edge, points.ToArray()));
    }

    /// <summary>One choke point: swap the notes struct, bank one history step (banking nothing when nothing changed), and raise the change signal.</summary>
    private void WriteNotes(GraphNotes next, string? coalesce = null)
    {
        // Equal notes mean no history step and no change signal.
        if (next == _notes) return;
        var previous = _notes;
        _notes = next;
        History.Record(new NotesStep(this, previous, next, coalesce));
        Changed?.Invoke();
    }

    /// <summary>Scales the whole graph picture — every placed node's position, backdrop rect, and cable bend point — by sx/sy, in one history group. No-op at 1,1
    /// or for a non-positive factor.</summary>
    public void ScaleGraph(float sx, float sy)
    {
        // Non-positive factors would collapse or mirror the layout; 1,1 would bank an empty step.
        if (sx <= 0 || sy <= 0 || (sx == 1 && sy == 1)) return;
        var ids = new NodeId[Graph.NodeCount];
        int n = Graph.CopyNodes(ids);
        var before = new List<(NodeId, float, float)>(n);
        for (int i = 0; i < n; i++)
        {
            // Only placed nodes are scaled, so unplaced ones are never handed to MoveNodes.
            if (!Graph.IsPlaced(ids[i])) continue;
            var (x, y) = Graph.PositionOf(ids[i]);
            before.Add((ids[i], x * sx, y * sy));
        }
        var scale = new Vector2(sx, sy);
        var scaledBackdrops = Array.ConvertAll(_notes.Backdrops, b => b with
        {
            X = b.X * sx, Y = b.Y * sy,
            Width = Math.Max(120f, b.Width * sx), Height = Math.Max(70f, b.Height * sy),
        });
        var scaledBends = Array.ConvertAll(_notes.Bends, b => b with { Points = Array.ConvertAll(b.Points, p => p * scale) });
        // The node moves and the notes rewrite undo as one step.
        using var room = History.Group();
        if (before.Count > 0) MoveNodes(before);
        if (scaledBackdrops.Length != 0 || scaledBends.Length != 0) WriteNotes(new GraphNotes(scaledBackdrops, scaledBends));
    }

    // ---- masking a group with a shape layer ------------------------------------------------

    /// <summary>The layers whose nodes sit under the group <paramref name="group"/> in the graph; empty when it is not a group.</summary>
    public List<Layer> LayersInGroup(NodeId group)
    {
        var inside = new List<Layer>();
        if (!IsGroup(group)) return inside;
        foreach (var layer in _layers)
            if (Graph.IsAncestor(group, layer.Node)) inside.Add(layer);
        return inside;
    }

    /// <summary>Whether <paramref name="group"/> is already a masking group (holds a mask layer).</summary>
    public bool IsGroupMasked(NodeId group) => GroupMasksOf(group).Count > 0;

    /// <summary>"Mask with This Layer": wires the composite entries of the group's connected sub-layers (colour cards aside) through a new mask node, with
    /// <paramref name="matte"/>'s output as its shape, in place of their composite cables, then restores the stacking — all in one history group. Returns the number
    /// of sub-layers re-routed — 0 when the matte is not a project layer or is one of the group's own, when none of them is wired into the composite, or when the
    /// group is already masked by it.</summary>
    public int MaskGroupWith(NodeId group, Layer matte, string? name = null)
    {
        var inside = LayersInGroup(group);
        // The matte must be a project layer outside the group.
        if (!_layers.Contains(matte) || inside.Contains(matte)) return 0;
        var connectedLayers = inside.FindAll(layer => !layer.IsColorCard && IsLayerConnected(layer));
        var chainEnds = new List<NodeId>();
        foreach (var layer in connectedLayers)
        {
            var entry = CompositeEntryOf(layer);
            // Layers can share a composite entry, so each entry is listed once, and only when it
            // actually sits in the composite.
            if (!chainEnds.Contains(entry) && CompositePosition(entry) >= 0) chainEnds.Add(entry);
        }
        if (chainEnds.Count == 0 || GroupMasksOf(group).Exists(mask => MatteLayersOf(mask).Contains(matte))) return 0;
        var before = _layers.ToArray();
        using var room = History.Group();
        // The mask is placed one column to the right of the last chain end.
        var (mx, my) = Graph.PositionOf(chainEnds[^1]);
        var mask = AddNode(NodeKind.Mask, name, mx + NodeLayout.NodeWidth + NodeLayout.ColumnGap, my);
        // Port 1 of the mask takes the shape; port 0 takes the masked content.
        ConnectNodes(OutputNodeOf(matte), 0, mask, 1, replace: false, position: -1);
        // Wired at the first chain end's composite position while that cable still exists;
        // RestoreStacking then settles the final order.
        ConnectNodes(mask, 0, CompositeNode, 0, replace: false, position: CompositePosition(chainEnds[0]));
        foreach (var end in chainEnds)
        {
            ConnectNodes(end, 0, mask, 0, replace: false, position: -1);
            // Each end feeds the mask before its direct composite cable is dropped.
            DisconnectNodes(end, 0, CompositeNode, 0);
        }
        RestoreStacking(before);
        // The count is of layers re-routed, not chain ends, so layers sharing an entry each count.
        return connectedLayers.Count;
    }

    /// <summary>Undoes the masking of <paramref name="group"/>: unwraps each of its mask nodes and restores the stacking, in one history group. Returns the number
    /// of mask nodes unwrapped.</summary>
    public int UnmaskGroup(NodeId group)
    {
        var masks = GroupMasksOf(group);
        if (masks.Count == 0) return 0;
        var before = _layers.ToArray();
        using var room = History.Group();
        foreach (var maskNode in masks) UnwrapMask(maskNode);
        RestoreStacking(before);
        return masks.Count;
    }

    /// <summary>The mask nodes on the wrapper chains of <paramref name="group"/>'s layers whose matte is a layer outside the group.</summary>
    private List<NodeId> GroupMasksOf(NodeId group)
    {
        // Layers in one group can share chain nodes, so a mask is added only once.
        var masks = new List<NodeId>();
        var inside = LayersInGroup(group);
        foreach (var layer in inside)
            foreach (var node in WrapperChainOf(layer))
                if (IsMask(node) && !masks.Contains(node)
                    && MatteLayersOf(node).Any(shape => !inside.Contains(shape))) // the matte comes from outside the group, as MaskGroupWith wires it
                    masks.Add(node);
        return masks;
    }
}
