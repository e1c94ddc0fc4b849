using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

/// <summary>
/// Making orchestrators from the node editor: a loose one, one gathering what already feeds another, one from a group;
/// and the way back, an orchestrator packed into a group with what feeds it, or turned back into a plain group.
/// Each is one history step.
/// </summary>
public sealed partial class AnimationProject
{
    /// <summary>A new orchestrator at a position, wired to nothing yet.</summary>
    public NodeId AddOrchestrator(string? name, float x, float y) => AddNode(NodeKind.Composite, name, x, y);

    /// <summary>
    /// Puts a new orchestrator between <paramref name="nodes"/> and the orchestrator they feed: the first one any of
    /// them feeds takes the new one at the place the first of them held there, and the new one gathers them in the
    /// order they had. <c>NodeId.None</c> when none of them feeds an orchestrator.
    /// </summary>
    public NodeId OrchestrateNodes(IReadOnlyList<NodeId> nodes, string? name = null)
    {
        var chosen = new HashSet<NodeId>(nodes.Where(Graph.IsAlive));
        var feeds = Graph.Edges.ToArray().Where(e => chosen.Contains(e.From) && IsOrchestrator(e.To)).ToList();
        if (feeds.Count == 0) return NodeId.None;
        var target = feeds[0].To;
        int port = feeds[0].ToPort;
        var into = feeds.Where(e => e.To == target && e.ToPort == port).ToList();

        // The order they hold at the target's port, and the place the first of them has there.
        into.Sort((a, b) => PositionOfCable(a).CompareTo(PositionOfCable(b)));
        int place = PositionOfCable(into[0]);

        float right = float.MinValue, y = 0f;
        foreach (var edge in into)
        {
            var (nx, ny) = Graph.PositionOf(edge.From);
            right = Math.Max(right, nx);
            y += ny;
        }
        y /= into.Count;

        var before = _layers.ToArray();
        using var group = History.Group();
        var orchestrator = AddOrchestrator(name, right + NodeLayout.NodeWidth + NodeLayout.ColumnGap, y);
        if (orchestrator.IsNone) return NodeId.None;
        if (!Graph.ParentOf(target).IsNone && Graph.ParentOf(into[0].From) is { IsNone: false } parent)
            SetParentRecorded(orchestrator, parent);
        foreach (var edge in into)
        {
            DisconnectNodes(edge.From, edge.FromPort, edge.To, edge.ToPort);
            ConnectNodes(edge.From, edge.FromPort, orchestrator, 0, replace: false);
        }
        ConnectNodes(orchestrator, 0, target, port, replace: false, position: place);
        RestoreStacking(before);
        return orchestrator;
    }

    /// <summary>
    /// A group's members that feed an orchestrator become a new orchestrator's, named as the group; the group itself
    /// goes, its members standing where they were. <c>NodeId.None</c> (and nothing done) when none of them feeds one.
    /// </summary>
    public NodeId GroupToOrchestrator(NodeId group)
    {
        if (!Graph.IsAlive(group) || Graph.KindOf(group) != NodeKind.Group) return NodeId.None;
        var members = MembersOf(group);
        if (!Graph.Edges.ToArray().Any(e => members.Contains(e.From) && IsOrchestrator(e.To))) return NodeId.None;
        string name = Graph.NameOf(group);
        using var step = History.Group();
        UngroupNode(group);
        return OrchestrateNodes(members, name);
    }

    /// <summary>An orchestrator and what feeds it folded into one group, named as it. The master can't be packed.</summary>
    public NodeId PackOrchestrator(NodeId orchestrator)
    {
        if (!IsOrchestrator(orchestrator) || IsMasterOrchestrator(orchestrator)) return NodeId.None;
        var members = FeedsOf(orchestrator);
        members.Insert(0, orchestrator);
        return GroupNodes(members, Graph.NameOf(orchestrator));
    }

    /// <summary>
    /// An orchestrator taken out (what fed it wired on to where it went, as deleting it does) and what fed it grouped
    /// under its name. The master stays.
    /// </summary>
    public NodeId OrchestratorToGroup(NodeId orchestrator)
    {
        if (!IsOrchestrator(orchestrator) || IsMasterOrchestrator(orchestrator)) return NodeId.None;
        var members = FeedsOf(orchestrator);
        string name = Graph.NameOf(orchestrator);
        using var step = History.Group();
        if (!DissolveOrchestrator(orchestrator) || members.Count == 0) return NodeId.None;
        return GroupNodes(members, name);
    }

    /// <summary>What feeds an orchestrator's gathering port, in its order.</summary>
    private List<NodeId> FeedsOf(NodeId orchestrator)
    {
        var fed = new NodeId[Math.Max(Graph.EdgeCount, 1)];
        int count = Math.Min(Graph.InputsOf(orchestrator, 0, fed), fed.Length);
        return fed.Take(count).Distinct().ToList();
    }

    /// <summary>A group's direct members.</summary>
    private List<NodeId> MembersOf(NodeId group)
    {
        var children = new NodeId[Math.Max(Graph.NodeCount, 1)];
        int count = Math.Min(Graph.ChildrenOf(group, children), children.Length);
        return children.Take(count).ToList();
    }
}
