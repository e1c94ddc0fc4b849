using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// A stroke's explicit path. Points are waypoints; the path between them passes
/// through each one, shaped by tangents turned smooth there. Export consumes
/// the flattened waypoints and ignores every tangent.
/// </summary>
public static partial class StrokeCurve
{
    // Fraction of the span between a point's neighbours that becomes its
    // automatic tangent.
    private const float Tension = 0.1875f;

    /// <summary>True when the path has been bent somewhere.</summary>
    public static bool IsCurved(StrokeSnapshot s)
    {
        foreach (StrokePoint p in s.Points)
            if (p.Smooth || p.Handles != null)
                return true;
        return false;
    }

    /// <summary>True when the stroke is handled as a path: closed or curved.</summary>
    public static bool IsPath(StrokeSnapshot s) => s.Closed || IsCurved(s);

    private static Vector2 Auto(ReadOnlySpan<StrokePoint> pts, bool closed, int i)
    {
        int n = pts.Length;
        // At the head or tail of an open path the point stands in for its missing neighbour, so
        // the tangent is built from one side only.
        StrokePoint prev = i > 0 ? pts[i - 1] : closed ? pts[n - 1] : pts[i];
        StrokePoint next = i < n - 1 ? pts[i + 1] : closed ? pts[0] : pts[i];
        // Example: neighbours at (0,0) and (16,0) give a tangent of (3,0), pointing from the
        // previous point towards the next.
        return new Vector2(next.X - prev.X, next.Y - prev.Y) * Tension;
    }

    // A closed path of one or two points is drawn open (see SegmentCount).
    private static bool Loops(ReadOnlySpan<StrokePoint> pts, bool closed) => closed && pts.Length > 2;

    /// <summary>
    /// Outgoing tangent of waypoint i, relative to it: its explicit out handle,
    /// the automatic tangent of a smooth point, or zero at a corner and at the
    /// tail of an open path.
    /// </summary>
    public static Vector2 OutHandle(ReadOnlySpan<StrokePoint> pts, bool closed, int i)
    {
        // An open path's tail, and any point of a one- or two-point path, has no following segment
        // to shape.
        if (!Loops(pts, closed) && i >= pts.Length - 1) return Vector2.Zero;
        StrokePoint p = pts[i];
        if (p.Handles is { } h) return h.Out;
        return p.Smooth ? Auto(pts, closed, i) : Vector2.Zero;
    }

    /// <summary>
    /// Incoming tangent of waypoint i, relative to it: its explicit in handle,
    /// the mirrored automatic tangent of a smooth point, or zero at a corner and
    /// at the head of an open path.
    /// </summary>
    public static Vector2 InHandle(ReadOnlySpan<StrokePoint> pts, bool closed, int i)
    {
        // The head of an open path, and any point of a one- or two-point path, has no segment
        // arriving at it.
        if (!Loops(pts, closed) && i <= 0) return Vector2.Zero;
        StrokePoint p = pts[i];
        if (p.Handles is { } h) return h.In;
        // Negated so a smooth point's in and out tangents lie on one line, which keeps the curve
        // from kinking there.
        return p.Smooth ? -Auto(pts, closed, i) : Vector2.Zero;
    }

    /// <summary>
    /// The two Bézier control points of segment i, in the path's own space, and
    /// whether the segment is a straight line (neither end has a tangent).
    /// </summary>
    public static (Vector2 C1, Vector2 C2, bool Straight) Controls(ReadOnlySpan<StrokePoint> pts, bool closed, int i)
    {
        StrokePoint a = pts[i];
        // The modulo wraps the closing segment of a loop back to waypoint 0.
        StrokePoint b = pts[(i + 1) % pts.Length];
        Vector2 outA = OutHandle(pts, closed, i);
        Vector2 inB = InHandle(pts, closed, (i + 1) % pts.Length);
        return (new Vector2(a.X, a.Y) + outA, new Vector2(b.X, b.Y) + inB,
            outA == Vector2.Zero && inB == Vector2.Zero);
    }

    /// <summary>Point at parameter t along segment i.</summary>
    public static Vector2 PointAt(ReadOnlySpan<StrokePoint> pts, bool closed, int i, float t)
    {
        StrokePoint a = pts[i];
        StrokePoint b = pts[(i + 1) % pts.Length];
        Vector2 from = new(a.X, a.Y), to = new(b.X, b.Y);
        (Vector2 c1, Vector2 c2, bool straight) = Controls(pts, closed, i);
        // Lerp keeps t proportional to distance. A cubic with its controls on the anchors draws
        // the same line but bunches points near the ends.
        if (straight) return Vector2.Lerp(from, to, t);
        float u = 1 - t;
        return u * u * u * from + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * to;
    }

