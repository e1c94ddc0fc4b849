using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Pure anchor / segment-level editing for the move tool. Every method
/// returns an <see cref="AnchorEdit"/> the caller applies as ONE undo group;
/// the functional core never mutates strokes.
/// </summary>
public static partial class AnchorTools
{
    /// <summary>Default tolerance for <see cref="Simplify"/>.</summary>
    public const float DefaultSimplify = 2f;

    /// <summary>Point count from which simplified strokes come back with
    /// auto-smooth anchors.</summary>
    private const int FreehandPoints = 12;

    /// <summary>Nearest anchor to (x,y) within radius, skipping eraser strokes.
    /// Candidates scan in order and an equal distance replaces the earlier one.</summary>
    public static (Stroke Stroke, int Index)? Nearest(IEnumerable<Stroke> strokes, float x, float y, float radius)
    {
        (Stroke Stroke, int Index)? best = null;
        var r = radius;
        foreach (var s in strokes)
        {
            if (s.IsEraser) continue;
            var pts = s.Snapshot().Points;
            for (var i = 0; i < pts.Length; i++)
            {
                var d = FillGeometry.Dist(pts[i], new StrokePoint(x, y));
                // The radius shrinks to each hit. A later candidate therefore has to be at least
                // as close, and an equal distance replaces the earlier one.
                if (d > r) continue;
                r = d;
                best = (s, i);
            }
        }
        return best;
    }

    /// <summary>Nearest point on the flattened curve within radius. Returns the
    /// engine index of the segment's end, the projected point and its distance.</summary>
    public static (int AfterIndex, float X, float Y, float Dist)? NearestSegment(
        Stroke stroke, float x, float y, float radius)
    {
        var flat = StrokeCurve.Flatten(stroke.Snapshot(), out var eng);
        (int, float, float, float)? best = null;
        var r = radius;
        for (var i = 0; i + 1 < flat.Length; i++)
        {
            var (px, py) = Project(flat[i], flat[i + 1], x, y);
            var d = MathF.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
            if (d > r) continue;
            r = d;
            // The returned index is eng[i + 1] + 1, and the radius shrinks to each hit just as in
            // Nearest, so the closest projection wins.
            best = (eng[i + 1] + 1, px, py, d);
        }
        return best;
    }

