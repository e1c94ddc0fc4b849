using System.Linq;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Raster;

namespace AppAnimation2d.Core.Rig;

/// <summary>
/// Assembles a planned rig into a puppet the Animate pane can pose: one layer
/// per segment of the skeleton, a controller for each, the layers stacked in
/// depth order, and all of that kept together in a group.
///
/// Every edit is applied through <see cref="AnimationProject"/> inside a
/// single history group. If the rig does not stand up, one undo reverts it.
/// </summary>
public static class PuppetBuilder
{
    /// <summary>
    /// One shared read-only instance serves every failed build.
    /// </summary>
    static readonly IReadOnlyDictionary<int, NodeId> Empty = new Dictionary<int, NodeId>();
    const int MinPieces = 2;

    /// <summary>
    /// Builds the puppet and returns its per-part layers in piece order. Empty
    /// unless at least two parts could be made, so a caller never has to guess
    /// whether the rig stood up.
    /// </summary>
    public static IReadOnlyList<NodeId> Build(AnimationProject project, NodeId source, PuppetPlan plan)
    {
        var created = BuildIndexed(project, source, plan);
        var nodes = new List<NodeId>();
        // Dictionary order is not guaranteed, so keys are sorted to return layers in piece order.
        nodes.AddRange(created.Keys.Order().Select(i => created[i]));
        return [.. nodes];
    }

    /// <summary>
    /// Builds one node per created piece, keyed by its index in
    /// <see cref="PuppetPlan.Pieces"/>. Empty unless the rig stood up exactly
    /// as <see cref="Build(AnimationProject, NodeId, PuppetPlan)"/> would.
    /// </summary>
    public static IReadOnlyDictionary<int, NodeId> BuildIndexed(
        AnimationProject project, NodeId source, PuppetPlan plan)
    {
        // These early exits happen before the history group opens, so a refusal leaves no history
        // entry.
        if (project.FindLayer(source) is not { } origin
            || !PuppetTree.TryResolve(plan.Pieces, out var parents))
        {
            return Empty;
        }

        var usable = UsableIndexes(origin, plan.Pieces);
        if (usable.Count < MinPieces)
        {
            return Empty;
        }

        var created = new Dictionary<int, NodeId>(usable.Count);
        // If anything below fails part-way, undoing the group removes every
        // entry this attempt made.
        bool standingUp;
        // The group must close before Undo below, so that one undo reverts the whole attempt.
        using (project.History.Group())
        {
            standingUp = Assemble(project, origin, plan, usable, parents, created);
        }

        if (!standingUp || created.Count < MinPieces)
        {
            // With nothing created, no split or erase ran, so there is nothing to undo.
            if (created.Count > 0)
            {
                project.History.Undo();
            }

            return Empty;
        }

        return created;
    }

    /// <summary>
    /// The pieces that will become layers: on a vector layer the ones that
    /// still have strokes in the source, on a raster layer the ones with
    /// pixels under them.
    /// </summary>
    static List<int> UsableIndexes(Layer origin, IReadOnlyList<PuppetPiece> pieces)
    {
        var usable = new List<int>(pieces.Count);
        for (var i = 0; i < pieces.Count; i++)
        {
            var piece = pieces[i];
            // On a vector layer, a piece's strokes may no longer be in the source, so they are
            // checked there.
            var carries = origin.IsRaster
                ? piece.Pixels is { IsEmpty: false }
                : piece.Strokes is { Count: > 0 } strokes && IsInSource(origin, strokes);
            if (carries)
            {
                usable.Add(i);
            }
        }

        return usable;
    }

