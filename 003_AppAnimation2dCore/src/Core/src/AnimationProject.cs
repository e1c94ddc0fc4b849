using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

/// <summary>The editor's project.</summary>
public sealed partial class AnimationProject
{
    /// <summary>
    /// Every source wired into the mask's port 0 is rewired past it before the mask is removed, so
    /// the chain stays unbroken.
    /// </summary>
    private void UnwrapMask(NodeId mask)
    {
        var sources = new List<NodeId>();
        foreach (var edge in Graph.Edges)
            if (edge.To == mask && edge.ToPort == 0) sources.Add(edge.From);
        var next = NextWrapper(mask);
        var position = CompositePosition(mask);
        foreach (var from in sources)
        {
            // With no wrapper beyond, sources land on the composite at consecutive slots from the
            // mask's own slot. A negative slot passes -1 each time.
            if (next.IsNone)
                ConnectNodes(from, 0, CompositeNode, 0, position: position >= 0 ? position++ : -1);
            else
                ConnectNodes(from, 0, next, 0);
        }

        // The removed state goes into the recorded step so undo can bring the mask back.
        Graph.Remove(mask, out var step);
        History.Record(new NodeLifeStep(this, mask, step, false));
    }

    private bool IsGroup(NodeId node) =>
        Graph.IsAlive(node) && Graph.KindOf(node) == NodeKind.Group;

    /// <summary>How many groups enclose <paramref name="group"/>, itself included.</summary>
    public int GroupLevel(NodeId group)
    {
        int levels = 0;
        // A dead or missing parent ends the walk. A top-level group counts 1 and None counts 0.
        for (var walk = group; !walk.IsNone && Graph.IsAlive(walk); walk = Graph.ParentOf(walk))
            levels++;
        return levels;
    }

    /// <summary>How deep <paramref name="node"/> reaches its own children, itself counted.</summary>
    public int NestedLevels(NodeId node)
    {
        // Plain nodes add no depth, and an empty group counts 1.
        if (!Graph.IsAlive(node) || Graph.KindOf(node) != NodeKind.Group) return 0;
        int deepest = 0;
        NodeId[] children = new NodeId[Graph.NodeCount];
        // Math.Min keeps a reported count larger than the buffer from overrunning it.
        int count = Math.Min(Graph.ChildrenOf(node, children), children.Length);
        for (int i = 0; i < count; i++) deepest = Math.Max(deepest, NestedLevels(children[i]));
        return 1 + deepest;
    }

    /// <summary>Whether every node would still stand within <see cref="MaxGroupDepth"/> groups.</summary>
    public bool FitsInGroup(IEnumerable<NodeId> nodes, NodeId group)
    {
        int level = GroupLevel(group);
        foreach (var node in nodes)
            if (level + NestedLevels(node) > MaxGroupDepth) return false;
        return true;
    }

    /// <summary>Move nodes into a group, or out to the canvas with <see cref="NodeId.None"/>.</summary>
    public bool MoveToGroup(IReadOnlyList<NodeId> nodes, NodeId group)
    {
        // None is let through, meaning the canvas.
        if (!group.IsNone && (!Graph.IsAlive(group) || Graph.KindOf(group) != NodeKind.Group))
            return false;

        var moving = nodes
            .Where(id => Graph.IsAlive(id) && id != CompositeNode && id != DisplayNode
                 && Graph.ParentOf(id) != group)
            .ToList();
        // Skip members an ancestor in the selection carries along.
        moving = moving
            .Where(id => !moving.Any(other => Graph.IsAncestor(other, id))).ToList();
        if (moving.Count == 0) return false;

        // A group may not go into itself or one of its own descendants, which would make a parent
        // loop.
        if (moving.Any(id => id == group || Graph.IsAncestor(id, group))) return false;
        if (!FitsInGroup(moving, group)) return false;

        // All reparenting is one undo step.
        using (History.Group())
            foreach (var id in moving)
                SetParentRecorded(id, group);

        StructureChanged?.Invoke();
        return true;
    }

    /// <summary>What each group tuck is, the way the chunk layouts read them.</summary>
    internal IReadOnlyDictionary<NodeId, GroupPush[]> Pushes => _pushes;

    internal void AdoptPushes(Dictionary<NodeId, GroupPush[]> pushes) => _pushes = pushes;

