/*
 * Finds strokes under a point or inside a box, measures the combined bounds of a set of strokes,
 * and builds the affine matrices used to move, scale, rotate or flip them. HitTest scans from the
 * end of the list and defers to Hits. Hits flattens curves, then tests distance against half the
 * stroke size plus tolerance, and polygon containment for filled strokes. InBox tests the
 * unflattened points against the box and, in crossing mode, also tests each segment against the
 * box. Scale, Rotate and Flip pivot around a given point.
 */
using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Pick strokes, compute the bounding box of a set of strokes and build transformations.
/// Hit tests take each stroke's width plus a tolerance into account.
/// </summary>
public static class SelectionTools
{
    /// <summary>Topmost non-eraser stroke under the point (x, y), or null.</summary>
    public static Stroke? HitTest(IReadOnlyList<Stroke> strokes, float x, float y, float tolerance)
    {
        // Scanning from the last index returns the latest-drawn stroke among those hit.
        for (int i = strokes.Count - 1; i >= 0; i--)
        {
            var stroke = strokes[i];
            if (!stroke.IsEraser && Hits(stroke.Snapshot(), x, y, tolerance)) return stroke;
        }
        return null;
    }

    private static bool Hits(StrokeSnapshot s, float x, float y, float tolerance)
    {
        // A point within half the brush size plus tolerance of the line counts as a hit; for
        // example, size 6 and tolerance 2 give a reach of 5.
        float reach = s.Size / 2 + tolerance;
        var pts = StrokeCurve.Flatten(s);
        if (pts.Length == 0) return false;
        // A single point has no segments, so it is hit as a dot of radius reach.
        if (pts.Length == 1) return Distance(x, y, pts[0].X, pts[0].Y) <= reach;

        //填充的笔迹在其区域内任何位置都能被点中。
        if (s.Fill && pts.Length >= 3 && Inside(pts, x, y)) return true;

        // A stroke without an outline can only be hit inside its fill.
        if (!s.Outline) return false;
        for (int i = 1; i < pts.Length; i++)
            if (DistanceToSegment(x, y, pts[i - 1], pts[i]) <= reach) return true;
        return false;
    }

    /// <summary>
    /// 框选笔迹:包含(整条笔迹都在框内)或交叉(至少碰到框)。
    /// </summary>
    public static List<Stroke> InBox(IReadOnlyList<Stroke> strokes, Box box, bool crossing)
    {
        var hits = new List<Stroke>();
        foreach (var stroke in strokes)
        {
            if (stroke.IsEraser) continue;
            var points = stroke.Snapshot().Points;
            // Strokes without points never match, even in contain mode, where All would be
            // vacuously true.
            if (points.Length == 0) continue;
            bool match;
            if (crossing)
            {
                match = points.Any(p => Contains(box, p.X, p.Y));
                //没有点落在框内时,线段仍可能穿过框。
                for (int i = 1; !match && i < points.Length; i++)
                    match = SegmentTouchesBox(box, points[i - 1], points[i]);
            }
            else
            {
                // Containment needs every point inside the box; stroke width is not taken into
                // account.
                match = points.All(p => Contains(box, p.X, p.Y));
            }
            if (match) hits.Add(stroke);
        }
        return hits;
    }

    /// <summary>Bounding box of the strokes including their width, or null when there are no points.</summary>
    public static Box? Bounds(IEnumerable<Stroke> strokes)
    {
        // Starting from inverted extremes lets the first point set all four edges.
        float left = float.MaxValue, top = float.MaxValue;
        float right = float.MinValue, bottom = float.MinValue;
        bool any = false;
        foreach (var stroke in strokes)
        {
            var snapshot = stroke.Snapshot();
            // Each flattened point is grown by half the brush size on every side.
            float margin = snapshot.Size / 2;
            foreach (var p in StrokeCurve.Flatten(snapshot))
            {
                any = true;
                left = MathF.Min(left, p.X - margin);
                right = MathF.Max(right, p.X + margin);
                top = MathF.Min(top, p.Y - margin);
                bottom = MathF.Max(bottom, p.Y + margin);
            }
        }
        return any ? new Box(left, top, right, bottom) : null;
    }

