using System;
using System.Buffers;
using System.Collections.Generic;
using System.Numerics;

namespace AppAnimation2d.Core.Puppeteer;

/// <summary>
/// Shape overlap matching. The visible strokes of two frames are matched by what they overlap, not by
/// their list positions; a <see cref="TurnShapeFill">turning flat drawing</see> is then redrawn from the
/// matched outline of its neighbouring columns.
///
/// A drawn outline is irregularly sampled and its edges start where the artist first touched, so it is
/// first resampled evenly along its length. Both outlines are then aligned for their turn or placement.
/// The stroke count and the sample count are only a cap: a detailed outline has more samples than the
/// layout reserved for it.
/// </summary>
public static class ShapeFit
{
    /// <summary>
    /// Per-stroke sample bounds used by Layout. Shrink can later push a count below MinClosed or
    /// MinOpen, down to 3.
    /// </summary>
    public const int MinClosed = 24, MinOpen = 4, MaxPerStroke = 256;

    /// <summary>Samples per world unit for the density estimate. Fixed, so the same strokes always
    /// get the same cap; it is a ceiling that rarely binds — <see cref="MaxPerStroke"/> does.</summary>
    private const float Density = 96f;

    /// <summary>Score charged to matching a filled region against a line.</summary>
    private const float FillPenalty = 4f;
    /// <summary>Score charged to matching a closed outline against an open stroke.</summary>
    private const float ClosedPenalty = 1f;
    /// <summary>
    /// Charged when the line or the fill colour differs. It is the smallest penalty, so position,
    /// filling and closedness decide a match before colour does.
    /// </summary>
    private const float ColorPenalty = 0.5f;
    /// <summary>Keep the positional match unless the turned one is clearly better: a flat shape is
    /// perfectly symmetric, so an exact tie must not flip the fill mirror-wise.</summary>
    private const float ShiftMargin = .7f;

    /// <summary>
    /// The visible strokes a tool drew, in order. An eraser stroke removes marks instead of adding any:
    /// counting it would shift the matching and the sample budget by a stroke that draws nothing.
    /// </summary>
    public static List<StrokeSnapshot> Drawn(IReadOnlyList<StrokeSnapshot> drawing)
    {
        // Keeps drawing order. Layout, Points and Fit each call this separately and index its
        // result as the same stroke list. Strokes with no points are dropped, so Box never sees an
        // empty stroke.
        var drawn = new List<StrokeSnapshot>(drawing.Count);
        foreach (var stroke in drawing)
            if (!stroke.IsEraser && stroke.Points.Count > 0)
                drawn.Add(stroke);
        return drawn;
    }

    /// <summary>
    /// The stroke with its ends joined: a filled shape's outline, and whatever the artist closed by hand.
    /// An open stroke has a first and a last moment to preserve; a shape has only its winding.
    /// </summary>
    public static bool IsClosed(StrokeSnapshot s) => s.Closed || s.Fill;

    /// <summary>
    /// Samples each drawn stroke will have, in drawing order. The budget is split by length so a long
    /// line is not sampled as coarsely as a dot. One value per stroke, simultaneously the stride
    /// counts/offsets upload and the cell layout fitting reads from, so the two cannot disagree.
    /// </summary>
    public static int[] Layout(IReadOnlyList<StrokeSnapshot> drawing)
    {
        var drawn = Drawn(drawing);
        float size = SizeOf(drawn);

        var counts = new int[drawn.Count];
        int total = 0;
        for (int i = 0; i < drawn.Count; i++)
        {
            bool closed = IsClosed(drawn[i]);
            // The length is relative to the drawing's larger box side, so scaling the whole
            // drawing keeps the counts. For example, a stroke half as long as the drawing is wide
            // wants round(0.5 × 96) = 48 samples.
            int wanted = (int)MathF.Round(Length(Polyline(drawn[i]), closed) / size * Density);
            counts[i] = Math.Clamp(wanted, closed ? MinClosed : MinOpen, MaxPerStroke);
            total += counts[i];
        }

        // 1024 is the total cell budget.
        if (total > 1024)
            Shrink(counts, total);
        return counts;
    }

