using System.Numerics;

namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// Where every node sits in the node editor. It reads left to right, and each column is ordered
/// so that as few wires cross as possible.
///
/// Minimising crossings is NP-hard, so the algorithm is the familiar one that works in practice:
/// sweep across the columns, sorting each by the average position of the nodes it is wired to,
/// sweep right to left so ordering is decided by successors as well as predecessors, and repeat.
/// A node is layered by its depth in the graph rather than by the order of the passes. Motion nodes
/// that feed the same node are stacked above it, the deepest first.
///
/// A node already in place is left there unless the whole graph is rearranged.
/// </summary>
public static class NodeLayout
{
    /// <summary>
    /// Each trial swap in Transpose lays out the block again and compares every pair of wires. It
    /// is run only up to MaxCablesToTranspose cables plus links.
    /// </summary>
    const int Sweeps = 8, TransposePasses = 3, MaxCablesToTranspose = 400;

    /// <summary>A column of plain cards taller than this many is split into sub-columns side by
    /// side.</summary>
    public const int WrapRows = 10;

    /// <summary>The geometry in use: how big a card is and how far apart cards sit.</summary>
    public static NodeMetrics Metrics { get; private set; } = NodeMetrics.For(NodeDensity.Normal);

    public static float NodeWidth => Metrics.Width;
    public static float NodeHeight => Metrics.Height;
    public static float ColumnGap => Metrics.ColumnGap;
    public static float RowGap => Metrics.RowGap;
    public static float GroupPad => Metrics.GroupPad;
    public static float GroupHeader => Metrics.GroupHeader;

    /// <summary>
    /// Only layouts made after this call use the new geometry.
    /// </summary>
    public static void Use(NodeDensity density) => Metrics = NodeMetrics.For(density);
    /// <summary>
    /// Arranges the whole graph. Each group is sized to its own contents and laid out the same way
    /// inside itself.
    ///
    /// With <paramref name="all"/> every node is moved. Otherwise a node already given a place keeps
    /// it, and the new ones are put below the settled ones. The two can overlap, and it is for the
    /// user to tidy that up.
    /// </summary>
    public static void Arrange(NodeGraph graph, bool all)
    {
        if (graph.NodeCount == 0)
            return;

        Block layout = LayoutScope(graph, NodeId.None);
        (float x, float y) offset = all ? (0f, 0f) : FreeOrigin(graph);
        foreach (var (slot, point) in layout.Positions)
        {
            // Layout positions are keyed by slot, so the id is rebuilt with that slot's current
            // generation.
            NodeId id = new(slot, graph.GenerationOfSlot(slot));
            // A node already given a place keeps it unless the whole graph is rearranged.
            if (!all && graph.IsPlaced(id))
                continue;
            graph.SetPosition(id, offset.x + point.x, offset.y + point.y, true);
        }
    }

    /// <summary>
    /// Where to put the new nodes: below the lowest of the settled ones, lined up with the leftmost
    /// of them.
    /// </summary>
    static (float x, float y) FreeOrigin(NodeGraph graph)
    {
        NodeId[] all = new NodeId[graph.NodeCount];
        int count = graph.CopyNodes(all);
        float left = float.MaxValue, bottom = float.MinValue;
        for (int i = 0; i < count; i++)
            if (graph.IsPlaced(all[i]))
            {
                (float x, float y) = graph.PositionOf(all[i]);
                left = MathF.Min(left, x);
                bottom = MathF.Max(bottom, y + NodeHeight);
            }

        // With nothing placed yet, new nodes go at the origin. Otherwise they start two row gaps
        // below the lowest placed node, each counted as one card tall.
        return bottom == float.MinValue ? (0f, 0f) : (left, bottom + RowGap * 2f);
    }

