using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// The geometry of an eraser keystroke, decoded once so points can be
/// hit-tested against it: a round brush swept between each pair of samples.
/// </summary>
public sealed class EraserPath
{
    readonly Vector2[] _points;

    public EraserPath(IEnumerable<Vector2> points, float radius)
    {
        _points = points.ToArray();
        // A zero or negative size still erases within 0.25.
        Radius = MathF.Max(0.25f, radius);
        // With no points, Min stays above Max; every query checks IsEmpty first.
        Min = new Vector2(float.MaxValue);
        Max = new Vector2(float.MinValue);
        foreach (var p in _points)
        {
            Min = Vector2.Min(Min, p);
            Max = Vector2.Max(Max, p);
        }
    }

    public static EraserPath From(StrokeSnapshot eraser)
    {
        var points = new Vector2[eraser.Points.Length];
        for (int i = 0; i < points.Length; i++)
            points[i] = new Vector2(eraser.Points[i].X, eraser.Points[i].Y);
        // Size is a diameter.
        return new EraserPath(points, eraser.Size / 2);
    }

    public float Radius { get; }
    public Vector2 Min { get; }
    public Vector2 Max { get; }
    public IReadOnlyList<Vector2> Points => _points;
    public bool IsEmpty => _points.Length == 0;

    /// Cheap rejection: does the stroke's box reach the brush's?
    public bool Touches((Vector2, Vector2) box, float margin)
    {
        if (IsEmpty)
            return false;
        float r = Radius + margin;
        // box is (min corner, max corner). Both boxes are grown by the radius plus margin before
        // the overlap test.
        return box.Item1.X <= Max.X + r && box.Item2.X >= Min.X - r && box.Item1.Y <= Max.Y + r && box.Item2.Y >= Min.Y - r;
    }

    /// True when `p` lies within the round brush swept along the stroke.
    public bool Contains(Vector2 p)
    {
        // The box test skips the per-segment work for far points.
        if (IsEmpty || p.X < Min.X - Radius || p.X > Max.X + Radius || p.Y < Min.Y - Radius || p.Y > Max.Y + Radius)
            return false;
        float r2 = Radius * Radius;
        if (_points.Length == 1)
            return Vector2.DistanceSquared(p, _points[0]) < r2;
        for (int i = 1; i < _points.Length; i++)
            if (SegmentDistanceSquared(p, _points[i - 1], _points[i]) < r2)
                return true;
        return false;
    }

    static float SegmentDistanceSquared(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        float lengthSquared = ab.LengthSquared();
        // Repeated samples give a zero-length segment, which is measured as a point to avoid
        // dividing by zero.
        float t = lengthSquared < 1e-9f ? 0 : Math.Clamp(Vector2.Dot(p - a, ab) / lengthSquared, 0, 1);
        return Vector2.DistanceSquared(p, a + ab * t);
    }
}
