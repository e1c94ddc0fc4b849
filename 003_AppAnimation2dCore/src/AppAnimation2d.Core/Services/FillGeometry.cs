namespace AppAnimation2d.Core;

/// <summary>
/// Geometry decisions of the Bucket fill. A closed drag of marching points does not
/// always come back as a closed polygon; this Core type decides, from the points alone, whether
/// the path is the nearly-closed loop shape, and prepares outlines for filling; the canvas
/// recomposes the outline itself when it is.
/// </summary>
public static class FillGeometry
{
    // A bucket fill's defining gesture: the thinnest stroke size.
    public const float BucketStrokeSize = 0.5f;

    // How close to closed counts: the gap back to the start, against the whole path.
    private const float LoopRatio = 0.35f;

    /// <summary>
    /// Whether the stroke is a bucket fill's marching outline: a fill, not eraser, at the
    /// thinnest size.
    /// </summary>
    public static bool IsBucketFill(StrokeSnapshot s) =>
        s.Fill && !s.IsEraser && s.Size <= BucketStrokeSize;

    /// <summary>The path's arc length, in the points' own units.</summary>
    public static float PathLength(ReadOnlySpan<StrokePoint> pts)
    {
        var length = 0f;
        // Zero for an empty or single-point span.
        for (var i = 1; i < pts.Length; i++) length += Dist(pts[i - 1], pts[i]);
        return length;
    }

    /// <summary>
    /// Whether the path is nearly closed: at least eight points, and its last point comes back
    /// to its first by a gap that is nonzero but small against the whole path.
    /// </summary>
    public static bool IsNearlyClosed(ReadOnlySpan<StrokePoint> pts)
    {
        // Fewer than eight points never counts as a loop, however short the gap.
        if (pts.Length < 8) return false;
        var length = PathLength(pts);
        var gap = Dist(pts[0], pts[^1]);
        // A gap at or below 0.01 is treated as already closed and excluded. Above it, the gap must
        // be at most 35% of the length: a 100-unit path may gap up to 35.
        return gap > 0.01f && gap <= length * LoopRatio;
    }

    /// <summary>
    /// Whether (x, y) lies inside the polygon the points outline, closed back to the first point,
    /// by the even-odd rule: a ray to the right crosses its edges an odd number of times.
    /// </summary>
    public static bool Inside(ReadOnlySpan<StrokePoint> pts, float x, float y)
    {
        var inside = false;
        // j trails i and starts at the last point, so the closing edge last→first is tested too.
        // An empty span is outside.
        for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
        {
            // Skips edges not straddling y, horizontal ones included, so the division below never
            // divides by zero.
            if ((pts[i].Y > y) == (pts[j].Y > y)) continue;
            var crossX = (pts[j].X - pts[i].X) * (y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X;
            if (x < crossX) inside = !inside;
        }
        return inside;
    }

    public static float Dist(StrokePoint a, StrokePoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Cuts the outline through the hole once, bridging the two rims' nearest corners with a
    /// two-point detour: "outer, then hole, then outer again" is one simple polygon the engine
    /// fills with the even-odd rule as a ring – the wood under the staff survives, the staff
    /// stays out.
    /// </summary>
    public static StrokePoint[] BridgeHole(StrokePoint[] outer, StrokePoint[] hole)
    {
        // Under three points the hole cannot bound an area, and the same outer array comes back.
        if (hole.Length < 3) return outer;
        var bestO = 0;
        var bestH = 0;
        var best = float.MaxValue;
        // Compares every outer point with every hole point. Only a strictly nearer pair replaces
        // the best, so ties keep the earliest.
        for (var o = 0; o < outer.Length; o++)
            for (var h = 0; h < hole.Length; h++)
            {
                var d = Dist(outer[o], hole[h]);
                if (d >= best) continue;
                best = d;
                bestO = o;
                bestH = h;
            }

        var bridged = new List<StrokePoint>(outer.Length + hole.Length + 2);
        // The result is outer up to bestO, the whole hole from bestH back round to bestH, then
        // outer from bestO again. That is outer + hole + 2 points: with outer 4, hole 3, bestO 1,
        // bestH 2 it is o0 o1 h2 h0 h1 h2 o1 o2 o3.
        for (var i = 0; i <= bestO; i++) bridged.Add(outer[i]);
        for (var i = 0; i <= hole.Length; i++) bridged.Add(hole[(bestH + i) % hole.Length]);
        for (var i = bestO; i < outer.Length; i++) bridged.Add(outer[i]);
        return bridged.ToArray();
    }

    /// <summary>
    /// The explored outline with its redundant samples dropped. The timeline's sample
    /// span can be seconds of draw while the mark is only a screen span: Ramer–Douglas–Peucker
    /// keeps every point farther than <paramref name="epsilon"/> from the chord it would
    /// replace and drops the near-collinear samples, so the outline stays a faithful copy of
    /// the sampled curve.
    /// </summary>
    public static StrokePoint[] Simplify(IReadOnlyList<StrokePoint> pts, float epsilon)
    {
        // Under four points the input is returned as a copy, unsimplified.
        if (pts.Count < 4) return pts.ToArray();
        var keep = new bool[pts.Count];
        keep[0] = keep[^1] = true;

        // An explicit stack keeps a long outline from deepening the call stack.
        var stack = new Stack<(int From, int To)>();
        stack.Push((0, pts.Count - 1));
        while (stack.Count > 0)
        {
            var (from, to) = stack.Pop();
            var far = -1;
            // Starting at epsilon means only a point strictly farther than epsilon splits the
            // span.
            var farDist = epsilon;
            for (var i = from + 1; i < to; i++)
            {
                var d = SegmentDistance(pts[i], pts[from], pts[to]);
                if (d <= farDist) continue;
                far = i;
                farDist = d;
            }

            // No point beyond epsilon: every interior point of this span is dropped.
            if (far < 0) continue;
            keep[far] = true;
            stack.Push((from, far));
            stack.Push((far, to));
        }

        var kept = new List<StrokePoint>();
        for (var i = 0; i < pts.Count; i++)
            if (keep[i]) kept.Add(pts[i]);
        return kept.ToArray();
    }

    private static float SegmentDistance(StrokePoint p, StrokePoint a, StrokePoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // A degenerate chord, such as coinciding first and last points, falls back to the distance
        // to that point.
        if (len2 < 1e-9f) return Dist(p, a);
        // Clamping t measures to the segment, not the infinite line, so points past either end are
        // judged by the nearer endpoint.
        var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0f, 1f);
        // Dist reads only X and Y; the other constructor arguments merely fill the point.
        return Dist(p, new StrokePoint(a.X + t * dx, a.Y + t * dy, 1f, false, null));
    }
}