    /// <summary>A group's box, laid out from its members, or null when it has none.</summary>
    public (float x0, float y0, float x1, float y1)? FrameOf(NodeId group)
    {
        NodeId[] children = new NodeId[Graph.NodeCount];
        int count = Math.Min(Graph.ChildrenOf(group, children), children.Length);
        if (count == 0) return null;
        // Only direct members are measured. An open member group reports its own padded frame
        // through BoxOf.
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        for (int i = 0; i < count; i++)
        {
            var (ax, ay, bx, by) = BoxOf(children[i]);
            x0 = MathF.Min(x0, ax); y0 = MathF.Min(y0, ay);
            x1 = MathF.Max(x1, bx); y1 = MathF.Max(y1, by);
        }
        // The header sits above the members and padding surrounds the other three sides.
        return (x0 - NodeLayout.GroupPad, y0 - NodeLayout.GroupHeader,
                x1 + NodeLayout.GroupPad, y1 + NodeLayout.GroupPad);
    }

    /// <summary>
    /// The moves that tuck the siblings an opened group's frame covers clear of it,
    /// off its right edge or else below it, each with its descendants.
    /// </summary>
    private List<GroupPush> PushesFor(NodeId group)
    {
        var plan = new List<GroupPush>();
        var frame = FrameOf(group);
        if (frame is not { } f) return plan;
        var (gx, gy) = Graph.PositionOf(group);
        // How far the open frame reaches past the folded node, plus a margin.
        float gap = f.x1 - (gx + NodeLayout.NodeWidth) + PushGap;
        // For example, if the folded node's right edge is at 260 and the frame's is at 400, the
        // siblings move 140 plus PushGap. A frame that reaches no further than the folded node
        // gives no push that way.
        float down = f.y1 - (gy + NodeLayout.NodeHeight) + PushGap;
        NodeId[] siblings = new NodeId[Graph.NodeCount];
        int count = Math.Min(Graph.ChildrenOf(Graph.ParentOf(group), siblings), siblings.Length);
        for (int i = 0; i < count; i++)
        {
            var sibling = siblings[i];
            if (sibling == group) continue;
            // The whole sibling group moves as one, so its extent stands in for the node.
            var (x0, y0, x1, y1) = BoxOf(sibling);
            // Tucked off the right edge when clear of it, else off the bottom.
            bool aside = x0 >= gx + NodeLayout.NodeWidth - 1 && y0 < f.y1 + PushGap && y1 > f.y0;
            bool under = !aside && y0 >= gy + NodeLayout.NodeHeight - 1 && x0 < f.x1 && x1 > f.x0;
            float push_x, push_y;
            if (aside && gap > 0) { push_x = gap; push_y = 0; }
            else if (under && down > 0) { push_x = 0; push_y = down; }
            else continue;
            // Descendants move by the same amount so a member group keeps its contents in place.
            NodeId[] moved = [sibling, .. DescendantsOf(sibling)];
            foreach (var id in moved)
            {
                var (mx, my) = Graph.PositionOf(id);
                // Both the offset and the landing spot are kept, so the tuck can be checked and
                // reversed later.
                plan.Add(new GroupPush(id, push_x, push_y, mx + push_x, my + push_y));
            }
        }
        return plan;
    }

    /// <summary>The bounds a node occupies on the canvas.</summary>
    private (float x0, float y0, float x1, float y1) BoxOf(NodeId id)
    {
        // A collapsed or empty group takes up only a node's box.
        if (Graph.KindOf(id) == NodeKind.Group && !Graph.HasFlag(id, NodeFlags.Collapsed) &&
            FrameOf(id) is { } frame)
            return frame;
        var (x, y) = Graph.PositionOf(id);
        return (x, y, x + NodeLayout.NodeWidth, y + NodeLayout.NodeHeight);
    }

    /// <summary>Tuck a just-opened group clear of the siblings its frame covers.</summary>
    private void PushAside(NodeId group)
    {
        var plan = PushesFor(group);
        if (plan.Count == 0) return;
        MoveNodes(plan.ConvertAll(p => (p.Node, p.X, p.Y)));
        WritePushes(group, plan.ToArray());
    }

