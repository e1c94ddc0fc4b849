using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Starting weights for a rigged image, from nothing but where the bones sit.
/// They are guesses the artist is expected to fix.
/// </summary>
public static class AutoWeights
{
    const float MinDistance = 0.001f;

    static float DistanceToBone(Vector2 point, Matrix3x2 world, float length)
    {
        var origin = world.Translation;
        var tip = Vector2.Transform(new Vector2(length, 0f), world) - origin;
        float span = tip.LengthSquared();
        float clamped = span < 1e-9f
            ? 0f
            : Math.Clamp(Vector2.Dot(point - origin, tip) / span, 0f, 1f);
        return Vector2.Distance(point, origin + tip * clamped);
    }
}
