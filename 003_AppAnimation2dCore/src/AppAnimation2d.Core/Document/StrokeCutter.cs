using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// What a scissors stroke cut: the stroke and what is left of it. An empty
/// <see cref="Pieces"/> deletes it.
/// </summary>
public sealed record StrokeCut(Stroke Original, Stroke[] Pieces);

/// <summary>
/// Scissors, for the whole stroke or just one end of it.
///
/// Cutting is geometric: the path is followed until it meets another stroke's
/// line or a sharp corner of its own, and everything between those places is
/// what the scissors took. Pieces are made from the flattened line of the
/// stroke, with their ends placed exactly where the cuts fall. When sharpening,
/// every end a cut creates is tapered.
/// </summary>
public static class StrokeCutter
{
    /// <summary>
    /// Pieces whose line is shorter than this are dropped; Make returns null for them.
    /// </summary>
    private const float MinPiece = 0.5f;

    // Two cuts closer than this are the same cut. Crossings are found by
    // scanning segments, and a crossing at a joint is reported by both
    // segments that meet there.
    private const float SameCut = 0.001f;

    /// <summary>Flattened geometry per stroke, so each stroke is flattened only once.</summary>
    public sealed class Cache
    {
        internal Poly Of(Stroke stroke)
        {
            // Entries are never refreshed, so a cache only holds while the strokes it has seen
            // stay unchanged.
            if (!_polys.TryGetValue(stroke, out Poly p)) _polys[stroke] = p = Poly.Of(stroke);
            return p;
        }

        private readonly Dictionary<Stroke, Poly> _polys = new();
    }

    /// <summary>
    /// Cuts the stroke under the point: the span of its line around the click,
    /// or, with <paramref name="tipsOnly"/>, only the part between the closer
    /// end and the nearest crossing. The click has to land on the line, not
    /// merely inside a fat stroke's bounds.
    /// </summary>
    public static StrokeCut Trim(IReadOnlyList<Stroke> strokes, float x, float y,
        float reach, bool sharpen, bool tipsOnly = false, Cache cache = null)
    {
        var click = new Vector2(x, y);

        // Nearest stroke whose line the click is within half its width plus the
        // reach of: the width is what makes the hit feel where the ink is, and
        // the reach is how far off it may be clicked and still count. Where a
        // stroke has nothing to cut there, the next one is tried.
        foreach (Hit hit in Candidates(strokes, click, reach, cache))
        {
            // Null means this stroke has nothing to cut at the click, so the next nearest is
            // tried.
            StrokeCut cut = TrimOne(strokes, hit, click, reach, sharpen, tipsOnly, cache);
            if (cut != null) return cut;
        }

        return null;
    }

    /// <summary>One stroke the click is on. Null when it cuts nothing there.</summary>
    private static StrokeCut TrimOne(IReadOnlyList<Stroke> strokes, Hit hit, Vector2 click,
        float reach, bool sharpen, bool tipsOnly, Cache cache)
    {
        // Crossings against every other stroke and, unless only a tip is cut,
        // the target's own corners.
        var cuts = new List<float>();
        // The target itself, erasers and strokes under two points never supply crossings.
        foreach (Stroke other in strokes)
            if (other != hit.Stroke && !other.IsEraser && other.Count >= 2)
                AddCrossings(hit.Poly, PolyOf(other, cache).Pts, cuts);

        if (!tipsOnly)
            AddCorners(hit.Poly, cuts);
        // TrimOpen, TrimRing and SplitAt read the cuts in ascending order.
        cuts.Sort();

        // A click on a cut belongs to no span on either side, so nothing is cut.
        if (OnBoundary(hit.Poly, cuts, click, reach / 2f)) return null;

        Stroke[] pieces = hit.Poly.Closed
            ? TrimRing(hit, cuts, sharpen, tipsOnly)
            : TrimOpen(hit, cuts, sharpen, tipsOnly);

        // Null here lets Trim move on. An empty Pieces array instead deletes the stroke.
        return pieces == null ? null : new StrokeCut(hit.Stroke,
            CurveRestore.Pieces(hit.Stroke, pieces));
    }