    /// <summary>
    /// The arrangement of one set of nodes: what is directly in <paramref name="scope"/>. Each
    /// expanded group gets the room its own contents take, and is laid out the same way inside
    /// itself. Each block keeps its own size.
    /// </summary>
    static Block LayoutScope(NodeGraph graph, NodeId scope)
    {
        NodeId[] buffer = new NodeId[graph.NodeCount];
        List<NodeId> members = [.. buffer.AsSpan(0, graph.ChildrenOf(scope, buffer)).ToArray()];
        Block block = new();
        if (members.Count == 0)
            return block;

        MotionStacks stacks = Stacks(graph, scope, members);
        // Stacked motion nodes are kept out of the columns, and PlaceStack positions them with
        // their anchor.
        List<NodeId> ordered = members.FindAll(m => !stacks.Stacked.Contains(m.Index));
        float[] width = new float[ordered.Count], height = new float[ordered.Count];
        Block[] inner = new Block[ordered.Count];
        for (int n = 0; n < ordered.Count; n++)
        {
            width[n] = NodeWidth;
            height[n] = NodeHeight + stacks.Extra(ordered[n]);
            if (graph.KindOf(ordered[n]) != NodeKind.Group)
                continue;

            // Every group is laid out inside, but only an expanded group with members takes the
            // size of its contents. A collapsed or empty one stays one card.
            inner[n] = LayoutScope(graph, ordered[n]);
            if (!graph.HasFlag(ordered[n], NodeFlags.Collapsed) && inner[n].Positions.Count > 0)
            {
                width[n] = inner[n].Width + GroupPad * 2;
                // Width pads both sides. Height adds the header above, one pad below and any stack
                // on the group.
                height[n] = inner[n].Height + GroupHeader + GroupPad + stacks.Extra(ordered[n]);
            }
        }

        var (inputs, outputs, firstCable) = Connections(graph, scope, ordered);
        // Layers come from the graph, not from the order it was swept in.
        int[] layer = Levels(inputs, outputs, ordered.Count);
        (float[] x, float[] y) at = Coordinates(inputs, layer, Rows(inputs, outputs, layer, firstCable, width, height, StackLinks(graph, stacks, ordered)), width, height, ordered.Count);

        for (int n = 0; n < ordered.Count; n++)
        {
            // The nodes stacked on an anchor are drawn above it, so the anchor moves down by
            // their height.
            float lift = stacks.Extra(ordered[n]);
            PlaceStack(block, stacks, ordered[n], at.x[n], at.y[n]);
            // PlaceStack puts the stacked nodes from the top of the slot, one card and row gap
            // apart, and Extra is exactly that run, so the anchor starts just below the last of
            // them. With two stacked nodes, a card 60 tall and a gap of 20, they sit at top and
            // top+80, and the anchor at top+160.
            block.Positions[ordered[n].Index] = (at.x[n], at.y[n] + lift);
            block.Width = MathF.Max(block.Width, at.x[n] + width[n]);
            block.Height = MathF.Max(block.Height, at.y[n] + height[n]);
            if (inner[n] is { } within)
            {
                foreach (var (slot, point) in within.Positions)
                    block.Positions[slot] = (at.x[n] + GroupPad + point.x, at.y[n] + lift + GroupHeader + point.y);
            }
        }

        return block;
    }

    /// <summary>Which nodes feed into each node and which it feeds, both limited to this block.
    /// An endpoint inside a group counts as that group. Also, for each node, the number of the
    /// first cable it has.</summary>
    static (List<int>[] inputs, List<int>[] outputs, int[] firstCable) Connections(
        NodeGraph graph, NodeId scope, List<NodeId> members)
    {
        Dictionary<int, int> index = new(members.Count);
        for (int n = 0; n < members.Count; n++)
            index[members[n].Index] = n;

        var inputs = new List<int>[members.Count];
        var outputs = new List<int>[members.Count];
        for (int n = 0; n < members.Count; n++)
        {
            inputs[n] = [];
            outputs[n] = [];
        }

        int[] firstCable = new int[members.Count];
        Array.Fill(firstCable, int.MaxValue);
        HashSet<(int from, int to)> seen = [];

        int cable = 0;
        foreach (Edge link in graph.Edges)
        {
            NodeId from = graph.MemberOf(link.From, scope);
            NodeId to = graph.MemberOf(link.To, scope);
            // The counter moves for every edge, including those skipped below. Cable numbers
            // therefore follow the graph's edge order and start at 1.
            cable++;
            if (from.IsNone || to.IsNone || from.Index == to.Index)
                continue;

            if (!index.TryGetValue(from.Index, out int a) || !index.TryGetValue(to.Index, out int b))
                continue;

            // The order the cables were drawn in, kept as the initial order of each column.
            firstCable[a] = Math.Min(firstCable[a], cable);
            // Cable numbers only grow, so this and the Math.Min above both keep the earliest cable
            // touching the node. A node with no cable keeps int.MaxValue and sorts after the wired
            // nodes of its column.
            if (firstCable[b] == int.MaxValue)
                firstCable[b] = cable;

            // Parallel cables between the same two nodes count once, in levels, barycentres and
            // crossings alike.
            if (seen.Add((a, b)))
            {
                outputs[a].Add(b);
                inputs[b].Add(a);
            }
        }

        return (inputs, outputs, firstCable);
    }