    /// <summary>Pull every stroke below the cap. The scale is applied to them all, so the relative detail
    /// each one was given is kept; floor 3, so a detailed stroke cannot round down to a sliver.</summary>
    private static void Shrink(int[] counts, int total)
    {
        // For example, a total of 2048 gives scale 0.5, so 256 becomes 128 and 24 becomes 12.
        // Truncation keeps the sum at or under 1024 unless the floor of 3 lifts some counts.
        float scale = 1024f / total;
        for (int i = 0; i < counts.Length; i++)
            counts[i] = Math.Max(3, (int)(counts[i] * scale));
    }

    /// <summary>
    /// Every drawn stroke resampled evenly along its length, in the same order <paramref name="layout"/>
    /// counts them. Open strokes run across their samples, closed ones around them, the same way regardless of how
    /// the outline was drawn. Stroke <c>i</c> fills the same slice <c>layout[..i]</c> sums to, which is
    /// what lets the cells be split back out into per-stroke runs.
    /// </summary>
    public static Vector2[] Points(IReadOnlyList<StrokeSnapshot> drawing, int[] layout)
    {
        var drawn = Drawn(drawing);

        // Sized from the caller's layout, not recomputed. Cells beyond the last drawn stroke keep
        // the default zero vector.
        int total = 0;
        foreach (var count in layout) total += count;

        var points = new Vector2[total];
        int at = 0;
        for (int i = 0; i < layout.Length && i < drawn.Count; i++)
        {
            Resample(Polyline(drawn[i]), IsClosed(drawn[i]), points.AsSpan(at, layout[i]));
            at += layout[i];
        }
        return points;
    }

    /// <summary>
    /// Fills <paramref name="dest"/> with the matching drawn stroke's outline, resampled the way
    /// <see cref="Points"/> numbers the same cells. A stroke with no match in the frame is left unset:
    /// there is nothing to interpolate towards and guessing would draw a line to nowhere.
    /// <paramref name="reference"/> is the cells already numbered, and <paramref name="known"/> has one
    /// slot per matched stroke.
    ///
    /// A matched closed outline is then aligned with the reference: rotated to the same starting cell.
    /// Order alone does not give it, so frames that are each correct would still differ in where they
    /// begin. An open stroke is aligned onto its reference's direction, which is what keeps its end
    /// in the end it started at.
    ///
    /// The order of the cells inside the slice is part of the contract with the shader: the weights
    /// stream, so whatever this writes is what it blends, and every frame must lay each stroke out the
    /// same way.
    /// </summary>
    public static void Fit(IReadOnlyList<StrokeSnapshot> template, int[] layout, Vector2[] reference,
        IReadOnlyList<StrokeSnapshot> view, Span<Vector2> dest, Span<bool> known)
    {
        var drawn = Drawn(template);
        var viewed = Drawn(view);
        var match = Match(drawn, viewed);

        int at = 0;
        for (int i = 0; i < layout.Length && i < drawn.Count; i++)
        {
            int cells = layout[i];
            // Indexed by template stroke, so known needs a slot for every stroke the loop reaches.
            known[i] = match[i] >= 0;
            if (known[i])
            {
                bool closed = IsClosed(drawn[i]);
                // Uses the template stroke's closedness, not the viewed one's, so dest is sampled
                // the same way as reference.
                Resample(Polyline(viewed[match[i]]), closed, dest.Slice(at, cells));
                Align(reference.AsSpan(at, cells), dest.Slice(at, cells), closed);
            }
            // Advances for unmatched strokes too, so every slice stays where the layout puts it.
            at += cells;
        }
    }

