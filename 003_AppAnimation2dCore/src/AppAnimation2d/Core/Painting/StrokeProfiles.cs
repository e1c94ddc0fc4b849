namespace AppAnimation2d.Core;

/// <summary>
/// Width profiles along a stroke, written as curves over its length from 0 to 1 rather than
/// lists of widths.
/// </summary>
public static class StrokeProfiles
{
    /// <summary>
    /// The narrowest factor any profile reaches. Diamond is 0.15 at t = 0 and 1 and 1 at t = 0.5.
    /// Comet runs from 1 down to 0.15, and Drop from 0.15 up to 1. Values of t outside 0 to 1 are
    /// clamped.
    /// </summary>
    private const float Thinnest = 0.15f;

    /// <summary>
    /// Diameter factor at <paramref name="t"/>, the fraction of the way along the stroke.
    /// </summary>
    public static float Factor(StrokeProfile profile, float t) => profile switch
    {
        StrokeProfile.Diamond => Thinnest + (1 - Thinnest) * MathF.Sin(MathF.PI * Math.Clamp(t, 0f, 1f)),
        StrokeProfile.Comet => Thinnest + (1 - Thinnest) * MathF.Pow(1 - Math.Clamp(t, 0f, 1f), 0.8f),
        StrokeProfile.Drop => Thinnest + (1 - Thinnest) * MathF.Pow(Math.Clamp(t, 0f, 1f), 0.8f),
        _ => 1,
    };

    /// <summary>True for the profiles whose <see cref="Factor"/> changes along the stroke.</summary>
    public static bool VariesAlong(StrokeProfile profile) =>
        profile is StrokeProfile.Diamond or StrokeProfile.Comet or StrokeProfile.Drop;
}