    /// <summary>The column of each node: one past the deepest node that feeds it.</summary>
    static int[] Levels(List<int>[] inputs, List<int>[] outputs, int count)
    {
        int[] level = new int[count];
        int[] remaining = new int[count];
        Queue<int> ready = new();
        for (int n = 0; n < count; n++)
        {
            remaining[n] = inputs[n].Count;
            if (remaining[n] == 0)
                ready.Enqueue(n);
        }

        // A node is taken only after all its feeders, so its level is the longest path to it. With
        // A→B, A→C and B→C, C lands in column 2. A node on a cycle never reaches zero remaining
        // inputs. It keeps whatever level its taken feeders gave it and passes nothing on.
        while (ready.Count > 0)
        {
            int n = ready.Dequeue();
            foreach (int next in outputs[n])
            {
                level[next] = Math.Max(level[next], level[n] + 1);
                if (--remaining[next] == 0)
                    ready.Enqueue(next);
            }
        }

        return level;
    }

    /// <summary>The average row of a node's neighbours, or <paramref name="fallback"/> when it has
    /// none.</summary>
    static float Barycenter(List<int> neighbors, int[] row, int fallback)
    {
        if (neighbors.Count == 0)
            return fallback;

        float sum = 0;
        foreach (int n in neighbors)
            sum += row[n];
        return sum / neighbors.Count;
    }

    /// <summary>
    /// The links from motion nodes to what they feed, as pairs of positions among the members. A
    /// stacked node stands for its anchor, and each pair is listed once.
    /// </summary>
    static List<(int from, int to)> StackLinks(NodeGraph graph, MotionStacks stacks, List<NodeId> members)
    {
        Dictionary<int, int> column = [];
        for (int n = 0; n < members.Count; n++)
        {
            // Here column is the position among members, not a layer.
            column[members[n].Index] = n;
            if (stacks.ByAnchor.TryGetValue(members[n].Index, out List<NodeId> others))
                foreach (NodeId other in others)
                    column[other.Index] = n;
        }

        List<(int from, int to)> links = [];
        foreach (Edge link in graph.Edges)
        {
            // Only cables leaving a motion node count. Targets are looked up directly, not through
            // the group holding them. A cable from a stacked node to its own anchor gives a == b
            // and is dropped.
            if (!IsMotion(graph, link.From) || !column.TryGetValue(link.From.Index, out int a) || !column.TryGetValue(link.To.Index, out int b) || a == b)
                continue;

            if (!links.Contains((a, b)))
                links.Add((a, b));
        }

        return links;
    }

    static int[] Rows(List<int>[] inputs, List<int>[] outputs, int[] column, int[] firstCable, float[] width, float[] height, List<(int from, int to)> links)
    {
        int count = column.Length;
        int[] row = new int[count];
        List<List<int>> byColumn =
        [
            .. Enumerable.Range(0, count)
                .GroupBy(i => column[i])
                .OrderBy(g => g.Key)
                .Select(g => g.OrderBy(i => firstCable[i]).ToList()),
        ];

        // Initial order: in each column, by where its cables were drawn.
        foreach (List<int> ordered in byColumn)
            for (int index = 0; index < ordered.Count; index++)
                row[ordered[index]] = index;

        // Sweeps alternate between what feeds each node and what it feeds, links included, and
        // keep the order with the fewest crossings.
        List<int>[] fromWithLinks = WithLinks(inputs, links), toWithLinks = WithLinks(outputs, links);
        int[] best = (int[])row.Clone();
        int crossings = CrossingsOf(row);

        for (int sweep = 0; sweep < Sweeps && crossings > 0; sweep++)
        {
            // Even sweeps go left to right by what feeds each node, and odd ones go right to left
            // by what it feeds. Row keeps changing even after a worse sweep, and only best holds
            // the lowest count.
            Sweep(byColumn, sweep % 2 == 0 ? fromWithLinks : toWithLinks, row, forward: sweep % 2 == 0);

            int measured = CrossingsOf(row);
            if (measured < crossings)
            {
                crossings = measured;
                best = (int[])row.Clone();
            }
        }

        // Swapping neighbours is only tried when there are few enough wires to measure each swap.
        int limit = inputs.Sum(list => list.Count) + links.Count;
        if (limit <= MaxCablesToTranspose)
            Transpose(byColumn, best, crossings, CrossingsOf);

        return best;

        int CrossingsOf(int[] rows)
        {
            // Crossings are measured on drawn coordinates, with splitting and stacking applied,
            // not on row numbers alone.
            return NodeLayout.CrossingsOf(inputs, links, Coordinates(inputs, column, rows, width, height, count), width, height);
        }
    }