    /// <summary>
    /// Each stroke of the template to the stroke of <paramref name="b"/> it overlaps most, where
    /// overlap is measured the way <see cref="Cost(StrokeSnapshot, StrokeSnapshot, float)"/> defines: by
    /// where the strokes sit, what is filled, what carries colour and whether the outline is closed.
    /// Greedy rather than optimal, best pair first. At most one match per stroke.
    /// </summary>
    public static int[] Match(List<StrokeSnapshot> a, List<StrokeSnapshot> b)
    {
        var match = new int[a.Count];
        Array.Fill(match, -1);

        // Costs are scaled by the template's extent only.
        float size = SizeOf(a);

        var claimed = new bool[b.Count];
        // Each round claims the single cheapest remaining pair, so the loop runs at most min(a, b)
        // rounds.
        var pairs = Math.Min(a.Count, b.Count);
        for (int n = 0; n < pairs; n++)
        {
            int bestA = -1, bestB = -1;
            float best = float.MaxValue;
            for (int i = 0; i < a.Count; i++)
            {
                if (match[i] >= 0) continue;
                for (int j = 0; j < b.Count; j++)
                {
                    if (claimed[j]) continue;
                    var cost = Cost(a[i], b[j], size);
                    // A strict comparison, so on a tie the earliest i, then the earliest j, wins.
                    if (cost >= best) continue;
                    (bestA, bestB, best) = (i, j, cost);
                }
            }
            // bestA stays -1 only if every remaining cost is at least float.MaxValue. Those
            // strokes stay unmatched.
            if (bestA < 0) break;

            match[bestA] = bestB;
            claimed[bestB] = true;
        }
        return match;
    }

    /// <summary>How poorly two strokes overlap, in units of the drawing's size. Measured between box
    /// centres rather than outlines, so the score is just as willing to say two strokes are far apart.</summary>
    private static float Cost(StrokeSnapshot a, StrokeSnapshot b, float size)
    {
        // For example, centres half the drawing size apart cost 0.25. FillPenalty 4 matches
        // centres two sizes apart.
        float cost = Vector2.DistanceSquared(Center(a), Center(b)) / (size * size);
        if (a.Fill != b.Fill) cost += FillPenalty;
        if (IsClosed(a) != IsClosed(b)) cost += ClosedPenalty;
        if (a.Color != b.Color || a.FillColor != b.FillColor) cost += ColorPenalty;
        return cost;
    }

    /// <summary>
    /// A stroke as an outline in world space, the counterpart of
    /// <see cref="StrokeCurve.Flatten"/>: the same polyline the shader draws is laid over the artwork,
    /// so the two can only differ by how many cells it was cut into.
    /// </summary>
    public static Vector2[] Polyline(StrokeSnapshot s)
    {
        var flat = StrokeCurve.Flatten(s);
        var poly = new Vector2[flat.Length];
        for (int i = 0; i < flat.Length; i++)
            poly[i] = new Vector2(flat[i].X, flat[i].Y);
        return poly;
    }

    /// <summary>Total length along the polyline, the closing edge included for a closed one.</summary>
    private static float Length(Vector2[] poly, bool closed)
    {
        float length = 0f;
        // An open stroke of n points has n − 1 edges. A single point gives 0 edges and length 0.
        int edges = closed ? poly.Length : poly.Length - 1;
        for (int i = 0; i < edges; i++)
            length += Vector2.Distance(poly[i], poly[(i + 1) % poly.Length]);
        return length;
    }