    /// <summary>
    /// Splits every stroke the path crosses at each place it crosses. Pressure
    /// at a cut point is interpolated from the two stroke points that bracket it.
    /// </summary>
    /// <param name="sharpen">True to taper every end a cut creates.</param>
    public static List<StrokeCut> Slash(IReadOnlyList<Stroke> strokes,
        ReadOnlySpan<Vector2> path, bool sharpen)
    {
        var result = new List<StrokeCut>();
        // A single point has no segment to cross with.
        if (path.Length < 2) return result;

        // AddCrossings reads only positions; the pressure of 1 is never used there.
        var crossFor = new StrokePoint[path.Length];
        for (int i = 0; i < crossFor.Length; i++)
            crossFor[i] = new StrokePoint(path[i].X, path[i].Y, 1);

        foreach (Stroke stroke in strokes)
        {
            if (stroke.IsEraser || stroke.Count < 2) continue;

            Poly poly = Poly.Of(stroke);
            var cuts = new List<float>();
            AddCrossings(poly, crossFor, cuts);
            // Strokes the path misses are left out of the result rather than reported with no
            // pieces.
            if (cuts.Count == 0) continue;
            cuts.Sort();

            result.Add(new StrokeCut(stroke,
                CurveRestore.Pieces(stroke, SplitAt(poly, stroke, cuts, sharpen))));
        }

        return result;
    }

    /// <summary>
    /// Removes from an open stroke the span around the click, between the
    /// nearest cut on either side of it, or from that cut to the end.
    /// </summary>
    private static Stroke[] TrimOpen(Hit hit, List<float> cuts, bool sharpen, bool tipsOnly)
    {
        // The nearest cut in each direction, as a position along the line.
        // With none on a side, the removed span runs to that end.
        float? before = null, after = null;
        // With sorted cuts, before ends on the last cut below U and after on the first above it. A
        // cut exactly at U is neither.
        foreach (float u in cuts)
            if (u < hit.U) before = u;
            else if (u > hit.U && after == null) after = u;

        // No cut on either side means nothing bounds the span, so the stroke counts as uncut here.
        if (before == null && after == null) return null;
        // With tips only, the click must lie between an end and its nearest cut.
        if (tipsOnly && before != null && after != null) return null;

        var pieces = new List<Stroke>(2);
        // Example: with cuts at 2.5 and 7.25 and a click at 4, [0, 2.5] and [7.25, Segments] are
        // kept. The stroke's own ends stay untapered.
        if (before != null) Add(pieces, Make(hit.Stroke, hit.Poly, 0, before.Value, false, true, sharpen));
        if (after != null) Add(pieces, Make(hit.Stroke, hit.Poly, after.Value, hit.Poly.Segments, true, false, sharpen));
        return pieces.ToArray();
    }

    /// <summary>
    /// A closed line has no ends, so the piece removed is the span containing
    /// the click, between the two places the ink otherwise meets itself or
    /// another stroke there.
    /// </summary>
    private static Stroke[] TrimRing(Hit hit, List<float> cuts, bool sharpen, bool tipsOnly)
    {
        // A ring needs two cuts to bound a span.
        if (tipsOnly || cuts.Count < 2) return null;

        // Wraps around: from the last cut before the click back round to the
        // first one after it.
        float end = cuts[cuts.Count - 1], start = cuts[0];
        bool foundNext = false;
        foreach (float u in cuts)
        {
            if (u <= hit.U) { end = u; continue; }
            if (!foundNext) { start = u; foundNext = true; }
        }

        // Runs forward from the first cut after the click, past the seam, to the last cut before
        // it. That is everything except the clicked span.
        Stroke kept = Make(hit.Stroke, hit.Poly, start, end, true, true, sharpen);
        // A kept span too short to draw yields an empty array, which deletes the stroke, not null,
        // which would mean nothing was cut.
        return kept != null ? new[] { kept } : Array.Empty<Stroke>();
    }

    /// <summary>
    /// The pieces between the cuts, with cuts closer than <see cref="SameCut"/>
    /// counted once.
    /// </summary>
    private static Stroke[] SplitAt(Poly poly, Stroke source, List<float> cuts, bool sharpen)
    {
        var distinct = new List<float>(cuts.Count);
        // Relies on sorted cuts and compares with the last one kept: 0, 0.0008, 0.0016 keeps 0 and
        // 0.0016.
        foreach (float u in cuts)
            if (distinct.Count == 0 || u - distinct[distinct.Count - 1] > SameCut)
                distinct.Add(u);

        var pieces = new List<Stroke>(distinct.Count + 1);
        if (poly.Closed)
        {
            // n cuts make n pieces, with the last wrapping round to the first. With one cut, Make
            // gets u0 == u1 and opens the whole ring there.
            for (int i = 0; i < distinct.Count; i++)
                Add(pieces, Make(source, poly, distinct[i],
                    i + 1 < distinct.Count ? distinct[i + 1] : distinct[0], true, true, sharpen));
            return pieces.ToArray();
        }

        // n cuts make n + 1 pieces. A cut at 0 or at the end gives a zero-length piece, which Make
        // drops.
        Add(pieces, Make(source, poly, 0, distinct[0], false, true, sharpen));
        for (int i = 0; i + 1 < distinct.Count; i++)
            Add(pieces, Make(source, poly, distinct[i], distinct[i + 1], true, true, sharpen));
        Add(pieces, Make(source, poly, distinct[distinct.Count - 1], poly.Segments, true, false, sharpen));
        return pieces.ToArray();
    }