    /// <summary>Put back whatever a group's opening tucked aside.</summary>
    private void PullBack(NodeId group)
    {
        if (!_pushes.TryGetValue(group, out var plan)) return;
        var moves = new List<(NodeId, float, float)>();
        foreach (var push in plan)
        {
            // Nodes deleted since the tuck are skipped.
            if (!Graph.IsAlive(push.Node)) continue;
            var (x, y) = Graph.PositionOf(push.Node);
            // Only nodes still where the tuck left them - a hand that moved one
            // wanted it elsewhere.
            if (MathF.Abs(x - push.X) < 0.5f && MathF.Abs(y - push.Y) < 0.5f)
                moves.Add((push.Node, x - push.Dx, y - push.Dy));
        }
        if (moves.Count > 0) MoveNodes(moves);
        // The plan is forgotten even when nothing moved back.
        WritePushes(group, null);
    }

    /// <summary>Record a tuck plan - <c>null</c> forgetting it.</summary>
    private void WritePushes(NodeId group, GroupPush[]? pushes)
    {
        var before = _pushes;
        // The old dictionary is never mutated, so the snapshot held by the history step stays
        // valid for undo.
        var next = new Dictionary<NodeId, GroupPush[]>(_pushes);
        if (pushes is null) next.Remove(group);
        else next[group] = pushes;
        _pushes = next;
        History.Record(new PushStep(this, before, next));
    }

    /// <summary>Pack the chosen nodes into a new group, which takes their place.</summary>
    public NodeId GroupNodes(IReadOnlyList<NodeId> nodes, string? name = null)
    {
        var members = nodes.Where(id => Graph.IsAlive(id) && id != CompositeNode && id != DisplayNode)
            .Distinct().ToList();
        // A member whose ancestor is also chosen travels with that ancestor.
        members = members.Where(id => !members.Any(other => Graph.IsAncestor(other, id))).ToList();
        if (members.Count == 0) return NodeId.None;

        // Members must share one parent - a group never spans levels.
        var parent = Graph.ParentOf(members[0]);
        if (members.Any(id => Graph.ParentOf(id) != parent)) return NodeId.None;
        // Parent level, plus the new group, plus the deepest member. For example, a parent at
        // level 1 with a member nesting 2 deep makes 4.
        if (GroupLevel(parent) + 1 + members.Max(NestedLevels) > MaxGroupDepth) return NodeId.None;

        using var step = History.Group();
        // The new group takes the top-left corner of its members.
        var (left, top) = TopLeft(members);
        var group = Graph.Add(NodeKind.Group, name ?? "Group");
        Graph.SetPosition(group, left, top);
        History.Record(new NodeLifeStep(this, group, null, true));
        // seat it before its members move, so the descendant rule holds throughout
        if (!parent.IsNone) SetParentRecorded(group, parent);
        foreach (var id in members) SetParentRecorded(id, group);
        // It starts folded, so nothing needs to be pushed aside.
        SetNodeFlag(group, NodeFlags.Collapsed, true);
        return group;
    }

    /// <summary>Take a group apart, its members standing where it was.</summary>
    public bool UngroupNode(NodeId group)
    {
        if (!Graph.IsAlive(group) || Graph.KindOf(group) != NodeKind.Group) return false;
        using var step = History.Group();
        var enclosing = Graph.ParentOf(group);
        NodeId[] children = new NodeId[Graph.NodeCount];
        int count = Math.Min(Graph.ChildrenOf(group, children), children.Length);
        // Members keep their positions and move up to the enclosing level, leaving the group empty
        // before it is removed.
        for (int i = 0; i < count; i++)
            SetParentRecorded(children[i], enclosing);
        RemoveNode(group);
        return true;
    }

    /// <summary>Fold a group to its header or open it back out again.</summary>
    public void SetGroupCollapsed(NodeId group, bool collapsed)
    {
        if (!Graph.IsAlive(group) || Graph.KindOf(group) != NodeKind.Group ||
            Graph.HasFlag(group, NodeFlags.Collapsed) == collapsed) return;
        using var step = History.Group();
        if (collapsed)
        {
            // Tucked siblings are returned before folding, while the plan is still stored.
            PullBack(group);
            NodeId[] children = new NodeId[Graph.NodeCount];
            int count = Math.Min(Graph.ChildrenOf(group, children), children.Length);
            if (count > 0)
            {
                // This undoes FrameOf's offsets, so the folded node sits where the frame's corner
                // was.
                var (left, top) = TopLeft([.. children[..count]]);
                // park the folded node at the corner the open frame had
                MoveNodes([(group,
                    left - NodeLayout.GroupPad, top - NodeLayout.GroupHeader)]);
            }
        }
        SetNodeFlag(group, NodeFlags.Collapsed, collapsed);
        // Siblings are tucked aside only when the group opens.
        if (!collapsed) PushAside(group);
    }