    private static (float, float) Project(StrokePoint a, StrokePoint b, float x, float y)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // A segment of near-zero length would divide by almost zero, so it projects onto its
        // start.
        if (len2 < 1e-9f) return (a.X, a.Y);
        // Clamping t keeps the result on the segment. For a=(0,0), b=(10,0) and the point (15,3),
        // t=1.5 is clamped to 1, giving (10,0).
        var t = Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / len2, 0f, 1f);
        return (a.X + t * dx, a.Y + t * dy);
    }

    /// <summary>Every anchor of non-eraser strokes whose point lies inside the
    /// box (rubber-band marquee; edges are inclusive).</summary>
    public static Dictionary<Stroke, HashSet<int>> InBox(IEnumerable<Stroke> strokes, Box box)
    {
        var result = new Dictionary<Stroke, HashSet<int>>();
        foreach (var s in strokes)
        {
            if (s.IsEraser) continue;
            var pts = s.Snapshot().Points;
            for (var i = 0; i < pts.Length; i++)
            {
                if (pts[i].X < box.Left || pts[i].X > box.Right ||
                    pts[i].Y < box.Top || pts[i].Y > box.Bottom) continue;
                // A set is created only on the first hit, so strokes with no anchor in the box are
                // absent from the result.
                if (!result.TryGetValue(s, out var set)) result[s] = set = [];
                set.Add(i);
            }
        }
        return result;
    }

    /// <summary>Bounding box over the selected anchor positions, or null when
    /// no selected index is valid.</summary>
    public static Box? Bounds(IReadOnlyDictionary<Stroke, HashSet<int>> selection)
    {
        // The seeds are replaced by the first valid point. The flag, not the seeds, decides
        // whether a box exists.
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        var any = false;
        foreach (var (stroke, idxs) in selection)
        {
            var pts = stroke.Snapshot().Points;
            foreach (var i in idxs)
            {
                // Indices beyond the current point count are ignored.
                if (i >= pts.Length) continue;
                any = true;
                minX = MathF.Min(minX, pts[i].X);
                maxX = MathF.Max(maxX, pts[i].X);
                minY = MathF.Min(minY, pts[i].Y);
                maxY = MathF.Max(maxY, pts[i].Y);
            }
        }
        return any ? new Box(minX, minY, maxX, maxY) : null;
    }

    public static int Count(IReadOnlyDictionary<Stroke, HashSet<int>> selection) =>
        selection.Values.Sum(s => s.Count);

    /// <summary>Apply a coordinate-space matrix to the selected anchors; the
    /// moved anchors stay selected. Handles follow via point Transformed.</summary>
    public static AnchorEdit Transform(IReadOnlyDictionary<Stroke, HashSet<int>> selection, Matrix3x2 matrix)
    {
        var edit = new AnchorEdit();
        foreach (var (stroke, idxs) in selection)
        {
            // The points are copied and the edit records a replacement, so the stroke itself is
            // never mutated.
            var pts = stroke.Snapshot().Points.ToArray();
            foreach (var i in idxs)
                if (i < pts.Length) pts[i] = pts[i].Transformed(matrix);
            var moved = stroke.WithPoints(pts);
            edit.Replaced[stroke] = moved;
            // The selection is keyed by the replacement stroke so it follows the stroke once the
            // edit is applied.
            var sel = edit.Selection[moved] = [];
            foreach (var i in idxs) sel.Add(i);
        }
        return edit;
    }

    public static AnchorEdit Move(IReadOnlyDictionary<Stroke, HashSet<int>> selection, float dx, float dy) =>
        Transform(selection, SelectionTools.Translate(dx, dy));

    public static AnchorEdit Rotate(IReadOnlyDictionary<Stroke, HashSet<int>> selection, float radians)
    {
        // The rotation pivots on the centre of the selection bounds. When no valid index is
        // selected, the edit is empty.
        if (Bounds(selection) is not { } b) return new AnchorEdit();
        return Transform(selection, SelectionTools.Rotate(radians, b.CenterX, b.CenterY));
    }

    /// <summary>Anchor scale about the boundary center.</summary>
    public static AnchorEdit Scale(IReadOnlyDictionary<Stroke, HashSet<int>> selection, float sx, float sy)
    {
        if (Bounds(selection) is not { } b) return new AnchorEdit();
        return Transform(selection, SelectionTools.Scale(sx, sy, b.CenterX, b.CenterY));
    }

    /// <summary>Mirror the selected anchors within their bounding box,
    /// horizontally or vertically.</summary>
    public static AnchorEdit Flip(IReadOnlyDictionary<Stroke, HashSet<int>> selection, bool horizontal)
    {
        if (Bounds(selection) is not { } b) return new AnchorEdit();
        return Transform(selection, SelectionTools.Flip(horizontal, b));
    }

    /// <summary>Align: every anchor's x→boundary left/center/right or
    /// y→top/middle/bottom. Smooth flags and handles are unchanged.</summary>
    public static AnchorEdit Align(IReadOnlyDictionary<Stroke, HashSet<int>> selection, AlignKind kind)
    {
        if (Bounds(selection) is not { } b) return new AnchorEdit();
        var edit = new AnchorEdit();
        foreach (var (stroke, idxs) in selection)
        {
            var pts = stroke.Snapshot().Points.ToArray();
            foreach (var i in idxs)
            {
                if (i >= pts.Length) continue;
                pts[i] = kind switch
                {
                    AlignKind.Left => pts[i] with { X = b.Left },
                    AlignKind.CenterH => pts[i] with { X = b.CenterX },
                    AlignKind.Right => pts[i] with { X = b.Right },
                    AlignKind.Top => pts[i] with { Y = b.Top },
                    AlignKind.CenterV => pts[i] with { Y = b.CenterY },
                    _ => pts[i] with { Y = b.Bottom },
                };
            }
            var moved = stroke.WithPoints(pts);
            edit.Replaced[stroke] = moved;
            var sel = edit.Selection[moved] = [];
            foreach (var i in idxs) sel.Add(i);
        }
        return edit;
    }

    /// <summary>Even spacing along X (Y kept) or along Y, in ascending
    /// coordinate order. Requires ≥3 anchors; the outermost two stay put.</summary>
    public static AnchorEdit Distribute(IReadOnlyDictionary<Stroke, HashSet<int>> selection, bool horizontal)
    {
        var edit = new AnchorEdit();
        // Collect (stroke, index, value) in ascending coordinate order.
        var list = new List<(Stroke S, int I, float V)>();
        foreach (var (stroke, idxs) in selection)
        {
            var pts = stroke.Snapshot().Points;
            foreach (var i in idxs)
                if (i < pts.Length) list.Add((stroke, i, horizontal ? pts[i].X : pts[i].Y));
        }
        // With fewer than 3 valid anchors the outermost two are all there is, so nothing moves and
        // the edit is empty.
        if (list.Count < 3) return edit;
        list.Sort((a, b) => a.V.CompareTo(b.V));
        var min = list[0].V;
        var max = list[^1].V;
        var target = new Dictionary<(Stroke, int), float>();
        for (var k = 0; k < list.Count; k++)
        {
            // The targets are spaced evenly between the outermost values. For 0, 3, 10 the targets
            // are 0, 5, 10, so the ends stay put.
            var v = min + (max - min) * k / (list.Count - 1);
            target[(list[k].S, list[k].I)] = v;
        }
        foreach (var (stroke, idxs) in selection)
        {
            var pts = stroke.Snapshot().Points.ToArray();
            foreach (var i in idxs)
            {
                // Only indices collected above have a target. Out-of-range indices are skipped
                // here but still kept in the selection.
                if (!target.TryGetValue((stroke, i), out var t)) continue;
                pts[i] = horizontal ? pts[i] with { X = t } : pts[i] with { Y = t };
            }
            var moved = stroke.WithPoints(pts);
            edit.Replaced[stroke] = moved;
            var sel = edit.Selection[moved] = [];
            foreach (var i in idxs) sel.Add(i);
        }
        return edit;
    }

    /// <summary>Point simplification of straight strokes. Skipped for eraser
    /// and curved strokes, when nothing would be dropped, and when the result
    /// would fall below 2 points (3 when filled or closed). The kept points
    /// become auto-smooth anchors when the stroke had ≥12 points.</summary>
    public static AnchorEdit Simplify(IEnumerable<Stroke> strokes, float tolerance)
    {
        var edit = new AnchorEdit();
        foreach (var stroke in strokes)
        {
            if (stroke.IsEraser || StrokeCurve.IsCurved(stroke.Snapshot())) continue;
            var pts = stroke.Snapshot().Points;
            // The tolerance is floored at 0.1, so a zero or negative value still simplifies.
            var kept = FillGeometry.Simplify(pts, MathF.Max(0.1f, tolerance));
            // If nothing would be dropped, the stroke is left out of the edit entirely.
            if (kept.Length >= pts.Length) continue;
            // If simplifying would leave too few points for the stroke kind, it is skipped instead
            // of being replaced.
            if (kept.Length < (stroke.Fill || stroke.Closed ? 3 : 2)) continue;
            // A stroke that had 12 or more points comes back smooth, so dropping points does not
            // leave sharp corners.
            if (pts.Length >= FreehandPoints)
                for (var i = 0; i < kept.Length; i++) kept[i].Smooth = true;
            edit.Replaced[stroke] = stroke.WithPoints(kept);
        }
        return edit;
    }

    /// <summary>Open / close strokes of at least 3 points: a closed stroke
    /// opens; an open stroke whose ends coincide drops its duplicate last
    /// point; any other open stroke closes.</summary>
    public static AnchorEdit ToggleClosed(IEnumerable<Stroke> strokes)
    {
        var edit = new AnchorEdit();
        foreach (var stroke in strokes)
        {
            if (stroke.IsEraser) continue;
            var pts = stroke.Snapshot().Points;
            if (pts.Length < 3) continue;
            if (stroke.Closed)
            {
                edit.Replaced[stroke] = stroke.WithPoints(pts, false);
                continue;
            }
            // Self-closed shape (last point == first, e.g. freehand/lasso):
            // the duplicate end point is dropped and the stroke stays open.
            if (FillGeometry.Dist(pts[0], pts[^1]) < 0.01f)
            {
                // This needs at least 3 points, so the stroke still has at least 2 after the
                // duplicate end is dropped.
                edit.Replaced[stroke] = stroke.WithPoints(pts.AsSpan()[..^1].ToArray(), false);
                continue;
            }
            edit.Replaced[stroke] = stroke.WithPoints(pts, true);
        }
        return edit;
    }

    /// <summary>Toggle auto-smooth: if every selected point is curved →
    /// corner it, otherwise auto-smooth the selection.</summary>
    public static AnchorEdit ToggleSmooth(IReadOnlyDictionary<Stroke, HashSet<int>> selection)
    {
        // "All smooth" = every selected point is a CURVED anchor (auto or
        // explicit handles).
        var allSmooth = selection.All(kv => kv.Value.All(i => i < kv.Key.Count &&
            IsCurvedPoint(kv.Key.Snapshot().Points[i])));
        // An out-of-range index counts as not curved, so the selection is auto-smoothed. An empty
        // selection yields an empty edit.
        return ConvertAnchors(selection, allSmooth ? AnchorKind.Corner : AnchorKind.AutoSmooth);
    }

    private static bool IsCurvedPoint(StrokePoint p) =>
        p.Smooth || p.Handles is not null;

    /// <summary>Corner clears Smooth and handles; AutoSmooth sets Smooth with no
    /// handles; the other kinds write explicit handles derived from the current
    /// curve (Smooth off), mirrored for Symmetric.</summary>
    public static AnchorEdit ConvertAnchors(IReadOnlyDictionary<Stroke, HashSet<int>> selection, AnchorKind kind)
    {
        var edit = new AnchorEdit();
        foreach (var (stroke, idxs) in selection)
        {
            var snap = stroke.Snapshot();
            var pts = snap.Points.ToArray();
            foreach (var i in idxs)
            {
                if (i >= pts.Length) continue;
                pts[i] = kind switch
                {
                    AnchorKind.Corner => pts[i] with { Smooth = false, Handles = null },
                    AnchorKind.AutoSmooth => pts[i] with { Smooth = true, Handles = null },
                    _ => pts[i] with
                    {
                        Smooth = false,
                        Handles = ManualHandles(snap.Points, snap.Closed, i,
                            symmetric: kind == AnchorKind.Symmetric),
                    },
                };
            }
            var moved = stroke.WithPoints(pts);
            edit.Replaced[stroke] = moved;
            var sel = edit.Selection[moved] = [];
            foreach (var i in idxs) sel.Add(i);
        }
        return edit;
    }

    /// <summary>Out handle copied from the current derived curve, or a default
    /// one when the point has none; symmetric mirrors it into the in.</summary>
    private static AnchorHandles ManualHandles(ReadOnlySpan<StrokePoint> pts, bool closed, int i, bool symmetric)
    {
        var outv = StrokeCurve.OutHandle(pts, closed, i);
        var inv = StrokeCurve.InHandle(pts, closed, i);
        // If neither handle can be read from the curve, a default out handle is used. At an open
        // tail there is no out handle, so the in handle is mirrored. The in handle is then
        // mirrored from out when still zero, so both are always non-zero.
        if (outv == Vector2.Zero && inv == Vector2.Zero)
            outv = DefaultHandle(pts, closed, i);
        else if (outv == Vector2.Zero) // open tail end: mirror the in handle
            outv = -inv;
        if (inv == Vector2.Zero) inv = -outv;
        if (!symmetric) return new AnchorHandles(inv.X, inv.Y, outv.X, outv.Y, HandleMode.Explicit);
        // The symmetric mode keeps only the out vector and mirrors it into the in handle.
        return AnchorHandles.FromOut(outv, HandleMode.Symmetric);
    }

    /// <summary>Drag a Bezier handle. A point without explicit handles adopts
    /// its derived ones first; the point turns non-smooth and is selected.</summary>
    public static AnchorEdit SetHandle(Stroke stroke, int index, bool isOut, Vector2 value, HandleMode? mode = null)
    {
        var edit = new AnchorEdit();
        var snap = stroke.Snapshot();
        if (index < 0 || index >= snap.Points.Length) return edit;
        var pts = snap.Points.ToArray();
        // A point without handles first adopts the ones derived from the curve, so the handle that
        // is not being dragged keeps its current shape.
        var cur = pts[index].Handles
                  ?? ExplicitOf(snap.Points, snap.Closed, index); // adopt auto handles
        var updated = isOut ? cur.WithOut(value, mode) : cur.WithIn(value, mode);
        pts[index] = pts[index] with { Smooth = false, Handles = updated };
        var moved = stroke.WithPoints(pts);
        edit.Replaced[stroke] = moved;
        edit.Selection[moved] = [index];
        return edit;
    }

    /// <summary>Ctrl+drag a corner point: pull an explicit OUT handle (+IN by mode).</summary>
    public static AnchorEdit PullHandles(Stroke stroke, int index, Vector2 outVector)
        => SetHandle(stroke, index, true, outVector, HandleMode.Symmetric);

    /// <summary>Delete selected anchors; strokes whose remaining points would drop
    /// below the stroke minimum (2, or 3 for closed/filled) are removed wholly.
    /// Unselected points keep their data in order.</summary>
    public static AnchorEdit Delete(IReadOnlyDictionary<Stroke, HashSet<int>> selection)
    {
        var edit = new AnchorEdit();
        foreach (var (stroke, idxs) in selection)
        {
            var pts = stroke.Snapshot().Points;
            var kept = new List<StrokePoint>(pts.Length);
            for (var i = 0; i < pts.Length; i++)
            {
                if (!idxs.Contains(i)) kept.Add(pts[i]);
            }
            // When no valid index was selected, the stroke is left out of the edit.
            if (kept.Count == pts.Length) continue;
            // Below the minimum for its kind the stroke is removed rather than shortened.
            if (kept.Count < (stroke.Fill || stroke.Closed ? 3 : 2))
            {
                edit.Removed.Add(stroke);
                continue;
            }
            edit.Replaced[stroke] = stroke.WithPoints(kept.ToArray());
        }
        return edit;
    }

    /// <summary>Add an anchor at the midpoint of every segment whose two ends are
    /// both selected. On curved segments both ends get explicit handles from the
    /// split; the new selection holds the old anchors plus the new ones.</summary>
    public static AnchorEdit AddMidpoints(IReadOnlyDictionary<Stroke, HashSet<int>> selection)
    {
        var edit = new AnchorEdit();
        foreach (var (stroke, idxs) in selection)
        {
            var snap = stroke.Snapshot();
            var pts = snap.Points;
            var n = pts.Length;
            var segCount = StrokeCurve.SegmentCount(snap);
            var splits = new Dictionary<int, StrokePoint>(); // segment index -> new mid point
            var outs = new Vector2?[n];
            var ins = new Vector2?[n];
            for (var s = 0; s < segCount; s++)
            {
                // The modulo wraps the last segment of a closed stroke back to point 0.
                var after = (s + 1) % n;
                // A segment is split only when both of its ends are selected.
                if (!idxs.Contains(s) || !idxs.Contains(after)) continue;
                var (mid, outP, inN, linear) =
                    Split(pts, snap.Closed, s, 0.5f);
                splits[s] = mid;
                // A straight split keeps the neighbours' handles. Only curved splits record
                // handles, so the curve keeps its shape around the new point.
                if (linear) continue;
                outs[s] = outP;
                ins[after] = inN;
            }
            if (splits.Count == 0) continue;
            var list = new List<StrokePoint>(n + splits.Count);
            var newSel = new HashSet<int>();
            for (var i = 0; i < n; i++)
            {
                var p = pts[i];
                // A point touched by a split on only one side keeps its other handle as read from
                // the current curve, so that side of the shape does not change. A point between
                // two split segments takes both split handles.
                if (outs[i] is not null || ins[i] is not null)
                {
                    var inV = ins[i] ?? StrokeCurve.InHandle(pts, snap.Closed, i);
                    var outV = outs[i] ?? StrokeCurve.OutHandle(pts, snap.Closed, i);
                    p = p with
                    {
                        Handles = new AnchorHandles(inV.X, inV.Y, outV.X, outV.Y,
                            HandleMode.Explicit),
                    };
                }
                // Indices in the new selection are positions in the rebuilt list, which shift by
                // one for every midpoint already inserted. For example, an open stroke with 0,1,2
                // selected becomes p0,mid,p1,mid,p2, and the selection is 0..4.
                if (idxs.Contains(i)) newSel.Add(list.Count);
                list.Add(p);
                if (!splits.TryGetValue(i, out var mid)) continue;
                newSel.Add(list.Count);
                list.Add(mid);
            }
            var curvedOut = stroke.WithPoints(list.ToArray());
            edit.Replaced[stroke] = curvedOut;
            edit.Selection[curvedOut] = newSel;
        }
        return edit;
    }

    /// <summary>Insert an anchor into one segment at the curve point nearest
    /// (x,y). On a curved segment both ends get explicit handles from the split.
    /// The new point is selected.</summary>
    public static AnchorEdit InsertAt(Stroke stroke, int segment, float x, float y)
    {
        var edit = new AnchorEdit();
        var snap = stroke.Snapshot();
        var pts = snap.Points;
        if (segment < 0 || segment >= StrokeCurve.SegmentCount(snap)) return edit;
        var t = StrokeCurve.NearestT(pts, snap.Closed, segment, x, y);
        var (mid, outP, inN, linear) =
            Split(pts, snap.Closed, segment, t);
        // The segment's end point; array[0] when segment is the last in a closed stroke.
        var after = (segment + 1) % pts.Length;
        // The end handles are written into the copy before the insert, so segment and after still
        // use the original indices. When after wraps to 0, the insert lands at the end and index 0
        // is not shifted.
        var list = new List<StrokePoint>(pts);
        if (!linear)
        {
            var inS = StrokeCurve.InHandle(pts, snap.Closed, segment);
            var outA = StrokeCurve.OutHandle(pts, snap.Closed, after);
            list[segment] = pts[segment] with
            {
                Handles = new AnchorHandles(inS.X, inS.Y, outP.X, outP.Y, HandleMode.Explicit),
            };
            list[after] = pts[after] with
            {
                Handles = new AnchorHandles(inN.X, inN.Y, outA.X, outA.Y, HandleMode.Explicit),
            };
        }
        // For the last segment of a closed stroke, segment + 1 equals the old point count, so the
        // new anchor is appended after the last point.
        var insertAt = segment + 1;
        list.Insert(insertAt, mid);
        var result = stroke.WithPoints(list.ToArray());
        edit.Replaced[stroke] = result;
        edit.Selection[result] = [insertAt];
        return edit;
    }
}
