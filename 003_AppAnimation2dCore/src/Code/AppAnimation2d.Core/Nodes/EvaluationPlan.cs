namespace AppAnimation2d.Core.Nodes;

// Evaluation order plus the input adjacency the backends run on. Each node's inputs are stored as one
// contiguous run, so a consumer asks for its inputs directly instead of scanning every edge to find its
// own. The edge list is in edit order, which is not dependency order: scanning it turns a wide graph
// quadratic to generate.
//
// Nodes are grouped by dependency depth; `LevelStart` marks where each level begins, and nodes within one
// level do not depend on each other.
internal sealed class EvaluationPlan
{
    // Input sources are resolved once here so the backends need not map positions back to nodes.
    private EvaluationPlan(NodeId root, int graphVersion, NodeId[] nodes, int[] levelStart, int[] inputStart, int[] inputs, int[] inputPorts)
    {
        InputPorts = inputPorts;
        // This runs parallel to Inputs and holds the node itself instead of its position in Nodes.
        InputSources = new NodeId[inputs.Length];
        for (var i = 0; i < inputs.Length; i++)
        {
            InputSources[i] = nodes[inputs[i]];
        }

        Root = root;
        GraphVersion = graphVersion;
        Nodes = nodes;
        LevelStart = levelStart;
        InputStart = inputStart;
        Inputs = inputs;
    }

    public NodeId Root { get; }
    public int GraphVersion { get; }
    public NodeId[] Nodes { get; }
    public int[] LevelStart { get; }
    public int[] InputStart { get; }
    public int[] Inputs { get; }
    public int[] InputPorts { get; }
    public NodeId[] InputSources { get; }
    public int LevelCount => LevelStart.Length - 1;

    public static EvaluationPlan Build(NodeGraph graph, NodeId root)
    {
        var visited = new NodeId[graph.NodeCount];
        var count = graph.UpstreamOrder(root, visited, NodeFlags.Visible);
        if (count == 0)
        {
            // Nothing visible feeds the root, so there is nothing to schedule. Every array is still sized
            // to its declared length: the backends index them by arithmetic, never by searching for the end.
            return new EvaluationPlan(root, graph.Version, [], [0], [0], [], []);
        }

        // Slot-indexed so filling it from the topological order is a loop rather than a join. -1 marks a
        // node the visible subgraph does not reach.
        var position = new int[graph.SlotCount];
        System.Array.Fill(position, -1);
        for (var i = 0; i < count; i++)
        {
            // After this, every node in the visible subgraph maps to its topological index, and
            // everything else stays -1.
            position[visited[i].Index] = i;
        }

        // A cumulative start array of count + 1 entries, the source of each input and, beside it, the
        // input port each edge terminates at.
        var (inputStart, inputs, inputPorts) = GatherInputs(graph, position, count);

        // Indexed by topological position, so each node's depth is known once its inputs have been visited.
        var depth = new int[count];
        var levelCount = 0;
        for (var i = 0; i < count; i++)
        {
            var level = 0;
            // Inputs come before their consumer in topological order, so their depth is already
            // final. Sources sit at level 0. With A→B, A→C and B→C, the depths are A 0, B 1 and C
            // 2.
            for (var e = inputStart[i]; e < inputStart[i + 1]; e++)
            {
                level = System.Math.Max(level, depth[inputs[e]] + 1);
            }

            depth[i] = level;
            levelCount = System.Math.Max(levelCount, level + 1);
        }

        return Arrange(graph, root, visited, count, depth, levelCount, inputStart, inputs, inputPorts);
    }

    private static (int[] Start, int[] From, int[] Port) GatherInputs(NodeGraph graph, int[] position, int count)
    {
        var start = new int[count + 1];
        var edges = graph.Edges;
        foreach (var edge in edges)
        {
            // This filter must match the one in the fill loop below. If it counted an edge the
            // fill loop skips, or the other way round, a run would be left short or overflow into
            // the next one.
            if (position[edge.To.Index] >= 0 && position[edge.From.Index] >= 0)
            {
                // Counts are stored one slot ahead so the prefix sum below turns them into run
                // starts.
                start[position[edge.To.Index] + 1]++;
            }
        }

        for (var i = 0; i < count; i++)
        {
            // For example, counts [_, 2, 0, 1] become starts [0, 2, 2, 3], and start[count] is the
            // total edge count.
            start[i + 1] += start[i];
        }

        var from = new int[start[count]];
        var port = new int[start[count]];

        // A cursor per node marks the next free entry in its run.
        var cursor = new int[count];
        foreach (var edge in edges)
        {
            var to = position[edge.To.Index];
            var src = position[edge.From.Index];
            if (to < 0 || src < 0)
            {
                continue;
            }

            // Within a run, inputs keep the order the edges are listed in.
            var e = start[to] + cursor[to];
            port[e] = edge.ToPort;
            from[e] = src;
            cursor[to]++;
        }

        return (start, from, port);
    }

    // Counting sort into level order. Topological order bears no relation to dependency depth, so grouping
    // is worth one pass before the generator starts walking the arrays. The same pass re-bases input
    // positions on the sorted order.
    private static EvaluationPlan Arrange(NodeGraph graph, NodeId root, NodeId[] topo, int count, int[] level, int levelCount, int[] incomingStart, int[] incoming, int[] ports)
    {
        var levelStart = new int[levelCount + 1];
        for (var i = 0; i < count; i++)
        {
            levelStart[level[i] + 1]++;
        }

        for (var i = 0; i < levelCount; i++)
        {
            levelStart[i + 1] += levelStart[i];
        }

        var toLevelOrder = new int[count];
        var toTopoOrder = new int[count];
        var cursor = new int[levelCount];
        var nodes = new NodeId[count];
        for (var i = 0; i < count; i++)
        {
            // Nodes keep their topological order within a level because the cursor advances in
            // topological index order.
            toLevelOrder[i] = levelStart[level[i]] + cursor[level[i]]++;
            toTopoOrder[toLevelOrder[i]] = i;
            nodes[toLevelOrder[i]] = topo[i];
        }

        var inputStart = new int[count + 1];
        var inputs = new int[incoming.Length];
        var inputPorts = new int[incoming.Length];
        for (var i = 0; i < count; i++)
        {
            // Here i is a level-order position. This maps it back to its topological index to find
            // its original input run.
            var producer = toTopoOrder[i];
            inputStart[i + 1] = inputStart[i] + (incomingStart[producer + 1] - incomingStart[producer]);
            for (var e = incomingStart[producer]; e < incomingStart[producer + 1]; e++)
            {
                // Source positions are re-based onto level order so that Inputs indexes Nodes
                // directly.
                inputs[inputStart[i] + (e - incomingStart[producer])] = toLevelOrder[incoming[e]];
                inputPorts[inputStart[i] + (e - incomingStart[producer])] = ports[e];
            }
        }

        return new EvaluationPlan(root, graph.Version, nodes, levelStart, inputStart, inputs, inputPorts);
    }
}