    /// <summary>Hide a group and every node inside it together, or bring them all back.</summary>
    public void SetGroupVisible(NodeId group, bool visible)
    {
        if (!Graph.IsAlive(group) || Graph.KindOf(group) != NodeKind.Group) return;
        using var step = History.Group();
        SetNodeFlag(group, NodeFlags.Visible, visible);
        // This overrides each member's own visibility, so showing a group also shows members
        // hidden one by one.
        foreach (var id in DescendantsOf(group)) SetNodeFlag(id, NodeFlags.Visible, visible);
    }

    /// <summary>
    /// Gives depth-first pre-order: each child is followed by its own descendants.
    /// </summary>
    public List<NodeId> DescendantsOf(NodeId group)
    {
        var result = new List<NodeId>();
        NodeId[] children = new NodeId[Graph.NodeCount];
        int count = Math.Min(Graph.ChildrenOf(group, children), children.Length);
        for (int i = 0; i < count; i++)
        {
            result.Add(children[i]);
            result.AddRange(DescendantsOf(children[i]));
        }
        return result;
    }
    private (float x, float y) TopLeft(IReadOnlyList<NodeId> nodes)
    {
        // With no nodes both values stay at float.MaxValue.
        float left = float.MaxValue, top = float.MaxValue;
        foreach (var id in nodes)
        {
            var (x, y) = Graph.PositionOf(id);
            left = MathF.Min(left, x);
            top = MathF.Min(top, y);
        }
        return (left, top);
    }

    private bool SetParentRecorded(NodeId id, NodeId parent)
    {
        var before = Graph.ParentOf(id);
        // Being unchanged counts as success and records nothing. A move the graph refuses also
        // records nothing.
        if (before == parent) return true;
        if (!Graph.SetParent(id, parent)) return false;
        History.Record(new NodeParentStep(this, id, before, parent));
        return true;
    }

    internal GuideBank Guides => _guides;

    internal void AdoptGuides(GuideBank bank) => _guides = bank;

    /// <summary>Place a guide node on the graph, with a default guide set for the canvas.</summary>
    public NodeId AddGuideNode(PerspectiveKind kind, string name, float x, float y)
    {
        using var step = History.Group();
        var node = Graph.Add(NodeKind.Guide, name ?? "Guide");
        Graph.SetPosition(node, x, y);
        History.Record(new NodeLifeStep(this, node, null, true));
        // The default guide set is sized to the current canvas.
        WriteGuides(_guides.With(new GuideEntry(node,
            PerspectiveGuide.Default(kind, Canvas.Width, Canvas.Height),
            new PerspectiveLook(true, true, 1f, false, 0.5f, 24, 0xFF3D9BFFu))));
        return node;
    }

    /// <summary>The guide set a node carries - its render-time twin, live.</summary>
    public IPerspectiveHost? GuideHost(NodeId node)
    {
        if (!Graph.IsAlive(node) || Graph.KindOf(node) != NodeKind.Guide) return null;
        return new GuideNodeHost(this, node);
    }

    /// <summary>The guide node a layer's stem is wired to - or none.</summary>
    public NodeId LinkedGuide(Layer layer)
    {
        if (layer is null || !Graph.IsAlive(layer.Node)) return NodeId.None;
        Span<NodeId> sources = stackalloc NodeId[1];
        // Only the first source on the layer's port 1 is looked at.
        if (Graph.InputsOf(layer.Node, 1, sources) <= 0) return NodeId.None;
        return Graph.KindOf(sources[0]) == NodeKind.Guide ? sources[0] : NodeId.None;
    }

    /// <summary>What carries a layer's guides - its guide node, else the canvas's.</summary>
    public IPerspectiveHost PerspectiveHostFor(Layer layer) =>
        GuideHost(LinkedGuide(layer)) ?? (IPerspectiveHost)Canvas;

