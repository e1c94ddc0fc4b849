using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Starting weights for a rigged image, from nothing but where the bones sit.
/// They are guesses the artist is expected to fix.
/// </summary>
public static class AutoWeights
{
    /// <summary>
    /// The floor on distance keeps a point lying on a bone from dividing by zero.
    /// </summary>
    const float MinDistance = 0.001f;

    /// <summary>
    /// Binds every rest point to the bones nearest it: each bone pulls by the inverse of its
    /// distance raised to <paramref name="falloff"/>, so a higher falloff keeps a point to its own
    /// limb and a lower one blends neighbours across the joints. The four strongest pulls are kept,
    /// normalized.
    /// </summary>
    public static void Assign(ReadOnlySpan<Vector2> rest, Skeleton skeleton, Span<BoneWeights> weights, float falloff)
    {
        // There must be exactly one output slot per rest point.
        if (weights.Length != rest.Length)
            throw new ArgumentException("Debe haber un peso por vértice.", nameof(weights));
        var bones = skeleton.Bones;
        var world = skeleton.BindWorld;
        // Both buffers are allocated once and reused for every vertex.
        var influences = new (int bone, float weight)[bones.Length];
        var distances = new float[bones.Length];
        for (int v = 0; v < rest.Length; v++)
        {
            float nearest = float.MaxValue;
            for (int b = 0; b < bones.Length; b++)
            {
                distances[b] = MathF.Max(DistanceToBone(rest[v], world[b], bones[b].Length), MinDistance);
                nearest = MathF.Min(nearest, distances[b]);
            }
            // Measured against the nearest bone, so a point far from every bone still binds.
            for (int b = 0; b < bones.Length; b++)
                influences[b] = (b, MathF.Pow(nearest / distances[b], falloff));
            // The nearest bone always pulls 1. Distance 2 against a nearest of 1 with falloff 2
            // pulls 0.25. With no bones the vertex is left Unbound.
            weights[v] = BoneWeights.Create(influences);
        }
    }

    static float DistanceToBone(Vector2 point, Matrix3x2 world, float length)
    {
        var origin = world.Translation;
        var tip = Vector2.Transform(new Vector2(length, 0f), world) - origin;
        float span = tip.LengthSquared();
        // A zero-length bone measures to its origin. Otherwise the projection is clamped to the
        // segment between origin and tip.
        float clamped = span < 1e-9f
            ? 0f
            : Math.Clamp(Vector2.Dot(point - origin, tip) / span, 0f, 1f);
        return Vector2.Distance(point, origin + tip * clamped);
    }
}