    private static void Add(List<Stroke> list, Stroke piece)
    {
        if (piece != null) list.Add(piece);
    }

    private static Poly PolyOf(Stroke stroke, Cache cache) =>
        cache != null ? cache.Of(stroke) : Poly.Of(stroke);

    /// <summary>
    /// A new stroke along the line from <paramref name="u0"/> to
    /// <paramref name="u1"/>, styled like the source. When sharpening, each end
    /// that is a cut is tapered. Null when the piece is too short to keep.
    /// </summary>
    private static Stroke Make(Stroke source, Poly poly, float u0, float u1,
        bool startCut, bool endCut, bool sharpen)
    {
        int segments = poly.Segments;
        // Example: on 10 segments, 8.5 to 1.5 becomes 8.5 to 11.5, taking joints 9, 0 and 1.
        if (poly.Closed && u1 <= u0) u1 += segments;

        var pts = new List<StrokePoint> { poly.At(u0) };
        // Only joints strictly inside (u0, u1) are taken. Integer ends come from At, so no point
        // is doubled.
        for (int i = (int)MathF.Floor(u0) + 1; i < MathF.Ceiling(u1); i++)
            pts.Add(poly.Closed ? poly.Pts[i % segments] : poly.Pts[i]);
        pts.Add(poly.At(u1));

        if (Length(pts) < MinPiece) return null;

        StrokeStyle style = source.Style;
        if (sharpen)
        {
            if (startCut) style = style with { Start = StrokeCap.Taper };
            if (endCut) style = style with { End = StrokeCap.Taper };
        }

        var piece = new Stroke(source.Color, source.Size, source.IsEraser,
            source.Fill, source.FillColor, source.Outline, source.SwatchId,
            source.FillSwatchId, false, style, source.Art, source.Shade);
        foreach (StrokePoint p in pts) piece.Add(p);
        return piece;
    }

    private static float Length(List<StrokePoint> pts)
    {
        float total = 0;
        for (int i = 1; i < pts.Count; i++)
            total += Vector2.Distance(new Vector2(pts[i - 1].X, pts[i - 1].Y),
                new Vector2(pts[i].X, pts[i].Y));
        return total;
    }

    /// <summary>Strokes the click is on, nearest first.</summary>
    private static List<Hit> Candidates(IReadOnlyList<Stroke> strokes, Vector2 click, float reach,
        Cache cache)
    {
        var found = new List<(float d, Hit hit)>();

        // Walks from the end of the list; the sort below then orders by distance.
        for (int i = strokes.Count - 1; i >= 0; i--)
        {
            Stroke stroke = strokes[i];
            if (stroke.IsEraser || stroke.Count < 2) continue;

            Poly poly = PolyOf(stroke, cache);
            // Example: reach 4 on a stroke of size 10 accepts clicks up to 9 from the line.
            float tolerance = reach + stroke.Size / 2f;

            // Nearest point along the flattened line.
            float best = float.MaxValue, at = 0;
            for (int s = 0; s < poly.Segments; s++)
            {
                float d = DistanceToSegment(click, poly.Pts[s], poly.Pts[s + 1], out float t);
                // On a tie the earlier segment keeps the hit.
                if (d >= best) continue;
                best = d;
                // u is whole segments plus the fraction along this one, the form Poly.At reads.
                at = s + t;
            }

            if (best > tolerance) continue;
            found.Add((best, new Hit(stroke, poly, at)));
        }

        found.Sort((a, b) => a.d.CompareTo(b.d));

        var hits = new List<Hit>(found.Count);
        foreach (var (_, hit) in found) hits.Add(hit);
        return hits;
    }

    /// <summary>
    /// Joints where the target's own line turns sharply, as u at the joint.
    /// Very short segments on either side are skipped.
    /// </summary>
    private static void AddCorners(Poly poly, List<float> found)
    {
        StrokePoint[] pts = poly.Pts;
        // An open line has no corner at its head or tail. A closed one also tests joint 0, whose
        // predecessor is pts[end - 1] because the last point repeats the first.
        for (int i = poly.Closed ? 0 : 1, end = poly.Segments; i < end; i++)
        {
            StrokePoint before = i == 0 ? pts[end - 1] : pts[i - 1];
            var a = new Vector2(pts[i].X - before.X, pts[i].Y - before.Y);
            var b = new Vector2(pts[i + 1].X - pts[i].X, pts[i + 1].Y - pts[i].Y);
            // 144 is 12 squared: segments under 12 units are too short to judge a turn by.
            if (a.LengthSquared() < 144 || b.LengthSquared() < 144) continue;

            // Atan2 of the cross and dot products gives the signed turn in [-π, π]; taking its
            // magnitude ignores direction.
            float turn = MathF.Abs(MathF.Atan2(a.X * b.Y - a.Y * b.X, Vector2.Dot(a, b)));
            if (turn < 0.65f) continue; // ~37 degrees in either direction

            // A corner cut lands exactly on the joint, at a whole u.
            found.Add(i);
        }
    }

