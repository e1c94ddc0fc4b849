using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// A layer's outline as closed polygons (rings) over one point list: ring k runs from the end
/// of ring k-1 to <c>Ends[k]</c> and closes back on its first point.
/// A view on buffers it does not own (a <see cref="SilhouetteSet"/>'s, or the points given to
/// <see cref="WithPoints"/>), so it lives on the stack only.
/// </summary>
public readonly ref struct SilhouetteShape
{
    private readonly ReadOnlySpan<int> _ends;

    internal SilhouetteShape(ReadOnlySpan<Vector2> points, ReadOnlySpan<int> ends)
    {
        Points = points;
        _ends = ends;
    }

    /// <summary>
    /// Every point of every ring, ring after ring.
    /// </summary>
    public ReadOnlySpan<Vector2> Points { get; }

    /// <summary>
    /// Number of rings; zero for an empty layer.
    /// </summary>
    internal int RingCount => _ends.Length;

    /// <summary>
    /// The points of one ring.
    /// </summary>
    internal ReadOnlySpan<Vector2> Ring(int ring) =>
        Points[(ring == 0 ? 0 : _ends[ring - 1]).._ends[ring]];

    /// <summary>
    /// The main polygon: the ring with the largest area (the four corners for a box layer).
    /// Empty when there is no ring.
    /// </summary>
    public ReadOnlySpan<Vector2> Polygon()
    {
        ReadOnlySpan<Vector2> largest = default;
        float best = -1f;
        for (int ring = 0; ring < RingCount; ring++)
        {
            ReadOnlySpan<Vector2> points = Ring(ring);
            float area = SilhouetteGeometry.Area(points);
            if (area <= best) continue;
            best = area;
            largest = points;
        }
        return largest;
    }

    /// <summary>
    /// The same rings over other points, e.g. this shape turned; one point for each of <see cref="Points"/>.
    /// </summary>
    public SilhouetteShape WithPoints(Span<Vector2> points)
    {
        if (points.Length != Points.Length)
            throw new ArgumentException("One point for each point of the shape.", nameof(points));
        return new SilhouetteShape(points, _ends);
    }
}