    /// <summary>
    /// Segments in the path: one per waypoint when it closes, one fewer when
    /// open. One or two points stay open; closing straight back onto them only
    /// draws a doubled line.
    /// </summary>
    public static int SegmentCount(StrokeSnapshot s) =>
        s.Closed && s.Points.Length > 2 ? s.Points.Length : Math.Max(0, s.Points.Length - 1);

    /// <summary>
    /// The path as a list, one waypoint per joint with no handles. This is
    /// what export reads: it has exactly one point at every place the line
    /// changes direction, which is what corner detection and arc fitting rely on.
    /// </summary>
    /// <param name="segmentOf">
    /// For each returned point, the segment it belongs to. Segment <c>i</c> runs
    /// from waypoint <c>i</c> to waypoint <c>i+1</c>; the point at that join
    /// itself is both <c>i</c> and <c>i+1</c>. New waypoints the flattening
    /// inserts are tagged with the segment they begin, so a corner cut across
    /// one of them still gets sharpened.
    /// </param>
    public static StrokePoint[] Flatten(StrokeSnapshot s, out int[] segmentOf,
        int stepsPerCurve = 0)
    {
        var pts = s.Points;
        // Unbent strokes and strokes under two points come back as a copy. Point j is tagged with
        // segment j-1, and the head with 0.
        if (!IsPath(s) || pts.Length < 2)
        {
            segmentOf = new int[pts.Length];
            for (int j = 0; j < segmentOf.Length; j++) segmentOf[j] = Math.Max(0, j - 1);
            return pts.ToArray();
        }

        var list = new List<StrokePoint>();
        StrokePoint first = pts[0];
        // The head is a copy with its handles dropped. The inserted points are built without any.
        first.Handles = null;
        list.Add(first);
        var owner = new List<int> { 0 };

        // On a closed path the last segment ends at waypoint 0, so the list ends with a repeat of
        // the head. Poly relies on that to count the closing edge.
        int segments = SegmentCount(s);
        for (int i = 0; i < segments; i++)
        {
            (Vector2 c1, Vector2 c2, bool straight) = Controls(pts, s.Closed, i);
            StrokePoint b = pts[(i + 1) % pts.Length];

            // Straight edges only end at their anchors. A fixed count would
            // leave exported drawings faceting along every one of them.
            int steps = !straight ? stepsPerCurve > 0 ? stepsPerCurve :
                Steps(pts[i], c1, c2, b) : 1;

            // Starts at 1 because t = 0 is the previous segment's last point, which is already in
            // the list. j = steps lands exactly on waypoint b.
            for (int j = 1; j <= steps; j++)
            {
                float t = (float)j / steps;
                Vector2 point = PointAt(pts, s.Closed, i, t);
                // Pressure follows t linearly, not arc length.
                list.Add(new StrokePoint(point.X,
                    point.Y, pts[i].Pressure + (b.Pressure - pts[i].Pressure) * t));
                // Every added point, including the waypoint that ends the segment, is tagged with
                // segment i.
                owner.Add(i);
            }
        }

        segmentOf = owner.ToArray();
        return list.ToArray();
    }

    /// <summary>Flatten, discarding what it says about segments.</summary>
    public static StrokePoint[] Flatten(StrokeSnapshot s) => Flatten(s, out _);

    private static int Steps(StrokePoint a, Vector2 c1, Vector2 c2, StrokePoint b)
    {
        // The control polygon is never shorter than the curve, so this overestimates.
        float length = Vector2.Distance(new Vector2(a.X, a.Y), c1) +
            Vector2.Distance(c1, c2) + Vector2.Distance(c2, new Vector2(b.X, b.Y));
        // Roughly one step per 2 units: a polygon of 100 gives 50, one of 10 is raised to 8, and
        // one of 400 is capped at 96.
        return Math.Clamp((int)MathF.Ceiling(length / 2f), 8, 96);
    }

    /// <summary>
    /// How far along segment i the point (x,y) is closest to, by sampling. Only
    /// makes sense on a curved path, where a control point can bring the curve
    /// back near its own anchor and farther away in the middle.
    /// </summary>
    public static float NearestT(ReadOnlySpan<StrokePoint> pts, bool closed, int i, float x, float y)
    {
        const int samples = 64;
        float best = 0, bestD = float.MaxValue;
        // 65 samples, both ends included, so before clamping the answer is a multiple of 1/64.
        for (int s = 0; s <= samples; s++)
        {
            float t = s / (float)samples;
            Vector2 p = PointAt(pts, closed, i, t);
            float d = (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y);
            // Strict less-than keeps the lowest t on ties.
            if (d < bestD) { bestD = d; best = t; }
        }
        // Kept off 0 and 1 so the result never falls on an anchor itself.
        return Math.Clamp(best, 0.001f, 0.999f);
    }
}
