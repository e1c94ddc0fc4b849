using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>Paths as editable strokes: each subpath becomes one stroke whose anchors are the
///   path's own, so a converted SVG opens as vector geometry the
///   node tool can bend.</summary>
public static partial class VectorStrokes
{
    /// <summary>How close a subpath's end must come to its start to count as
    ///   closed.</summary>
    private const float CloseEpsilon = 0.01f;

    /// <summary>Width and point size of a stroke that is not an outline.</summary>
    private const float DefaultSize = 1f;

    /// <summary>The strokes `item` becomes: one per subpath. A compound fill's rings
    ///   are first merged by `VectorHoles`; when that merges any away and the
    ///   path also has a stroke, its outlines are laid over the merged fill.</summary>
    public static List<Stroke> From(VectorItem item, Matrix3x2 toSheet)
    {
        // The matrix's area scale; uniform after `Fit`.
        var scale = MathF.Sqrt(MathF.Abs(
            toSheet.M11 * toSheet.M22 - toSheet.M12 * toSheet.M21));

        var rings = new List<VectorRing>(item.Subpaths.Count);
        foreach (var sub in item.Subpaths)
        {
            var ring = Ring(sub, item, toSheet, scale);
            if (ring is not null) rings.Add(ring);
        }

        // Merging applies only to a filled item with more than one ring. A stroke-only item, or a
        // single ring, passes through as is.
        var regioned = item.Fill is not null && rings.Count > 1
            ? VectorHoles.Merge(rings, item.EvenOdd)
            : rings;

        // Nothing merged away: the rings stand as they are.
        if (regioned.Count == rings.Count)
            return rings.Select(r => Make(r, item, scale, item.Fill is not null,
                item.Fill is null || item.Stroke is not null)).ToList();

        // Merged regions are fills only. Their outlines come from the unmerged rings below.
        var strokes = regioned.Select(r => Make(r, item, scale, true, false)).ToList();

        // Over the material, so the edge reads as a line over the fill.
        if (item.Stroke is not null)
            strokes.AddRange(rings.Select(r => Make(r, item, scale, false, true)));

        return strokes;
    }

    private static Stroke Make(VectorRing ring, VectorItem item,
        float scale, bool fill, bool outline)
    {
        // An outline takes the stroke colour; anything else the fill's,
        // falling back to the stroke's, then black.
        var colour = (outline ? item.Stroke : null) ??
                     item.Fill ?? item.Stroke ?? 0xFF000000u;
        // The outline width follows the sheet scale. StrokeWidth 2 at scale 3 gives 6.
        var width = outline ? item.StrokeWidth * scale : DefaultSize;

        var stroke = new Stroke(colour, width, false,
            fill, fill ? item.Fill ?? 0 : 0, outline, 0, 0, ring.Closed);

        for (var i = 0; i < ring.Count; i++)
        {
            // A node with both handles at zero is stored with no handles, as a corner.
            var handles = ring.Ins[i] == Vector2.Zero && ring.Outs[i] == Vector2.Zero
                ? null
                : new AnchorHandles(ring.Ins[i].X, ring.Ins[i].Y,
                    ring.Outs[i].X, ring.Outs[i].Y, HandleMode.Free);

            stroke.Add(new StrokePoint(ring.Anchors[i].X, ring.Anchors[i].Y,
                DefaultSize, Handles: handles));
        }

        // Sealed only after every point has been added.
        stroke.Seal();
        return stroke;
    }

    /// <summary>The subpath's anchor loop on the sheet, or null when it draws nothing. It is
    ///   closed when the file closes it, when its end comes back to its start (within
    ///   `CloseEpsilon` of the file's units), or when it is only filled: a fill closes an open
    ///   subpath on its own. A closed loop that ends on its start keeps that node once.</summary>
    private static VectorRing? Ring(VectorSubpath sub, VectorItem item, Matrix3x2 m, float scale)
    {
        if (sub.Segments.Count == 0) return null;

        var (anchors, ins, outs) = Anchors(sub, m);
        // CloseEpsilon is in file units, so it is scaled to sheet distance: at scale 10 it becomes
        // 0.1. The floor keeps a zero scale from making the test exact.
        var returns = Vector2.Distance(anchors[0], anchors[^1]) <= CloseEpsilon * MathF.Max(scale, 1e-6f);
        var closed = sub.Closed || returns || (item.Fill is not null && item.Stroke is null);

        // More than 2 anchors is required so that dropping the repeat still leaves a line.
        if (closed && returns && anchors.Count > 2)
        {
            // The last node is the first again: its incoming handle is the first's.
            ins[0] = ins[^1];
            anchors.RemoveAt(anchors.Count - 1);
            ins.RemoveAt(ins.Count - 1);
            outs.RemoveAt(outs.Count - 1);
        }

        // A subpath that ends up with fewer than 2 anchors draws nothing.
        return anchors.Count < 2 ? null : new VectorRing(anchors, ins, outs, closed);
    }

    private static (List<Vector2> Anchors, List<Vector2> Ins, List<Vector2> Outs)
        Anchors(VectorSubpath sub, Matrix3x2 m)
    {
        // The start anchor has zero handles until a curve segment sets its outgoing one.
        var anchors = new List<Vector2> { Vector2.Transform(sub.Start, m) };
        var ins = new List<Vector2> { Vector2.Zero };
        var outs = new List<Vector2> { Vector2.Zero };

        foreach (var seg in sub.Segments)
        {
            var next = Vector2.Transform(seg.End, m);
            if (seg.Curve)
            {
                // C1 belongs to the previous anchor as its out-handle, and C2 to the new anchor as
                // its in-handle, both relative to their anchor.
                outs[^1] = Vector2.Transform(seg.C1, m) - anchors[^1];
                ins.Add(Vector2.Transform(seg.C2, m) - next);
            }
            else
            {
                ins.Add(Vector2.Zero);
            }

            anchors.Add(next);
            outs.Add(Vector2.Zero);
        }

        return (anchors, ins, outs);
    }
}
