using AppAnimation2d.Core.Nodes;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Keeps a tilted plane to the side of the horizon it is seen from. After the perspective concat a
/// point (x, y) of the plane divides by W·(x, y, 1): where that is not positive the point is behind
/// the eye and would come back mirrored, and where Keep·(x, y, 1) is not positive it lies past the
/// plane's own horizon. Both half-planes are clipped away in the plane's coordinates.
/// </summary>
public static class PlaneClip
{
    /// <summary>How far the plane may reach in its own units; past it the divide is meaningless anyway.</summary>
    private const float Reach = 1e6f;
    private const float Edge = 1e-5f;

    public static void Apply(SKCanvas canvas, PlaneTilt tilt)
    {
        var polygon = new List<SKPoint> { new(-Reach, -Reach), new(Reach, -Reach), new(Reach, Reach), new(-Reach, Reach) };
        polygon = Cut(polygon, tilt.W.X, tilt.W.Y, tilt.W.Z);
        polygon = Cut(polygon, tilt.Keep.X, tilt.Keep.Y, tilt.Keep.Z);
        using var path = new SKPath();
        if (polygon.Count >= 3) path.AddPoly([.. polygon], true);
        // An empty path clips everything away: the whole plane is behind the eye.
        canvas.ClipPath(path, SKClipOperation.Intersect, true);
    }

    /// <summary>Sutherland–Hodgman against a·x + b·y + c &gt; Edge.</summary>
    private static List<SKPoint> Cut(List<SKPoint> polygon, float a, float b, float c)
    {
        var kept = new List<SKPoint>(polygon.Count + 1);
        for (int i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            float dp = a * p.X + b * p.Y + c - Edge, dq = a * q.X + b * q.Y + c - Edge;
            if (dp > 0) kept.Add(p);
            if (dp > 0 != dq > 0)
            {
                var t = dp / (dp - dq);
                kept.Add(new SKPoint(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
            }
        }
        return kept;
    }
}
