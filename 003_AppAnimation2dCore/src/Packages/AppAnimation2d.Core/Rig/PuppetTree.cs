using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core.Rig;

/// <summary>
/// Turns the flat piece list the service returns into a tree the animation
/// model can hold. A node's transform is relative to its parent, so the hand
/// follows the forearm and the forearm follows the arm.
///
/// The service reports each piece's parent as the piece it hangs from, and a
/// depth that orders the pieces' layers. A report whose parents do not form a
/// tree is rejected.
/// </summary>
public static class PuppetTree
{
    /// <summary>
    /// The report's tree, validated, with every root as -1.
    /// False when a piece names itself or a parent that cannot exist, or when
    /// the parents form a ring.
    /// </summary>
    public static bool TryResolve(IReadOnlyList<PuppetPiece> pieces, out int[] parents)
    {
        parents = new int[pieces.Count];

        for (var i = 0; i < pieces.Count; i++)
        {
            // -2, the flat report's form, hangs a piece from the one before it.
            var named = pieces[i].Parent == -2
                ? i - 1
                : pieces[i].Parent;

            // A -2 on the first piece names index -1 and so becomes a root. Values below -2 are
            // rejected here.
            if (named == i || named < -1 || named >= pieces.Count)
                return false;

            // Only -1 can reach this line as a negative.
            parents[i] = named < 0 ? -1 : named;
        }

        // Every chain must reach the root — a tree, not a ring.
        for (var i = 0; i < parents.Length; i++)
            if (!ReachesRoot(parents, i))
                return false;

        return true;
    }

    /// <summary>Indices ordered so every piece comes after its parent, ties
    /// kept as the service reported them.</summary>
    public static List<int> ParentsFirst(int[] parents)
    {
        var order = new List<int>(parents.Length);
        var placed = new bool[parents.Length];

        // This loop ends only when parents are acyclic, as TryResolve guarantees; pass its output,
        // not raw parents.
        while (order.Count < parents.Length)
        {
            // A piece whose parent was placed earlier in the same pass goes in at once. Example:
            // parents [2, -1, 1] place 1 and 2 on the first pass and 0 on the second, giving [1,
            // 2, 0].
            for (var i = 0; i < parents.Length; i++)
            {
                if (placed[i]) continue;
                if (parents[i] != -1 && !placed[parents[i]]) continue;

                placed[i] = true;
                order.Add(i);
            }
        }

        return order;
    }

    /// <summary>The nearest made piece above <paramref name="index"/>, if any —
    /// the arm's for the hand when the forearm was skipped.</summary>
    public static int? CreatedAncestor(
        int[] parents, int index, IReadOnlyDictionary<int, NodeId> created)
    {
        // Relies on an acyclic parents array. Skipped pieces are passed over all the way up to the
        // root.
        for (var p = parents[index]; p != -1; p = parents[p])
            if (created.ContainsKey(p))
                return p;
        return null;
    }

    /// <summary>
    /// Stacks the made pieces the way the report ranks them: their layers take
    /// the slots they already held, reordered by depth, ties by report order.
    /// Nothing moves when no made piece reported a depth.
    ///
    /// Only the made layers are moved; the rest of the project keeps its order.
    /// </summary>
    public static void ApplyDepth(
        AnimationProject project, IReadOnlyList<PuppetPiece> pieces,
        IReadOnlyDictionary<int, NodeId> created)
    {
        // Every key of created must index pieces.
        if (!created.Keys.Any(i => pieces[i].Depth != 0))
            return;

        var layers = created
            .Select(pair => (Ref: pair.Key, Layer: project.FindLayer(pair.Value)))
            .ToList();

        // The made layers' current positions, sorted lowest first, e.g. 2, 5, 7.
        var slots = layers.Select(l => project.Layers.ToList().IndexOf(l.Layer)).Order().ToList();

        var placed = layers
            .OrderBy(l => pieces[l.Ref].Depth)
            .ThenBy(l => l.Ref)
            .ToList();

        // The lowest depth takes the lowest slot. With slots 2, 5, 7 and depths 1, -1, 0 for
        // pieces A, B, C, B is sent to 2, C to 5 and A to 7.
        for (var i = 0; i < placed.Count; i++)
            project.MoveLayer(placed[i].Layer, slots[i]);
    }

    /// <summary>Whether walking parents from <paramref name="start"/> reaches
    /// the root without passing more pieces than exist — the bound that keeps
    /// a ring of parents from looking like an endless chain.</summary>
    private static bool ReachesRoot(int[] parents, int start)
    {
        // A chain visiting more nodes than there are pieces must repeat one, so it is a ring.
        var seen = 0;
        for (var node = start; node != -1; node = parents[node])
            if (++seen > parents.Length)
                return false;
        return true;
    }
}
