using System.Linq;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core.Perspective;

/// <summary>
/// The guides of the nodes in the canvas, one entry per node.
/// </summary>
public sealed record GuideBank(GuideEntry[] Entries)
{
    /// <summary>
    /// With builds a new array instead of writing into Entries, so banks derived from this shared
    /// instance never change it.
    /// </summary>
    public static GuideBank Empty { get; } = new GuideBank(System.Array.Empty<GuideEntry>());

    /// <summary>The guided element, or <c>null</c> when no entry is for <paramref name="node"/>.</summary>
    public GuideEntry Of(NodeId node) => System.Array.Find(Entries, e => e.Node == node);

    /// <summary>The bank with its entry for <paramref name="entry"/>'s node replaced by it.</summary>
    public GuideBank With(GuideEntry entry) =>
        new(Entries.Where(e => e.Node != entry.Node).Append(entry).ToArray());
}