    /// <summary>Which side of the line through <paramref name="a"/> and <paramref name="b"/> the
    /// point <paramref name="p"/> lies on: -1, 0 or 1.</summary>
    static float Side((float x, float y) a, (float x, float y) b, (float x, float y) p) =>
        MathF.Sign((b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x));

    /// <summary>Whether two segments cross, not counting ones that only touch at a shared end.</summary>
    static bool Cross((float x, float y) a, (float x, float y) b, (float x, float y) c, (float x, float y) d) =>
        Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0;

    /// <summary>Where a port on the given side of a node sits. A top or bottom port is at the middle
    /// of that edge. Any other port is halfway down the node: on the right for an output, on the
    /// left for an input.</summary>
    static (float x, float y) PortAt((float x, float y) node, PortSide side, bool output) => side switch
    {
        PortSide.Top => (node.x + NodeWidth / 2, node.y),
        PortSide.Bottom => (node.x + NodeWidth / 2, node.y + NodeHeight),
        _ => (output ? node.x + NodeWidth : node.x, node.y + NodeHeight / 2),
    };

    /// <summary>Reorders each column by the average row of its neighbours, going over the columns
    /// forward or backward.</summary>
    static void Sweep(List<List<int>> byColumn, List<int>[] neighbors, int[] row, bool forward)
    {
        for (int s = 0; s < byColumn.Count; s++)
        {
            // Rows are rewritten column by column, so each column sorts against the new order of
            // the one swept before it. Ties keep the current order.
            List<int> ordered = byColumn[forward ? s : byColumn.Count - 1 - s]
                .OrderBy(n => Barycenter(neighbors[n], row, row[n]))
                .ThenBy(n => row[n])
                .ToList();
            for (int index = 0; index < ordered.Count; index++)
                row[ordered[index]] = index;
        }
    }

    /// <summary>
    /// Swaps neighbouring nodes in each column and keeps any exchange that lowers the count. It
    /// repeats for a few passes, or until a pass changes nothing.
    /// </summary>
    static void Transpose(List<List<int>> byColumn, int[] row, int cost, Func<int[], int> measure)
    {
        for (int pass = 0; pass < TransposePasses && cost > 0; pass++)
        {
            bool changed = false;
            foreach (List<int> column in byColumn)
            {
                List<int> ordered = column.OrderBy(n => row[n]).ToList();
                for (int index = 0; index + 1 < ordered.Count; index++)
                {
                    int higher = ordered[index], lower = ordered[index + 1];
                    ref int a = ref row[higher];
                    ref int b = ref row[lower];
                    (a, b) = (b, a);
                    int measured = measure(row);
                    if (measured < cost)
                    {
                        cost = measured;
                        (ordered[index], ordered[index + 1]) = (lower, higher);
                        changed = true;
                    }
                    else
                    {
                        (a, b) = (b, a);
                    }
                }
            }
            if (!changed)
                return;
        }
    }

    /// <summary>
    /// How many pairs of wires cross at the given layout. A cable runs from the right of its source
    /// to the left of its target, level with the bottom card of each. A link runs from the top of
    /// that card to the top of the node it leads to. Two wires that share a node are not counted.
    /// </summary>
    static int CrossingsOf(List<int>[] inputs, List<(int from, int to)> links, (float[] x, float[] y) at, float[] width, float[] height)
    {
        // The cable port is half a card above the bottom of a block. For an anchor with a stack,
        // that puts it on the anchor card.
        float Port(int p) => at.y[p] + height[p] - NodeHeight / 2;

        List<((float x, float y) from, (float x, float y) to, int a, int b)> pairs = [];
        for (int i = 0; i < inputs.Length; i++)
            foreach (int source in inputs[i])
                pairs.Add(((at.x[source] + width[source], Port(source)), (at.x[i], Port(i)), source, i));

        foreach ((int from, int to) in links)
            pairs.Add(((at.x[from] + NodeWidth / 2, Port(from) - NodeHeight), (at.x[to] + NodeWidth / 2, at.y[to]), from, to));

        int count = 0;
        for (int p = 0; p < pairs.Count; p++)
            for (int q = p + 1; q < pairs.Count; q++)
            {
                (var one, var two) = (pairs[p], pairs[q]);
                // Wires sharing any node are never counted, even when their ports differ. Every
                // pair is compared, so the cost grows with the square of the wire count.
                if (one.a != two.a && one.b != two.b && one.a != two.b && one.b != two.a && Cross(one.from, one.to, two.from, two.to))
                    count++;
            }

        return count;
    }