    /// <summary>
    /// Resamples by arc length rather than along t. A traced outline packs most of its samples where
    /// the pointer moved slowly and has none along an edge it passed quickly, so an evenly spaced
    /// parameter bunches every spacing and leaves holes. Equal arc length cannot, by construction.
    ///
    /// An open stroke is sampled across the cells from its first point to its last, so what begins the
    /// line still begins it. A closed outline is sampled around them: one sample per equal share of its
    /// length, the closing edge included.
    /// </summary>
    public static void Resample(Vector2[] poly, bool closed, Span<Vector2> dest)
    {
        int cells = dest.Length;
        // An empty dest or an empty poly leaves dest untouched.
        if (cells == 0 || poly.Length == 0) return;

        int n = poly.Length;
        int edges = closed ? n : n - 1;  // Counted for the edges we sample only: one per gap an open stroke has.

        float length = Length(poly, closed);
        if (edges < 1 || length < 1e-6f)
        {
            dest.Fill(poly[0]);  // A stroke whose every point is the same cannot be resampled: there is no direction to take.
            return;
        }

        // A closed outline divides by cells, so its last sample stops one step short of point 0
        // and is not a duplicate of it. For example, length 12 over 6 cells gives 0, 2, …, 10. An
        // open stroke divides by cells − 1, so both ends land on samples: length 10 over 6 cells
        // gives 0, 2, …, 10.
        float step = closed ? length / cells : length / Math.Max(1, cells - 1);

        float acc = 0f;
        int edge = 0;
        float seg = Vector2.Distance(poly[0], poly[1 % n]);

        for (int i = 0; i < cells; i++)
        {
            // The Min stops float rounding from carrying the target past the end.
            float target = MathF.Min(i * step, length);

            // Never moves past the last edge. Any leftover float error is absorbed by the clamp on
            // f.
            while (acc + seg < target && edge < edges - 1)
            {
                acc += seg;
                edge++;
                seg = Vector2.Distance(poly[edge], poly[(edge + 1) % n]);
            }

            float f = seg < 1e-6f ? 0f : Math.Clamp((target - acc) / seg, 0f, 1f);  // An edge drawn as one point has nowhere between its ends.
            dest[i] = Vector2.Lerp(poly[edge], poly[(edge + 1) % n], f);
        }

        if (!closed) return;

        // Fixed into a direction before any matching, which is what removes the ambiguity between the two.
        if (Area(dest) < 0) dest.Slice(1).Reverse();

        // This must come after the winding fix: reversing after rotating would move the top away
        // from cell 0.
        Rotate(dest, Top(dest));
    }

    /// <summary>Cell 0 must mean something, and every outline needs the same meaning. The topmost point
    /// is the natural choice: it reads as where the shape begins, it is stable under the small motion
    /// tracing already introduces, and it breaks the only true tie it could meet by taking the one on
    /// the left.</summary>
    private static int Top(ReadOnlySpan<Vector2> pts)
    {
        int top = 0;
        for (int i = 1; i < pts.Length; i++)
            if (pts[i].Y < pts[top].Y || (pts[i].Y == pts[top].Y && pts[i].X < pts[top].X)) top = i;
        return top;
    }

    /// <summary>
    /// A left rotation: cell i takes the old cell i + shift. Needs n &gt; 0 and shift ≥ 0. The
    /// rented array may be longer than n, and only its first n slots are used.
    /// </summary>
    private static void Rotate(Span<Vector2> shape, int shift)
    {
        int n = shape.Length;
        if (shift % n == 0) return;

        var copy = ArrayPool<Vector2>.Shared.Rent(n);
        shape.CopyTo(copy);
        for (int i = 0; i < n; i++)
            shape[i] = copy[(i + shift) % n];
        ArrayPool<Vector2>.Shared.Return(copy);
    }

    /// <summary>
    /// Rotates <paramref name="shape"/> to correspond with <paramref name="reference"/>, whose cells
    /// are numbered already, or reverses it when it is an open stroke running the other way. Both cover
    /// the same stroke, so they have the same n.
    ///
    /// The shape's centre and scale are taken out before comparing: a shape is still recognisable once
    /// drawn bigger, smaller or elsewhere.
    /// </summary>
    public static void Align(ReadOnlySpan<Vector2> reference, Span<Vector2> shape, bool closed)
    {
        int n = shape.Length;
        // When the lengths differ, shape is left unaligned.
        if (n < 2 || reference.Length != n) return;

        var cr = Centroid(reference);
        var cs = Centroid(shape);
        float sr = Size(reference);
        // Size never returns below 0.001, so a point-like outline does not divide by zero.
        float ss = Size(shape);

        if (!closed)
        {
            // Reverses only when the reversed order is strictly better, so a tie keeps the drawn
            // direction.
            bool flip = Cost(reference, shape, cr, cs, sr, ss, 0, true) < Cost(reference, shape, cr, cs, sr, ss, 0, false);
            if (flip) shape.Reverse();
            return;
        }

        int best = 0;
        // Another shift must beat 70% of the unshifted cost. For example, with an unshifted cost
        // of 10, a shift needs a cost below 7.
        float bestCost = Cost(reference, shape, cr, cs, sr, ss, 0, false) * ShiftMargin;
        for (int shift = 1; shift < n; shift++)
        {
            float cost = Cost(reference, shape, cr, cs, sr, ss, shift, false);
            if (cost >= bestCost) continue;
            (best, bestCost) = (shift, cost);
        }
        Rotate(shape, best);
    }