    /// <summary>What a guide set matrix does to the canvas - identity unwired.</summary>
    public Matrix3x2 PerspectiveMatrixAt(IPerspectiveHost host, float frame)
    {
        // The canvas and other non-node hosts are never transformed.
        if (host is not GuideNodeHost guideHost) return Matrix3x2.Identity;
        Span<NodeId> sources = stackalloc NodeId[1];
        // A matrix comes only from a controller wired to the guide node's port 0.
        if (Graph.InputsOf(guideHost.Node, 0, sources) <= 0 || !IsController(sources[0]))
            return Matrix3x2.Identity;
        return ControllerMatrixAt(sources[0], frame);
    }

    internal void WriteGuides(GuideBank next, string? coalesce = null)
    {
        // Writing an equal bank records no step and raises no Changed.
        if (next == _guides) return;
        var before = _guides;
        _guides = next;
        History.Record(new GuideBankStep(this, before, next, coalesce));
        Changed?.Invoke();
    }

    /// <summary>
    /// Copy another project's character into this one as a new group, in one
    /// undoable step, and report what differed on the way.
    /// </summary>
    public CharacterImport ImportCharacter(
        AnimationProject source, string name, CharacterFit fit = CharacterFit.Center,
        CharacterPlace place = default, CharacterOrigin? origin = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        string unique = UniqueGroupName(name);
        GraphFile sourceGraph = ProjectGraphFile.Capture(source);
        var plan = CharacterPalettes.Plan(Palettes, source.Palettes, unique);
        var palettes = plan.Item1;
        var paletteMap = plan.Item2;
        var banks = CaptureCharacterBanks();
        // The node, pad and bank state is captured before merging, so the same step type can roll
        // back a merge that fails partway.
        var before = AliveNodeSet();
        var padsBefore = _pads.ToArray();
        (NodeId group, NodeId next, NodeId[] root) merged;
        try { merged = MergeCharacter(source, sourceGraph, unique, paletteMap, place); }
        catch // undo whatever the failed merge left behind
        {
            // The partial merge is undone and the original exception is rethrown.
            NewCharacterStep(before, padsBefore, banks).Undo();
            throw;
        }
        bool sheetFitted = FitCharacterSheet(source, merged.next, fit);
        if (origin is not null)
            _characterLinks.Add(NewCharacterLink(source, origin, merged.group, merged.next, merged.root,
                [.. _pads.Where(p => !padsBefore.Contains(p))], paletteMap));
        SyncLayerOrder();
        var step = NewCharacterStep(before, padsBefore, banks);
        // The palette additions and the import share one undo group.
        using (History.Group())
        {
            Palettes.AddMissing(palettes);
            History.Record(step);
        }
        Engine.MarkAllDirty();
        StructureChanged?.Invoke();
        // Each true condition adds its flag, and no condition gives None.
        var warnings = Warn(sheetFitted, CharacterWarnings.SheetFitted)
                      | Warn(source.AuthorFps != AuthorFps, CharacterWarnings.FpsDiffers)
                      | Warn(source.FrameCount > FrameCount, CharacterWarnings.LongerThanScene)
                      | Warn(paletteMap.Count > 0, CharacterWarnings.PaletteRenamed)
                      | Warn(unique != name, CharacterWarnings.Renamed);
        return new CharacterImport(merged.group, merged.next, unique, warnings);
    }

    /// <summary>What a character came with that the caller may want to hear about.</summary>
    private static CharacterWarnings Warn(bool when, CharacterWarnings warning) =>
        when ? warning : CharacterWarnings.None;

    /// <summary>The name the canvas is willing to carry - the asked one, counted up when it is taken.</summary>
    private string UniqueGroupName(string name)
    {
        // Only group names are compared, so a plain node with the same name does not cause a
        // rename.
        var taken = AliveNodeList()
            .Where(id => Graph.KindOf(id) == NodeKind.Group)
            .Select(Graph.NameOf).ToHashSet();
        if (!taken.Contains(name)) return name;
        // Counting starts at 2: "Hero", then "Hero 2", then "Hero 3".
        int count = 2;
        while (taken.Contains($"{name} {count}")) count++;
        return $"{name} {count}";
    }
}