    /// <summary>Where each node is drawn. Columns run left to right, each as wide as its widest
    /// node. A column too tall is split into sub-columns, and any other column is placed beside
    /// what feeds it.</summary>
    static (float[] x, float[] y) Coordinates(List<int>[] inputs, int[] column, int[] row, float[] width, float[] height, int count)
    {
        float[] x = new float[count];
        float[] y = new float[count];

        var groups = Enumerable.Range(0, count)
            .GroupBy(i => column[i])
            .OrderBy(g => g.Key)
            .ToList();

        // Columns are placed left to right. A column too tall for one is split into sub-columns
        // side by side.
        float left = 0;
        foreach (var group in groups)
        {
            List<int> ordered = group.OrderBy(n => row[n]).ToList();
            int[] part = SubColumns(ordered, width, height);
            float total = group.Max(n => width[n]);
            for (int index = 0; index < ordered.Count; index++)
                x[ordered[index]] = left + part[index] * (total + ColumnGap / 2);
            // Parts never decrease down a column, so the last one is the highest.
            int columns = part[^1] + 1;
            // With the widest node 200 and a gap of 80, a column split in two takes 200*2 + 40 +
            // 80 = 520 before the next column starts.
            left += columns * total + (columns - 1) * ColumnGap / 2 + ColumnGap;
            if (columns > 1)
                Wrap(ordered, part, height, y);
        }

        // Unsplit columns are placed in column order, so feeders that Levels put in earlier
        // columns already have their y when Stack reads it.
        foreach (var group in groups)
        {
            List<int> ordered = group.OrderBy(n => row[n]).ToList();
            int[] part = SubColumns(ordered, width, height);
            // A column that was not split is placed beside what feeds it.
            if (part[^1] == 0)
                Stack(ordered, inputs, height, y);
        }

        return (x, y);
    }

    /// <summary>
    /// Which sub-column each node of a column goes in. All are 0 unless the column holds only plain
    /// cards and is taller than <see cref="WrapRows"/> of them. A column that tall is cut into
    /// parts of about the same height.
    /// </summary>
    static int[] SubColumns(List<int> ordered, float[] width, float[] height)
    {
        int[] part = new int[ordered.Count];
        float total = 0;
        foreach (int n in ordered)
        {
            // A column holding anything but a plain-width card, such as an expanded group, is
            // never split.
            if (width[n] != NodeWidth)
                return part;
            // Heights include any stack on the node, so an anchor counts as taller than one card.
            total += height[n] + RowGap;
        }

        float limit = WrapRows * (NodeHeight + RowGap);
        if (total <= limit)
            return part;

        // With 25 steps of card plus gap and a limit of 10, there are 3 parts of about 8.33 each.
        // Placing each node by its middle gives parts of 8, 9 and 8 nodes.
        int parts = (int)MathF.Ceiling(total / limit);
        float share = total / parts;
        float run = 0;
        for (int index = 0; index < ordered.Count; index++)
        {
            float step = height[ordered[index]] + RowGap;
            part[index] = Math.Min(parts - 1, (int)((run + step / 2) / share));
            run += step;
        }

        return part;
    }

    /// <summary>Each node's neighbours with the links added, in both directions.</summary>
    static List<int>[] WithLinks(List<int>[] neighbors, List<(int from, int to)> links)
    {
        // The lists are copied, so adding links leaves the caller's inputs and outputs unchanged.
        List<int>[] result = [.. Array.ConvertAll(neighbors, list => new List<int>(list))];
        foreach ((int from, int to) in links)
        {
            result[from].Add(to);
            result[to].Add(from);
        }

        return result;
    }