    /// <summary>Sum of squared distances between reference[i] and shape[(i + shift) % n], both normalised to
    /// their own centre and size. Summed rather than averaged: the error has to grow with how many
    /// cells disagree. Reversed compares against the mirror image instead, end to end.</summary>
    private static float Cost(ReadOnlySpan<Vector2> reference, ReadOnlySpan<Vector2> shape,
        Vector2 cr, Vector2 cs, float sr, float ss, int shift, bool reversed)
    {
        int n = shape.Length;
        float cost = 0f;
        for (int i = 0; i < n; i++)
        {
            // Reversed ignores shift; only the open-stroke path asks for it, and only with shift
            // 0.
            int j = reversed ? n - 1 - i : (i + shift) % n;
            cost += Vector2.DistanceSquared((reference[i] - cr) / sr, (shape[j] - cs) / ss);
        }
        return cost;
    }

    /// <summary>The signed area (positive counter-clockwise in the shoelace sense).</summary>
    private static float Area(ReadOnlySpan<Vector2> pts)
    {
        float area = 0;
        for (int i = 0; i < pts.Length; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Length];
            // The shoelace term for the edge from a to b, with the last point wrapping to the
            // first.
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2;
    }

    private static Vector2 Centroid(ReadOnlySpan<Vector2> pts)
    {
        var sum = Vector2.Zero;
        foreach (var p in pts) sum += p;
        return sum / pts.Length;
    }

    private static float Size(ReadOnlySpan<Vector2> pts)
    {
        var min = new Vector2(float.MaxValue);
        var max = new Vector2(float.MinValue);
        foreach (var p in pts)
        {
            min = Vector2.Min(min, p);
            max = Vector2.Max(max, p);
        }
        // Floored like SizeOf, so dividing by it is always finite.
        return MathF.Max(0.001f, MathF.Max(max.X - min.X, max.Y - min.Y));
    }

    private static Vector2 Center(StrokeSnapshot s)
    {
        var (min, max) = Box(s);
        return (min + max) / 2;
    }

    private static (Vector2 Min, Vector2 Max) Box(StrokeSnapshot s)
    {
        var min = new Vector2(float.MaxValue);
        var max = new Vector2(float.MinValue);
        foreach (var p in s.Points)
        {
            min = Vector2.Min(min, new Vector2(p.X, p.Y));
            max = Vector2.Max(max, new Vector2(p.X, p.Y));
        }
        // Only called on drawn strokes, which always have points. Otherwise this would return the
        // inverted sentinel box.
        return (min, max);
    }

    private static float SizeOf(List<StrokeSnapshot> drawn)
    {
        var min = new Vector2(float.MaxValue);
        var max = new Vector2(float.MinValue);
        foreach (var s in drawn)
        {
            var (lo, hi) = Box(s);
            min = Vector2.Min(min, lo);
            max = Vector2.Max(max, hi);
        }
        // An empty drawing gets size 1. A single-point drawing gets 0.001 instead of zero.
        return drawn.Count == 0 ? 1f : MathF.Max(0.001f, MathF.Max(max.X - min.X, max.Y - min.Y));
    }
}
