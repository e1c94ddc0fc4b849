using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core.Perspective;

/// <summary>
/// The bridge between a perspective <em>node</em> and the guide that
/// node owns, which is the one door every perspective edit goes
/// through.
///
/// Reading answers for the node's own entry. Writing replaces the
/// node's entry in the project's guides, so history gets one step per
/// edit, and a drag is one step, coalesced.
/// </summary>
internal sealed class GuideNodeHost(AnimationProject project, NodeId node) : IPerspectiveHost
{
    public NodeId Node { get; } = node;

    /// <summary>
    /// The entry is looked up on every access, so nothing is cached between edits. It is null when
    /// the project holds no entry for this node.
    /// </summary>
    private GuideEntry? Entry => project.Guides.Of(Node);

    public PerspectiveGuide? Perspective => Entry?.Guide;

    /// <summary>
    /// This fallback look is only what is read back. Writes to the look are dropped while no entry
    /// exists.
    /// </summary>
    public PerspectiveLook PerspectiveLook =>
        Entry?.Look ?? new PerspectiveLook(true, true, 1.0f, false,
            0.5f,
            24, 0xFF3D9BFFu);

    public void SetPerspective(PerspectiveGuide guide)
    {
        if (guide == null)
        {
            // A guideless node has no reason to exist, so clearing the
            // guide removes the node.
            project.RemoveNode(Node);
            return;
        }
        // A null guide never reaches here, so the entry is never left without a guide by this
        // path.
        Write(e => e with { Guide = guide });
    }

    public void UsePerspective(PerspectiveKind kind)
    {
        // Sized from the PROJECT CANVAS, not the node: the nodes are
        // in the same coordinate the canvas is, and a perspective's
        // default is a choice ABOUT that coordinate.
        Write(e => e with
        {
            Guide = PerspectiveGuide.Default(kind,
                project.Canvas.Width, project.Canvas.Height),
        });
    }

    public void MovePerspectiveHandle(int index, System.Numerics.Vector2 to)
    {
        // COALESCED: a drag through twenty positions is one UI step,
        // not twenty.
        Write(e => e with { Guide = PerspectiveHandles.Move(e.Guide, index, to) },
            coalesce: "guide");
    }

    public void EditPerspective(
        System.Func<PerspectiveGuide, PerspectiveGuide> change)
    {
        // This uses the same coalesce key as handle moves, so both kinds of edit are offered to
        // WriteGuides as the same run.
        Write(e => e with { Guide = change(e.Guide) }, coalesce: "guide");
    }

    public void SetPerspectiveLook(PerspectiveLook look)
    {
        // A node without an entry has nothing to own its look; writes
        // are dropped while that is true rather than creating an entry
        // with no guide.
        Write(e => e with { Look = look.Normalized() },
            coalesce: "look");
    }

    /// <summary>
    /// The one place a perspective mutation turns into a history
    /// step.
    ///
    /// <para>
    /// A change that produces an <em>equal</em> entry is SKIPPED,
    /// not replayed, so an edit that changes nothing leaves no history
    /// step behind.
    /// </para>
    /// </summary>
    private void Write(System.Func<GuideEntry, GuideEntry> change,
        string? coalesce = null)
    {
        var current = Entry;
        // A node without an entry is never given one here. Every mutation becomes a no-op until
        // one exists.
        if (current == null) return;
        var next = change(current);
        // GuideEntry supports with, so this is record value equality, not reference equality.
        if (next == current) return;
        project.WriteGuides(project.Guides.With(next), coalesce);
    }

    // Two hosts for the same node are equal.
    public override bool Equals(object? obj) => obj is GuideNodeHost other && other.Node == Node;

    /// <summary>
    /// The hash comes from Node alone, to agree with Equals.
    /// </summary>
    public override int GetHashCode() => Node.GetHashCode();
}
