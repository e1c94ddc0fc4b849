using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Fits a stroke with cubic béziers (Schneider's algorithm): the samples are split at
/// sharp corners, each run between corners is fitted within a tolerance that counts
/// both position and width, and the result is a short list of anchors with handles.
/// </summary>
public static class CurveFit
{
    /// <remarks>
    /// Cosine of the angle between the directions before and after a point below which
    /// the point counts as a corner (a turn of about 70 degrees or more); a corner
    /// anchor gets <see cref="HandleMode.Free"/> handles.
    /// </remarks>
    public const float CornerCos = 0.34f;

    /// <summary>
    /// Caps the recursion depth. At this depth a segment is accepted whatever its error.
    /// </summary>
    private const int MaxDepth = 40;
    private const int NewtonRounds = 4;

    /// <param name="stroke">The stroke, for its points and the width at each sample.</param>
    /// <param name="tolerance">Allowed deviation, in canvas units, of the fitted curve from
    /// the samples, in position and in half the width.</param>
    /// <param name="cornerSpan">Distance, in canvas units, along the stroke before and after
    /// a point over which its turn is measured.</param>
    public static StrokePoint[] Fit(StrokeSnapshot stroke, float tolerance, float cornerSpan)
    {
        // Deduping comes before the size check, so a stroke with fewer than three distinct points
        // comes back as raw corner samples.
        var pts = Dedupe(stroke.Points);
        // A tolerance of zero or less skips fitting and returns the deduped samples without
        // handles.
        if (pts.Length < 3 || tolerance <= 0f)
            return pts;
        // A closed stroke with only three points falls through to the open fit.
        if (stroke.Closed && pts.Length >= 4)
            return FitClosed(stroke, pts, tolerance, MathF.Max(cornerSpan, tolerance));

        // The span is never smaller than the tolerance. The list always starts at 0 and ends at
        // the last index, so each consecutive pair bounds one run and neighbouring runs share an
        // index.
        var corners = Corners(pts, MathF.Max(cornerSpan, tolerance));
        var fitter = new Fitter(stroke, pts, tolerance, MathF.Max(cornerSpan, tolerance));
        for (var i = 0; i < corners.Count - 1; i++)
            fitter.Run(corners[i], corners[i + 1]);
        return fitter.Finish();
    }

    /// <remarks>
    /// A closed stroke is rotated so that it starts at its first corner, if it has one,
    /// fitted as an open run that returns to its start, and the first anchor then takes
    /// the in-handle of the last one. Without corners, the start is made smooth with a
    /// tangent shared by both ends of the loop.
    /// </remarks>
    private static StrokePoint[] FitClosed(
        StrokeSnapshot stroke, StrokePoint[] pts, float tolerance, float span)
    {
        // A last sample within half a tolerance of the first is dropped, because the cycle adds
        // the first point again as its end.
        if (Vector2.Distance(At(pts[0]), At(pts[^1])) < tolerance * 0.5f)
            pts = pts[..^1];

        var cycle = new List<StrokePoint>(pts.Length + 1);
        var corners = Corners(pts, span);
        // corners[0] is always the first point, which is a stroke's end and not
        // a real corner.
        var cut = corners.Count > 2 ? corners[1] : 0;
        // Rotates the loop so a real corner, when there is one, becomes the start and end, where a
        // corner anchor does no harm.
        for (var k = 0; k < pts.Length; k++)
            cycle.Add(pts[(cut + k) % pts.Length]);

        // The cycle's first point is repeated at the end, so the loop closes.
        cycle.Add(cycle[0]);
        pts = [.. cycle];

        // Recomputed because the rotation changed every index.
        var cornersInClosedPath = Corners(pts, span);
        var fitter = new Fitter(stroke, pts, tolerance, span);
        // The closing tangent exists only when the loop had no interior corner. It runs from the
        // second-to-last point to the second, across the seam, so both ends share one direction.
        var closing = corners.Count <= 2
            ? Unit(At(pts[1]) - At(pts[^2])) : (Vector2?)null;
        // End tangents point back into the run, so the last run gets -closing. Negating a null
        // Vector2? gives null, so loops with a corner keep the tangents taken from their samples.
        for (var i = 0; i < cornersInClosedPath.Count - 1; i++)
            fitter.Run(cornersInClosedPath[i], cornersInClosedPath[i + 1],
                i == 0 ? closing : null,
                i == cornersInClosedPath.Count - 2 ? -closing : null);

        var fitted = fitter.Finish();
        // With fewer than three anchors there is no loop to close, so the anchors are returned as
        // they are.
        if (fitted.Length < 3)
            return fitted;

        // The repeated end anchor is dropped; the first anchor takes its in-handle, and
        // is made smooth when the loop has no corner, so it closes without a kink.
        var last = fitted[^1].Handles;
        var first = fitted[0];
        var smooth = closing.HasValue;
        // The final anchor repeats the first point, so its in-handle belongs to the first anchor.
        fitted[0] = first with
        {
            Smooth = smooth,
            Handles = new AnchorHandles(
                last.InX, last.InY, first.Handles.OutX, first.Handles.OutY,
                smooth ? HandleMode.Smooth : HandleMode.Free),
        };
        return fitted[..^1];
    }

    // Repeated samples (the press and the first move, or ticks with no new data)
    // only confuse the fit.
    private static StrokePoint[] Dedupe(ReadOnlySpan<StrokePoint> points)
    {
        var kept = new List<StrokePoint>(points.Length);
        // A squared distance of 1e-6 means samples closer than 0.001 units are dropped. Clearing
        // the handles keeps incoming handles out of the fit.
        foreach (var p in points)
            if (kept.Count == 0 ||
                Vector2.DistanceSquared(At(kept[^1]), At(p)) >= 1e-6f)
                kept.Add(p with { Smooth = false, Handles = null });
        // The last kept point is replaced by the true last sample, so the stroke ends on the final
        // sample's data even when that sample was dropped as a near-duplicate.
        if (points.Length > 0 && kept.Count > 0)
            kept[^1] = points[^1] with { Smooth = false, Handles = null };
        return [.. kept];
    }

    // The stroke's corners: points where the direction from a span behind to the
    // point and from the point to a span ahead turns sharply. The sharpest candidate
    // is kept until the scan has moved more than a span past it, so one bend gives
    // one corner. The first and last points always bound the runs.
    private static List<int> Corners(StrokePoint[] pts, float span)
    {
        var along = Along(pts);
        var corners = new List<int> { 0 };
        // back trails i by at least a span, ahead leads it by at least a span, and best is the
        // pending candidate (-1 when there is none).
        int back = 0, ahead = 0, best = -1;
        float bestCos = CornerCos;
        for (var i = 1; i < pts.Length - 1; i++)
        {
            while (back + 1 < i && along[i] - along[back + 1] >= span) back++;
            while (ahead < i) ahead++;
            while (ahead < pts.Length - 1 && along[ahead] - along[i] < span) ahead++;
            // Points within a span of either end are never tested, so no corner lies that close to
            // the stroke's ends.
            if (along[i] - along[back] < span || along[ahead] - along[i] < span) continue;

            float c = Vector2.Dot(Unit(At(pts[i]) - At(pts[back])),
                                  Unit(At(pts[ahead]) - At(pts[i])));
            // Once the scan is more than a span past the candidate, the candidate is committed.
            // bestCos then resets, so the next candidate must again fall below CornerCos.
            if (best >= 0 && along[i] - along[best] > span)
                Close(corners, ref best, ref bestCos);
            // A 90° turn gives c = 0, which is below 0.34 and so counts as a corner.
            if (c < bestCos) { best = i; bestCos = c; }
        }
        // A candidate still pending when the scan ends is kept too.
        if (best >= 0) corners.Add(best);
        corners.Add(pts.Length - 1);
        return corners;
    }

    private static void Close(List<int> corners, ref int best, ref float bestCos)
    {
        corners.Add(best);
        best = -1;
        bestCos = CornerCos;
    }

    // Distance along the polyline at each point.
    private static float[] Along(StrokePoint[] pts)
    {
        var along = new float[pts.Length];
        for (var i = 1; i < pts.Length; i++)
            along[i] = along[i - 1] + Vector2.Distance(At(pts[i - 1]), At(pts[i]));
        return along;
    }

    private static Vector2 At(StrokePoint p) => new(p.X, p.Y);

    /// <summary>
    /// Returns zero instead of the NaN that Normalize gives for a zero vector.
    /// </summary>
    private static Vector2 Unit(Vector2 v)
        => v.LengthSquared() < 1e-12f ? Vector2.Zero : Vector2.Normalize(v);

    // Cubic Bernstein basis at t.
    private static (float b0, float b1, float b2, float b3) Basis(float t)
    {
        float s = 1f - t;
        return (s * s * s, 3f * s * s * t, 3f * s * t * t, t * t * t);
    }

    private static Vector2 Bezier(Vector2 p0, Vector2 c1, Vector2 c2, Vector2 p3, float t)
    {
        var (b0, b1, b2, b3) = Basis(t);
        return p0 * b0 + c1 * b1 + c2 * b2 + p3 * b3;
    }

    private sealed class Fitter(
        StrokeSnapshot stroke, StrokePoint[] pts, float tolerance, float tangentSpan)
    {
        private readonly List<StrokePoint> _anchors = [];
        /// <summary>
        /// True at the start of each run, so the run's first join is a Free corner.
        /// </summary>
        private bool _corner = true;

        public void Run(
            int first, int last, Vector2? start = null, Vector2? end = null)
        {
            _corner = true;
            // Each run between two corners starts at a corner anchor. Unless given, the
            // end tangents follow the direction of the samples near each end.
            FitCurve(first, last,
                start ?? EndTangent(first, last, forward: true),
                end ?? EndTangent(first, last, forward: false),
                depth: 0);
        }

        // The last anchor has nothing after it: it becomes a corner with no out-handle.
        public StrokePoint[] Finish()
        {
            if (_anchors.Count > 0)
            {
                var last = _anchors[^1];
                _anchors[^1] = last with
                {
                    Smooth = false,
                    Handles = new AnchorHandles(last.Handles.InX, last.Handles.InY, 0f, 0f, HandleMode.Free)
                };
            }
            return [.. _anchors];
        }

        // Fits the cubic to pts[first..last] with end tangents t1 (at pts[first])
        // and t2 (at pts[last]).
        private void FitCurve(int first, int last, Vector2 t1, Vector2 t2, int depth)
        {
            // With only two samples there is nothing inside to fit, so each handle is a third of
            // the chord along its tangent.
            if (last - first < 2)
            {
                var d = Vector2.Distance(At(pts[first]), At(pts[last])) / 3f;
                Add(first, last, At(pts[first]) + t1 * d, At(pts[last]) + t2 * d);
                return;
            }

            var u = ChordLength(first, last);
            var (c1, c2) = Generate(first, last, u, t1, t2);
            var (error, split) = MaxError(first, last, u, c1, c2);

            // Newton reparameterization only pays off when the fit is already close:
            // it is tried a few rounds while the error lies between the tolerance
            // and four times it, before falling back to splitting.
            for (var round = 0; round < NewtonRounds && error >= tolerance && error < tolerance * 4f; round++)
            {
                // Works on u in place. The next Generate and MaxError use the moved parameters.
                Reparameterize(first, last, u, c1, c2);
                (c1, c2) = Generate(first, last, u, t1, t2);
                (error, split) = MaxError(first, last, u, c1, c2);
            }

            // At MaxDepth the curve is accepted even when it is still over the tolerance.
            if (error < tolerance || depth >= MaxDepth)
            {
                Add(first, last, c1, c2);
                return;
            }

            // The two halves take opposite directions of one tangent, so the join between them is
            // smooth. MaxError keeps split inside the range, so pts[split-1] and pts[split+1]
            // exist.
            var centerTangent = CenterTangent(split);
            FitCurve(first, split, t1, centerTangent, depth + 1);
            FitCurve(split, last, -centerTangent, t2, depth + 1);
        }

        // Appends the segment first → last: starts the list with pts[first] if empty,
        // sets the out-handle of the current last anchor and adds pts[last] with its
        // in-handle. Joins inside a run are smooth; the first anchor of a run is a corner.
        private void Add(int first, int last, Vector2 c1, Vector2 c2)
        {
            var anchor = At(pts[first]);
            var end = At(pts[last]);

            if (_anchors.Count == 0)
                _anchors.Add(pts[first] with
                    { Handles = new AnchorHandles(0f, 0f, 0f, 0f, HandleMode.Free) });

            var last0 = _anchors[^1];
            var tangent = _corner ? HandleMode.Free : HandleMode.Smooth;
            // Smooth only for a join inside a run, and never for the very first anchor of the
            // result.
            _anchors[^1] = last0 with
            {
                Smooth = !_corner && _anchors.Count > 1,
                Handles = new AnchorHandles(
                    last0.Handles.InX, last0.Handles.InY,
                    c1.X - anchor.X, c1.Y - anchor.Y, tangent)
            };
            // The new end gets only its in-handle. Its out-handle comes from the next Add, or
            // stays zero after Finish.
            _anchors.Add(pts[last] with
                { Handles = new AnchorHandles(c2.X - end.X, c2.Y - end.Y, 0f, 0f, HandleMode.Free) });
            _corner = false;
        }

        // Tangent at the end of pts[first..last]: from the end anchor toward the first
        // sample at least half of tangentSpan away (or the other end), so that closely
        // spaced samples don't give a noisy direction.
        private Vector2 EndTangent(int first, int last, bool forward)
        {
            var anchor = forward ? first : last;
            var step = forward ? 1 : -1;
            var i = anchor + step;
            // Stops at the other end, so a run shorter than half the span takes its tangent from
            // the far end.
            while (i != (forward ? last : first) && Vector2.Distance(At(pts[i]), At(pts[anchor])) < tangentSpan * 0.5f)
                i += step;
            return Unit(At(pts[i]) - At(pts[anchor]));
        }

        // Tangent at a split point: from the sample after it toward the sample before it.
        private Vector2 CenterTangent(int i) => Unit(At(pts[i - 1]) - At(pts[i + 1]));

        // Chord parameterization of pts[first..last], normalized to [0, 1].
        private float[] ChordLength(int first, int last)
        {
            var u = new float[last - first + 1];
            for (var i = first + 1; i <= last; i++)
                u[i - first] = u[i - first - 1] + Vector2.Distance(At(pts[i - 1]), At(pts[i]));
            var total = u[^1];
            for (var i = 1; i < u.Length; i++)
                u[i] = total > 0f ? u[i] / total : (float)i / (u.Length - 1);
            return u;
        }

        // Solves the least-squares problem of placing the control points along
        // their tangents (Schneider). Falls back to chord/3 when the solution is
        // degenerate or out of range.
        private (Vector2 c1, Vector2 c2) Generate(int first, int last, float[] u, Vector2 t1, Vector2 t2)
        {
            var anchor = At(pts[first]);
            var end = At(pts[last]);
            float c11 = 0f, c12 = 0f, c22 = 0f, x1 = 0f, x2 = 0f;

            for (var i = 0; i < u.Length; i++)
            {
                var (b0, b1, b2, b3) = Basis(u[i]);
                var a1 = t1 * b1;
                var a2 = t2 * b2;
                // The sample minus the curve with both control points sitting on their anchors;
                // the handles must make up this remainder.
                var rhs = At(pts[first + i]) - (anchor * (b0 + b1) + end * (b2 + b3));
                c11 += Vector2.Dot(a1, a1);
                c12 += Vector2.Dot(a1, a2);
                c22 += Vector2.Dot(a2, a2);
                x1 += Vector2.Dot(a1, rhs);
                x2 += Vector2.Dot(a2, rhs);
            }

            // The 2×2 normal equations, solved by Cramer's rule.
            var det = c11 * c22 - c12 * c12;
            var chord = Vector2.Distance(anchor, end);
            var d1 = MathF.Abs(det) < 1e-12f ? 0f : (x1 * c22 - c12 * x2) / det;
            var d2 = MathF.Abs(det) < 1e-12f ? 0f : (c11 * x2 - c12 * x1) / det;
            // Handle lengths that are negative (against the tangent), under 0.1% of the chord or
            // over three chords are replaced on both sides. A chord of 30 gives handles of 10, and
            // the allowed range is 0.03 to 90.
            if (d1 < chord * 1e-3f || d2 < chord * 1e-3f || d1 > chord * 3f || d2 > chord * 3f)
                d1 = d2 = chord / 3f;

            return (anchor + t1 * d1, end + t2 * d2);
        }

        // Point of greatest deviation, which becomes the split point (Schneider).
        // The deviation at each sample is the larger of its distance to the curve and
        // half the difference between its width and the width interpolated linearly
        // between the two ends (<see cref="StrokeOutline.WidthAt"/>).
        private (float maxError, int split) MaxError(int first, int last, float[] u, Vector2 c1, Vector2 c2)
        {
            var p0 = At(pts[first]);
            var p3 = At(pts[last]);
            var w0 = StrokeOutline.WidthAt(stroke, pts[first]);
            var w1 = StrokeOutline.WidthAt(stroke, pts[last]);

            var max = 0f;
            // The middle is the split when no interior sample deviates at all.
            var split = (first + last) / 2;
            for (var i = 1; i < u.Length - 1; i++)
            {
                var position = Vector2.Distance(Bezier(p0, c1, c2, p3, u[i]), At(pts[first + i]));
                // Halved because the width spreads equally on both sides of the centre line.
                var widthError = MathF.Abs(StrokeOutline.WidthAt(stroke, pts[first + i])
                    - (w0 + (w1 - w0) * u[i])) / 2f;
                var error = MathF.Max(position, widthError);
                if (error > max) { max = error; split = first + i; }
            }
            // Keeps the split strictly inside, so both halves shrink and the recursion makes
            // progress.
            return (max, Math.Clamp(split, first + 1, last - 1));
        }

        // Schneider's re-parameterization: moves each u by one Newton step toward
        // where the curve comes closest to its sample.
        private void Reparameterize(int first, int last, float[] u, Vector2 c1, Vector2 c2)
        {
            var p0 = At(pts[first]);
            var p3 = At(pts[last]);
            for (var i = 1; i < u.Length - 1; i++)
            {
                var t = u[i];
                var diff = Bezier(p0, c1, c2, p3, t) - At(pts[first + i]);
                var d1 = 3f * ((1f - t) * (1f - t) * (c1 - p0)
                    + 2f * (1f - t) * t * (c2 - c1) + t * t * (p3 - c2));
                var d2 = 6f * ((1f - t) * (c2 - 2f * c1 + p0) + t * (p3 - 2f * c2 + c1));
                var denominator = Vector2.Dot(d1, d1) + Vector2.Dot(diff, d2);
                // A near-zero denominator would make the Newton step blow up, so that sample keeps
                // its u. The clamp keeps the parameter within the curve.
                if (MathF.Abs(denominator) > 1e-9f)
                    u[i] = Math.Clamp(t - Vector2.Dot(diff, d1) / denominator, 0f, 1f);
            }
        }
    }
}
