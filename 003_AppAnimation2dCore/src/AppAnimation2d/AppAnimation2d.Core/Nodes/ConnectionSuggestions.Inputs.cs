using System.Numerics;

namespace AppAnimation2d.Core.Nodes;

public static partial class ConnectionSuggestions
{
    /// <summary>A cable pulled backwards out of an input: the outputs that can feed it, nearest
    /// first, plus the new nodes whose output its type takes.</summary>
    public static List<ConnectionSuggestion> ForInput(
        NodeGraph graph, NodeId to, int toPort, float x, float y)
    {
        var existing = new List<ConnectionSuggestion>();
        var nodes = new NodeId[graph.NodeCount];
        var count = graph.CopyNodes(nodes);
        var point = new Vector2(x, y);

        for (var i = 0; i < count; i++)
        {
            if (nodes[i] == to || graph.KindOf(nodes[i]) == NodeKind.Group) continue;
            var outputs = NodePorts.Outputs(graph.KindOf(nodes[i]));
            for (var port = 0; port < outputs.Length; port++)
            {
                var result = graph.CanConnect(nodes[i], port, to, toPort);
                if (result is not (ConnectResult.Compatible or ConnectResult.Occupied)) continue;
                existing.Add(new ConnectionSuggestion(
                    SuggestionKind.ConnectExisting, nodes[i], port, NodeKind.Drawing,
                    Distance(graph, nodes[i], point),
                    result == ConnectResult.Occupied));
            }
        }

        return Trim(existing, NewKindsForInput(graph, to, toPort));
    }

    /// <summary>The kinds a new node could be made of to feed this input: those with an output of a
    /// type it takes. Nothing for a node or port that is not there.</summary>
    private static List<NodeKind> NewKindsForInput(NodeGraph graph, NodeId to, int toPort)
    {
        var kinds = new List<NodeKind>(Creatable.Length);
        if (!graph.IsAlive(to)) return kinds;
        var inputs = NodePorts.Inputs(graph.KindOf(to));
        if ((uint)toPort >= (uint)inputs.Length) return kinds;
        var type = inputs[toPort].Type;
        foreach (var kind in Creatable)
        {
            foreach (var output in NodePorts.Outputs(kind))
            {
                if (!NodePorts.Compatible(output.Type, type)) continue;
                kinds.Add(kind);
                break;
            }
        }
        return kinds;
    }
}