    /// <summary>
    /// Whether any of the strokes still lives in a cel of the source layer.
    /// </summary>
    static bool IsInSource(Layer origin, IReadOnlyList<Stroke> strokes)
    {
        foreach (var frame in origin.CelFrames)
        {
            if (origin.PeekCel(frame) is not { } drawing)
            {
                continue;
            }

            foreach (var stroke in strokes)
            {
                if (drawing.Strokes.Contains(stroke))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Runs every edit of the rig, recording each node it makes. Returns
    /// <c>false</c> as soon as one fails, leaving the rest of the group for
    /// the caller to undo away.
    /// </summary>
    static bool Assemble(
        AnimationProject project, Layer origin, PuppetPlan plan,
        List<int> usable, int[] parents, Dictionary<int, NodeId> created)
    {
        // Every usable piece is split off the source into a layer of its own.
        foreach (var index in usable)
        {
            var piece = plan.Pieces[index];
            // On a raster layer, UsableIndexes only admits pieces with non-empty Pixels, which
            // makes the ! hold.
            var layer = origin.IsRaster
                ? project.SplitRasterPieceToLayer(origin.Node, piece.Pixels!, piece.Name)
                : project.SplitPieceToLayer(origin.Node, piece.Strokes, piece.Name);
            // A failed split just leaves the piece out. The MinPieces check below decides whether
            // the rest is enough.
            if (!layer.IsNone)
            {
                created[index] = layer;
            }
        }

        // On a raster source, erase what was cut out, so the body layer does
        // not hold the limbs a second time.
        if (origin.IsRaster)
        {
            // Only created pieces are erased, so pixels of a piece whose split failed stay in the
            // source.
            EraseCut(origin, plan, created.Keys);
        }

        if (created.Count < MinPieces || !Connect(project, plan, parents, created))
        {
            return false;
        }

        PuppetTree.ApplyDepth(project, plan.Pieces, created);

        var members = created.Values
            .SelectMany(layer => new[] { layer, ControllerOf(project, layer) })
            .ToList();
        var group = project.GroupNodes(members, project.Graph.NameOf(origin.Node));
        if (group.IsNone)
        {
            return false;
        }

        // The group is flagged as a patch when the plan asks for it.
        if (plan.Patch)
        {
            project.SetNodeFlag(group, NodeFlags.Patch, true);
        }

        return true;
    }

    /// <summary>
    /// Connects each created layer's controller to the controller of its
    /// nearest created ancestor, parents first. It also puts each layer's pivot
    /// at its joint.
    /// </summary>
    static bool Connect(
        AnimationProject project, PuppetPlan plan, int[] parents,
        Dictionary<int, NodeId> created)
    {
        // Parents come before their children, so each ancestor's controller is in place before
        // anything connects to it.
        foreach (var index in PuppetTree.ParentsFirst(parents).Where(created.ContainsKey))
        {
            var controller = ControllerOf(project, created[index]);
            // A piece with no created ancestor is a root and is not connected to anything.
            if (PuppetTree.CreatedAncestor(parents, index, created) is { } ancestor
                && project.ConnectNodes(
                    ControllerOf(project, created[ancestor]), 0, controller, 0) != ConnectResult.Ok)
            {
                return false;
            }

            var layer = project.FindLayer(created[index])!;
            var frame = layer.IsRaster ? layer.RasterFrames[0] : layer.CelFrames[0];
            project.PlaceJointPivot(layer, frame, plan.Pieces[index].Pivot);
        }

        return true;
    }

    /// <summary>
    /// Erases from the source layer everything that was cut out. Where the
    /// plan gives an erase region of the same size, that region is erased too.
    /// </summary>
    static void EraseCut(Layer origin, PuppetPlan plan, IEnumerable<int> cut)
    {
        if (origin.RasterFrames.Count == 0)
        {
            return;
        }

        RasterRegion? erase = null;
        foreach (var index in cut)
        {
            var pixels = plan.Pieces[index].Pixels!;
            // The erase region takes the size of the first cut piece. The remainder is added only
            // if it has that same size.
            erase ??= new RasterRegion(pixels.Width, pixels.Height);
            erase.Union(pixels);
        }

        if (erase != null && plan.Erase is { } remainder
            && remainder.Width == erase.Width && remainder.Height == erase.Height)
        {
            erase.Union(remainder);
        }

        if (erase == null)
        {
            return;
        }

        // Only the first raster frame is erased.
        var edit = origin.BeginRasterEdit(origin.RasterFrames[0]);
        edit.EraseRegion(erase);
        edit.Commit();
    }

    /// <summary>The controller feeding a layer's first input, or none.</summary>
    static NodeId ControllerOf(AnimationProject project, NodeId layer)
    {
        // One slot is enough, since only the first feed counts. InputsOf returns how many it
        // wrote.
        Span<NodeId> feeds = stackalloc NodeId[1];
        return project.Graph.InputsOf(layer, 0, feeds) > 0 ? feeds[0] : NodeId.None;
    }
}
