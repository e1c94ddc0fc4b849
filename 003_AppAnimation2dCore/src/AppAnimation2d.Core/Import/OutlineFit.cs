using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// How a shape sits on a support it does not contain. A shape at the support's front edge is replaced by a
/// stand-in line inside the support's box (<see cref="Folded"/>). A shape can also ride the support's motion,
/// each point carried by a distance-weighted blend of the support points' displacements and kept inside the
/// support (<see cref="Ride"/>).
/// </summary>
public static class OutlineFit
{
    /// <summary>
    /// Every shape, support and pose is taken to hold exactly this many points. The loops index up
    /// to it without checking the array lengths.
    /// </summary>
    private const int Resolution = 96;

    public const float EdgeShare = 0.2f;
    private const float Inset = 0.18f;

    /// <summary>
    /// This is added to each squared distance, so a shape point lying exactly on a support point
    /// gets a very large but finite weight rather than dividing by zero.
    /// </summary>
    private const float RideSoftness = 0.00005f;

    /// <summary>Whether a shape's centroid lies within <see cref="EdgeShare"/> of the box width from either
    /// horizontal end of a support box.</summary>
    public static bool AtEdge(Vector2[] shape, (Vector2 min, Vector2 max) supportBox)
    {
        // The width is floored at 1e-3 so a zero-width box cannot divide by zero. For a box 0..10
        // and centroid x 1.5, t is 0.15, which is below 0.2, so the shape is at the edge.
        float t = (Outline.Centroid(shape).X - supportBox.min.X) / MathF.Max(1e-3f, supportBox.max.X - supportBox.min.X);
        return t < EdgeShare || t > 1f - EdgeShare;
    }

    /// <summary>
    /// The folded stand-in for a shape: a vertical line <see cref="Inset"/> of the target box's width in from the
    /// end of the box that the shape's centroid is nearer to in the source box, its heights mapped from the
    /// source box into the target box.
    /// </summary>
    public static Vector2[] Folded(Vector2[] shape, (Vector2 min, Vector2 max) from, (Vector2 min, Vector2 max) to)
    {
        var size = Vector2.Max(from.max - from.min, new Vector2(1e-3f));
        var fitted = Vector2.Max(to.max - to.min, new Vector2(1e-3f));
        // A centroid left of the source box's middle puts the line near the target's left end. For
        // a target 10 wide, that is 1.8 in from to.min.X.
        float frontMax = (Outline.Centroid(shape).X - from.min.X) / size.X < 0.5f
            ? to.min.X + fitted.X * Inset
            : to.max.X - fitted.X * Inset;

        var front = new Vector2[Resolution];
        for (int i = 0; i < Resolution; i++)
            front[i] = new Vector2(frontMax, to.min.Y + (shape[i].Y - from.min.Y) / size.Y * fitted.Y);
        return front;
    }

    /// <summary>
    /// The ride's per-point weights: for each shape point, the inverse squared distance to each support point,
    /// normalised so a shape point's weights sum to one.
    /// </summary>
    public static float[] RideWeights(Vector2[] shape, Vector2[] support)
    {
        // Row-major layout: shape point i owns entries i*96 through i*96+95.
        var weights = new float[Resolution * Resolution];
        for (int i = 0; i < Resolution; i++)
        {
            float total = 0f;
            for (int j = 0; j < Resolution; j++)
            {
                float weight = 1 / (Vector2.DistanceSquared(shape[i], support[j]) + RideSoftness);
                weights[i * Resolution + j] = weight;
                total += weight;
            }
            // Every weight is positive, so total is never zero.
            for (int j = 0; j < Resolution; j++)
                weights[i * Resolution + j] /= total;
        }
        return weights;
    }

    /// <summary>
    /// Moves each shape point by the weighted displacement of the support (<paramref name="supportTo"/> minus
    /// <paramref name="supportFrom"/>), then keeps the result inside <paramref name="supportTo"/>.
    /// </summary>
    public static Vector2[] Ride(Vector2[] shape, float[] weights, Vector2[] supportFrom, Vector2[] supportTo)
    {
        var result = new Vector2[Resolution];
        for (int i = 0; i < Resolution; i++)
        {
            var drift = Vector2.Zero;
            for (int j = 0; j < Resolution; j++)
                drift += weights[i * Resolution + j] * (supportTo[j] - supportFrom[j]);
            result[i] = shape[i] + drift;
        }
        return ClampInside(result, supportTo);
    }

    /// <summary>Keeps points that lie inside the support; each point outside it moves onto the nearest support
    /// point.</summary>
    public static Vector2[] ClampInside(Vector2[] shape, Vector2[] support)
    {
        var result = new Vector2[Resolution];
        for (int i = 0; i < Resolution; i++)
        {
            if (Outline.Inside(support, shape[i]))
                result[i] = shape[i];
            else
            {
                // The nearest of the support's own points is used, not the nearest spot on its
                // edges.
                var nearest = support[0];
                float best = float.MaxValue;
                foreach (var corner in support)
                {
                    float squared = Vector2.DistanceSquared(corner, shape[i]);
                    if (squared < best)
                    {
                        best = squared;
                        nearest = corner;
                    }
                }
                result[i] = nearest;
            }
        }
        return result;
    }
}