    /// <summary>True when the click sits on one of the cuts itself.</summary>
    private static bool OnBoundary(Poly poly, List<float> cuts, Vector2 click, float radius)
    {
        foreach (float u in cuts)
        {
            StrokePoint p = poly.At(u);
            if (Vector2.Distance(click, new Vector2(p.X, p.Y)) < radius) return true;
        }

        return false;
    }

    private static float DistanceToSegment(Vector2 p, StrokePoint a, StrokePoint b, out float t)
    {
        var start = new Vector2(a.X, a.Y);
        var dir = new Vector2(b.X, b.Y) - start;
        float lengthSquared = dir.LengthSquared();
        // A degenerate segment measures to its start.
        t = lengthSquared < 1e-9f ? 0 : Math.Clamp(Vector2.Dot(p - start, dir) / lengthSquared, 0, 1);
        return Vector2.Distance(p, start + dir * t);
    }

    /// <summary>
    /// Places in the target's own line where it meets another stroke: each
    /// segment of the target against every segment of the other stroke. u
    /// counts whole segments on top of the proportion through one, the shape
    /// <see cref="Poly.At"/> reads back.
    /// </summary>
    private static void AddCrossings(Poly target, StrokePoint[] other, List<float> found)
    {
        for (int i = 0; i < target.Segments; i++)
        {
            var a = new Vector2(target.Pts[i].X, target.Pts[i].Y);
            var b = new Vector2(target.Pts[i + 1].X, target.Pts[i + 1].Y);

            for (int j = 0; j + 1 < other.Length; j++)
            {
                var c = new Vector2(other[j].X, other[j].Y);
                var d = new Vector2(other[j + 1].X, other[j + 1].Y);

                // A crossing at a joint is found by both segments meeting there, as i + 1 and (i +
                // 1) + 0. SplitAt merges the two.
                if (Cross(a, b, c, d, out float t))
                    found.Add(i + t);
            }
        }
    }

    /// <summary>Proportion along a→b where the two segments meet, if they do.</summary>
    private static bool Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out float t)
    {
        t = 0;
        var r = b - a;
        var s = d - c;
        // The 2D cross product of the two directions, which is zero when they are parallel.
        float denominator = r.X * s.Y - r.Y * s.X;

        // Parallel lines cross at nothing you could pick one point out of.
        if (MathF.Abs(denominator) < 1e-9f) return false;

        var qp = c - a;
        float along = (qp.X * s.Y - qp.Y * s.X) / denominator;
        float across = (qp.X * r.Y - qp.Y * r.X) / denominator;

        // The small margin lets touches at a segment's very end count despite rounding; the clamp
        // below pulls t back onto the segment.
        if (along < -1e-4f || along > 1f + 1e-4f || across < -1e-4f || across > 1f + 1e-4f)
            return false;

        t = Math.Clamp(along, 0, 1);
        return true;
    }

    /// <summary>A stroke's flattened line and whether it closes on itself.</summary>
    internal readonly record struct Poly(StrokePoint[] Pts, bool Closed)
    {
        /// <summary>
        /// For a closed line the last point repeats the first, so this count includes the closing
        /// edge.
        /// </summary>
        public int Segments => Pts.Length - 1;

        public static Poly Of(Stroke stroke)
        {
            StrokeSnapshot snap = stroke.Snapshot();
            StrokePoint[] flat = StrokeCurve.Flatten(snap);
            // A closed stroke with too few flattened points is treated as open, matching
            // SegmentCount.
            return new Poly(flat, snap.Closed && flat.Length > 2);
        }

        /// <summary>Position by segment and proportion through it.</summary>
        public StrokePoint At(float u)
        {
            int segments = Segments;
            // Double modulo because C# % keeps the sign: -0.5 on 10 segments becomes 9.5.
            if (Closed) u = ((u % segments) + segments) % segments;
            // Clamped so u == Segments on an open line reads the last segment at t = 1, not a
            // point past the end.
            int i = Math.Clamp((int)MathF.Floor(u), 0, segments - 1);
            float t = Math.Clamp(u - i, 0, 1);

            StrokePoint a = Pts[i], b = Pts[i + 1];
            return new StrokePoint(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t,
                a.Pressure + (b.Pressure - a.Pressure) * t);
        }
    }

    internal readonly record struct Hit(Stroke Stroke, Poly Poly, float U);
}
