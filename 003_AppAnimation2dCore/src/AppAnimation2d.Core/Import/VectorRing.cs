using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>One anchor loop, its orientation as authored. `ins[i]`/`outs[i]`
///   are node `i`'s handles relative to its own anchor, the form a
///   <see cref="StrokePoint"/> carries.</summary>
internal sealed record VectorRing(
    List<Vector2> Anchors, List<Vector2> Ins, List<Vector2> Outs, bool Closed)
{
    public int Count => Anchors.Count;

    /// <summary>The loop walked the other way, handles following their nodes.</summary>
    public VectorRing Reversed()
    {
        var anchors = new List<Vector2>(Count);
        var ins = new List<Vector2>(Count);
        var outs = new List<Vector2>(Count);

        // Node 0 becomes the last node. The Closed flag is kept as it is.
        for (var i = Count - 1; i >= 0; i--)
        {
            anchors.Add(Anchors[i]);
            // Walked backwards, a node's incoming handle becomes its
            // outgoing one and the other way round.
            outs.Add(Ins[i]);
            ins.Add(Outs[i]);
        }

        return new VectorRing(anchors, ins, outs, Closed);
    }

    /// <summary>
    /// The copy gets new lists, so adding or removing nodes in it leaves this ring untouched.
    /// </summary>
    public VectorRing Copy() => new(Anchors.ToList(), Ins.ToList(), Outs.ToList(), Closed);
}