    //------------------------------- transform -------------------------------

    public static Matrix3x2 Translate(float dx, float dy) => Matrix3x2.CreateTranslation(dx, dy);

    public static Matrix3x2 Scale(float sx, float sy, float px, float py) =>
        Matrix3x2.CreateScale(sx, sy, new Vector2(px, py));

    public static Matrix3x2 Rotate(float radians, float px, float py) =>
        Matrix3x2.CreateRotation(radians, new Vector2(px, py));

    /// <summary>
    /// Mirrors about the box centre by scaling one axis by -1.
    /// </summary>
    public static Matrix3x2 Flip(bool horizontal, Box box) =>
        horizontal
            ? Scale(-1, 1, box.CenterX, box.CenterY)
            : Scale(1, -1, box.CenterX, box.CenterY);

    /// <summary>Apply a matrix to a group of strokes; maps each stroke to its transformed copy.</summary>
    public static Dictionary<Stroke, Stroke> Apply(IEnumerable<Stroke> strokes, Matrix3x2 matrix) =>
        strokes.ToDictionary(s => s, s => s.Transformed(matrix));

    //------------------------------ geometry ------------------------------

    private static bool Contains(Box box, float x, float y) =>
        x >= box.Left && x <= box.Right && y >= box.Top && y <= box.Bottom;

    private static float Distance(float ax, float ay, float bx, float by) =>
        MathF.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

    private static float DistanceToSegment(float x, float y, StrokePoint a, StrokePoint b)
    {
        float vx = b.X - a.X, vy = b.Y - a.Y;
        float length2 = vx * vx + vy * vy;
        // Segments shorter than about 0.001 are treated as their start point, which avoids
        // dividing by nearly zero.
        if (length2 < 1e-6f) return Distance(x, y, a.X, a.Y);
        float t = Math.Clamp(((x - a.X) * vx + (y - a.Y) * vy) / length2, 0f, 1f);
        return Distance(x, y, a.X + t * vx, a.Y + t * vy);
    }

    /// <summary>
    /// 射线法:从点向右发出一条射线,统计与多边形各边的交点数;
    /// 奇数表示点在多边形内。
    /// </summary>
    private static bool Inside(StrokePoint[] pts, float x, float y)
    {
        bool inside = false;
        for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
        {
            // An edge counts only when its ends lie on opposite sides of the horizontal line
            // through y; the strict > keeps a vertex on that line from being counted twice.
            bool crosses = (pts[i].Y > y) != (pts[j].Y > y);
            // The intersection's x is interpolated along the edge, and the toggle happens only
            // when that x lies to the right of the point. The crosses test guarantees a non-zero
            // denominator.
            if (crosses && x < (pts[j].X - pts[i].X) * (y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Clip segment AB against the rectangle (slab method): true when they share at least one point.
    /// </summary>
    private static bool SegmentTouchesBox(Box box, StrokePoint a, StrokePoint b)
    {
        // t0 and t1 bound the part of AB still inside; each box side may raise t0 or lower t1.
        float t0 = 0, t1 = 1;
        float dx = b.X - a.X, dy = b.Y - a.Y;
        // The entries pair up for the left, right, top and bottom sides; q[i] < 0 means a lies
        // outside that side.
        float[] p = [-dx, dx, -dy, dy];
        float[] q = [a.X - box.Left, box.Right - a.X, a.Y - box.Top, box.Bottom - a.Y];
        for (int i = 0; i < 4; i++)
        {
            // When the segment is parallel to a side, it is outside along its whole length if its
            // start is.
            if (MathF.Abs(p[i]) < 1e-9f)
            {
                if (q[i] < 0) return false;
            }
            else
            {
                float t = q[i] / p[i];
                if (p[i] < 0) t0 = MathF.Max(t0, t);
                else t1 = MathF.Min(t1, t);
                // Example: a=(-5,5), b=(5,5) and a box spanning 0..10 give t0=0.5 from the left
                // side and t1=0.5 from the right, so they touch at x=0.
                if (t0 > t1) return false;
            }
        }
        return true;
    }
}
