using System.Buffers;
using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// The outline of every layer of a chain, one <see cref="SilhouetteShape"/> per layer.
/// A layer's outline is its usable polygons (<see cref="IsUsablePolygon"/>); a layer with
/// ink but no polygon, only open lines, gets the box around its ink instead.
/// The points sit in pooled buffers: dispose the set after its last shape is used.
/// </summary>
public sealed class SilhouetteSet : IDisposable
{
    private readonly LayerRings[] _layers;
    private Vector2[] _points;
    private int[] _ends;
    private bool _disposed;

    /// <summary>
    /// Where a layer's rings are: its first point and first ring in the buffers, how many rings.
    /// </summary>
    private readonly record struct LayerRings(int FirstPoint, int PointCount, int FirstRing, int RingCount, bool Box);

    /// <summary>
    /// Outlines <paramref name="silhouettes"/>, the strokes of each layer (a null layer is empty).
    /// </summary>
    public SilhouetteSet(IReadOnlyList<StrokeSnapshot[]> silhouettes)
    {
        _layers = new LayerRings[silhouettes.Count];

        // first pass: sizes, so the buffers are rented once
        int points = 0, rings = 0;
        for (int layer = 0; layer < _layers.Length; layer++)
        {
            int layerPoints = 0, layerRings = 0;
            foreach (StrokeSnapshot stroke in silhouettes[layer] ?? [])
            {
                if (!IsUsablePolygon(stroke)) continue;
                layerPoints += stroke.Points.Count;
                layerRings++;
            }
            bool box = layerRings == 0 && InkBounds(silhouettes[layer], out _, out _);
            if (box) { layerPoints = 4; layerRings = 1; }
            _layers[layer] = new LayerRings(points, layerPoints, rings, layerRings, box);
            points += layerPoints;
            rings += layerRings;
        }

        _points = ArrayPool<Vector2>.Shared.Rent(points);
        _ends = ArrayPool<int>.Shared.Rent(rings);
        for (int layer = 0; layer < _layers.Length; layer++)
            Fill(silhouettes[layer], _layers[layer]);
    }

    /// <summary>
    /// Number of layers
    /// </summary>
    public int LayerCount => _layers.Length;

    /// <summary>
    /// The layer has no ink at all: no polygon and no line.
    /// </summary>
    public bool IsEmpty(int layer) => _layers[layer].RingCount == 0;

    /// <summary>
    /// The layer's outline is the box around its lines, it has no usable polygon.
    /// Its <see cref="SilhouetteShape.Polygon"/> is then the four corners.
    /// </summary>
    public bool IsBox(int layer) => _layers[layer].Box;

    /// <summary>
    /// The layer's outline. Valid until the set is disposed.
    /// </summary>
    public SilhouetteShape Shape(int layer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        LayerRings rings = _layers[layer];
        return new SilhouetteShape(
            _points.AsSpan(rings.FirstPoint, rings.PointCount),
            _ends.AsSpan(rings.FirstRing, rings.RingCount));
    }

    /// <summary>
    /// Is the stroke a polygon of the outline: drawn (not eraser), at least three finite points,
    /// and filled, closed or nearly closed.
    /// </summary>
    public static bool IsUsablePolygon(StrokeSnapshot stroke)
    {
        if (stroke is null || stroke.IsEraser || stroke.Points.Count < 3) return false;
        if (!stroke.Fill && !stroke.Closed && !FillGeometry.IsNearlyClosed(stroke.Points)) return false;
        foreach (StrokePoint p in stroke.Points)
            if (!float.IsFinite(p.X) || !float.IsFinite(p.Y)) return false;
        return true;
    }

    /// <summary>
    /// Copy the layer's rings into the buffers; ring ends are counted from the layer's first point.
    /// </summary>
    private void Fill(StrokeSnapshot[]? strokes, LayerRings rings)
    {
        Span<Vector2> points = _points.AsSpan(rings.FirstPoint, rings.PointCount);
        Span<int> ends = _ends.AsSpan(rings.FirstRing, rings.RingCount);
        if (rings.Box)
        {
            InkBounds(strokes, out Vector2 min, out Vector2 max);
            points[0] = min;
            points[1] = new Vector2(max.X, min.Y);
            points[2] = max;
            points[3] = new Vector2(min.X, max.Y);
            ends[0] = 4;
            return;
        }

        int at = 0, ring = 0;
        foreach (StrokeSnapshot stroke in strokes ?? [])
        {
            if (!IsUsablePolygon(stroke)) continue;
            foreach (StrokePoint p in stroke.Points) points[at++] = new Vector2(p.X, p.Y);
            ends[ring++] = at;
        }
    }

    /// <summary>
    /// Box around the ink of the drawn strokes, each point widened by half its stroke size;
    /// false when there is no finite point.
    /// </summary>
    private static bool InkBounds(StrokeSnapshot[]? strokes, out Vector2 min, out Vector2 max)
    {
        min = new Vector2(float.MaxValue);
        max = new Vector2(float.MinValue);
        bool any = false;
        foreach (StrokeSnapshot stroke in strokes ?? [])
        {
            if (stroke is null || stroke.IsEraser) continue;
            float half = float.IsFinite(stroke.Size) ? MathF.Max(stroke.Size, 0f) / 2f : 0f;
            foreach (StrokePoint p in stroke.Points)
            {
                if (!float.IsFinite(p.X) || !float.IsFinite(p.Y)) continue;
                min = Vector2.Min(min, new Vector2(p.X - half, p.Y - half));
                max = Vector2.Max(max, new Vector2(p.X + half, p.Y + half));
                any = true;
            }
        }
        return any;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ArrayPool<Vector2>.Shared.Return(_points);
        ArrayPool<int>.Shared.Return(_ends);
        _points = [];
        _ends = [];
    }
}
