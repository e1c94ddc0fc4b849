/*
 * Lists where an output port could be wired: each input port of an existing non-group node that
 * accepts it, free or already taken, then the node kinds that could be created to take it.
 * ForOutput scans the graph and measures distances to the drop point, Trim ranks and caps the
 * existing matches and appends the creation entries, and NewKindsForOutput picks the kinds from
 * the output's type.
 */
using System.Numerics;
using System.Linq;

namespace AppAnimation2d.Core.Nodes;

public readonly record struct ConnectionSuggestion(
    SuggestionKind Kind, NodeId Node, int Port, NodeKind NewKind, float Distance, bool Replaces);

public static partial class ConnectionSuggestions
{
    public const int MaxExisting = 12;

    private static readonly NodeKind[] Creatable =
    [
        NodeKind.Peg,
        NodeKind.Composite,
        NodeKind.Drawing
    ];

    public static List<ConnectionSuggestion> ForOutput(
        NodeGraph graph, NodeId from, int fromPort, float x, float y)
    {
        var existing = new List<ConnectionSuggestion>();
        var nodes = new NodeId[graph.NodeCount];
        var count = graph.CopyNodes(nodes);
        var point = new Vector2(x, y);

        for (var i = 0; i < count; i++)
        {
            if (graph.KindOf(nodes[i]) == NodeKind.Group) continue;
            var inputs = NodePorts.Inputs(graph.KindOf(nodes[i]));
            for (var port = 0; port < inputs.Length; port++)
            {
                var result = graph.CanConnect(from, fromPort, nodes[i], port);
                // Occupied ports are kept but flagged as Replaces; any other connect result drops
                // the port.
                if (result is not (ConnectResult.Compatible or ConnectResult.Occupied)) continue;
                existing.Add(new ConnectionSuggestion(
                    SuggestionKind.ConnectExisting, nodes[i], port, NodeKind.Drawing,
                    Distance(graph, nodes[i], point),
                    result == ConnectResult.Occupied));
            }
        }

        return Trim(existing, NewKindsForOutput(graph, from, fromPort));
    }

    private static List<ConnectionSuggestion> Trim(
        List<ConnectionSuggestion> existing, IEnumerable<NodeKind> kinds)
    {
        // False sorts before true, so free ports come first, nearest first within each group. For
        // example, 3 free and 20 occupied matches give the 3 free ones, then the 9 nearest
        // occupied ones.
        var trimmed = existing
            .OrderBy(s => s.Replaces)
            .ThenBy(s => s.Distance)
            .Take(MaxExisting)
            .ToList();
        // Creation entries are appended after the cap, so they are never trimmed and always come
        // last.
        foreach (var kind in kinds)
            trimmed.Add(new ConnectionSuggestion(
                SuggestionKind.CreateNode, NodeId.None, 0, kind, 0f, false));
        return trimmed;
    }

    /// <summary>The kinds a new node could be made of to take this output: those with an input its type meets.
    /// Nothing for a node or port that is not there.</summary>
    private static List<NodeKind> NewKindsForOutput(NodeGraph graph, NodeId from, int fromPort)
    {
        var kinds = new List<NodeKind>(Creatable.Length);
        if (!graph.IsAlive(from)) return kinds;
        var outputs = NodePorts.Outputs(graph.KindOf(from));
        // The unsigned cast rejects negative and too-large indices in one comparison.
        if ((uint)fromPort >= (uint)outputs.Length) return kinds;
        var type = outputs[fromPort].Type;
        foreach (var kind in Creatable)
        {
            foreach (var input in NodePorts.Inputs(kind))
            {
                if (!NodePorts.Compatible(type, input.Type)) continue;
                kinds.Add(kind);
                // Stops at the first fitting input so each kind is added at most once.
                break;
            }
        }
        return kinds;
    }

    private static float Distance(NodeGraph graph, NodeId node, Vector2 point)
    {
        var (x, y) = graph.PositionOf(node);
        // Adds half the node size to the stored position, so the distance is measured from the
        // node's middle.
        return Vector2.Distance(
            new Vector2(x + NodeLayout.NodeWidth / 2f, y + NodeLayout.NodeHeight / 2f), point);
    }
}
