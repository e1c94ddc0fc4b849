using System.Numerics;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

/// <summary>
/// chain data
/// </summary>
/// <param name="Controllers">Controller ids along the chain</param>
/// <param name="Silhouettes">Strokes of each controller's layer</param>
/// <param name="Pivots">Controller pivot</param>
public sealed record RigChain(NodeId[] Controllers, StrokeSnapshot[][] Silhouettes, Vector2[] Pivots)
{
    /// <summary>
    /// Test angle
    /// </summary>
    public static ReadOnlySpan<float> TestAngles => [-120f, -60f, 0f, 60f, 120f];
    
    /// <summary>
    /// Empty chain
    /// </summary>
    public static RigChain Empty { get; } = new([], [], []);

    /// <summary>
    /// Check chain
    /// </summary>
    public bool IsEmpty => Controllers.Length == 0;
    
    /// <summary>
    /// Return centre of a layer's piece
    /// </summary>
    /// <returns> null if has no data</returns>
    public Vector2? CenterOf(int index)
    {
        // The uint cast rejects both negative and too-large indexes in one compare.
        if ((uint)index >= (uint)Silhouettes.Length) return null;
        // Seeded at the extremes so the first point sets both corners.
        Vector2 min = new(float.MaxValue), max = new(float.MinValue);
        bool any = false;
        foreach (StrokeSnapshot stroke in Silhouettes[index])
        {
            // Eraser strokes and non-finite points do not widen the box.
            if (stroke.IsEraser) continue;
            foreach (StrokePoint p in stroke.Points)
            {
                if (!float.IsFinite(p.X) || !float.IsFinite(p.Y)) continue;
                min = Vector2.Min(min, new Vector2(p.X, p.Y));
                max = Vector2.Max(max, new Vector2(p.X, p.Y));
                any = true;
            }
        }
        // Centre of the bounding box, not the mean of the points. For example, min (0,0) and max
        // (10,4) give (5,2).
        return any ? (min + max) / 2f : null;
    }
}