    /// <summary>Places the nodes of a column from the top down. Each sits level with the middle of
    /// what feeds it, but never higher than a row gap below the node before it.</summary>
    static void Stack(List<int> ordered, List<int>[] inputs, float[] height, float[] y)
    {
        float previous = float.MinValue;
        foreach (int n in ordered)
        {
            float wanted = inputs[n].Count > 0
                ? inputs[n].Average(s => y[s] + height[s] / 2) - height[n] / 2
                : 0;
            // A node is never above zero and never closer than a row gap to the node before it. A
            // column can only be pushed down from where its feeders want it.
            float top = previous == float.MinValue ? MathF.Max(wanted, 0) : MathF.Max(wanted, previous + RowGap);
            y[n] = top;
            previous = top + height[n];
        }
    }

    /// <summary>
    /// Places the nodes of a split column from the top down within each sub-column. Every other
    /// sub-column is offset by half a row.
    /// </summary>
    static void Wrap(List<int> ordered, int[] part, float[] height, float[] y)
    {
        float half = (NodeHeight + RowGap) / 2;
        float top = 0;
        for (int index = 0; index < ordered.Count; index++)
        {
            if (index == 0 || part[index] != part[index - 1])
                top = part[index] % 2 * half;
            y[ordered[index]] = top;
            top += height[ordered[index]] + RowGap;
        }
    }

    /// <summary>Whether a node is a motion node: a peg or a guide.</summary>
    static bool IsMotion(NodeGraph graph, NodeId id)
    {
        NodeKind kind = graph.KindOf(id);
        return kind == NodeKind.Peg || kind == NodeKind.Guide;
    }

    static MotionStacks Stacks(NodeGraph graph, NodeId scope, List<NodeId> members)
    {
        MotionStacks stacks = new();
        Dictionary<int, int> depth = [];
        foreach (NodeId node in members)
        {
            // A motion node with no non-motion node downstream is not stacked and is laid out as a
            // plain node.
            if (!IsMotion(graph, node) || Anchor(graph, scope, node, out int level) is not { } anchor || anchor.IsNone)
                continue;

            if (!stacks.ByAnchor.TryGetValue(anchor.Index, out List<NodeId> under))
                stacks.ByAnchor[anchor.Index] = under = [];

            under.Add(node);
            depth[node.Index] = level;
            stacks.Stacked.Add(node.Index);
        }

        // The node furthest from the anchor goes first.
        foreach (List<NodeId> group in stacks.ByAnchor.Values)
            group.Sort((a, b) => depth[b.Index].CompareTo(depth[a.Index]));

        return stacks;
    }

    static NodeId? Anchor(NodeGraph graph, NodeId scope, NodeId motion, out int steps)
    {
        // Seen stops loops among motion nodes, and the walk is capped at NodeCount tiers.
        HashSet<int> seen = [motion.Index];
        List<NodeId> tier = [motion];
        for (steps = 1; tier.Count > 0 && steps <= graph.NodeCount; steps++)
        {
            List<NodeId> next = [];
            foreach (Edge edge in graph.Edges)
            {
                if (!tier.Contains(edge.From))
                    continue;

                // Targets map to the member of scope that holds them, so a node inside a group
                // anchors to the group.
                NodeId target = graph.MemberOf(edge.To, scope);
                if (target.IsNone || !seen.Add(target.Index))
                    continue;

                // The first non-motion node reached in the nearest tier, in edge order, is the
                // anchor. Steps is then its distance, 1 for a direct cable.
                if (!IsMotion(graph, target))
                    return target;

                next.Add(target);
            }

            tier = next;
        }

        return null;
    }

    static void PlaceStack(Block block, MotionStacks stacks, NodeId anchor, float x, float top)
    {
        if (!stacks.ByAnchor.TryGetValue(anchor.Index, out List<NodeId> under))
            return;

        float step = NodeHeight + RowGap;
        for (int index = 0; index < under.Count; index++)
            block.Positions[under[index].Index] = (x, top + index * step);
    }

    sealed class Block
    {
        public float Width, Height;
        /// <summary>
        /// Keyed by slot index and relative to the block's top-left. Width and Height are the
        /// extent from there.
        /// </summary>
        public readonly Dictionary<int, (float x, float y)> Positions = [];
    }

    /// <summary>The motion nodes stacked on each anchor, and which nodes are stacked.</summary>
    sealed class MotionStacks
    {
        public readonly Dictionary<int, List<NodeId>> ByAnchor = [];
        public readonly HashSet<int> Stacked = [];

        /// <summary>How much height the nodes stacked on an anchor add.</summary>
        public float Extra(NodeId anchor) =>
            ByAnchor.TryGetValue(anchor.Index, out List<NodeId> under) ? under.Count * (NodeHeight + NodeLayout.RowGap) : 0;
    }
}
