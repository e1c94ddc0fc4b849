namespace AppAnimation2d.Core.Camera;

/// <summary>
/// The map between the z value a character is stored with and the position on the depth slider
/// the user drags. The slider can only span a finite range, so the values are clamped to it.
/// </summary>
public static class DepthAxis
{
    /// Below the first breakpoint the axis is read in five unit steps, up to the second in tens,
    /// and beyond it in fifties.
    private const float FineSnap = 200f;
    private const float MidSnap = 1000f;
    private const float CoarseSnap = 50f;
    private const float MidRange = 10f;
    private const float FineRange = 5f;

    /// <summary>The distance past the minimum at which the slider stands at its middle.</summary>
    private const float Knee = 400f;

    private const float MinDepth = -100f;
    private const float MaxDepth = 5000f;
    private const float MaxPosition = 0.999f;

    /// <summary>
    /// Where a value sits on the slider, from 0 at its minimum rising toward 1. The result
    /// never goes negative.
    /// </summary>
    public static float ToPosition(float z)
    {
        float distance = MathF.Max(0f, z - MinDepth);
        // Rises from 0 at the minimum and reaches 0.5 at the knee, so z = 300 gives 400 / 800 =
        // 0.5; it only reaches 1 in the limit.
        return distance / (distance + Knee);
    }

    /// <summary>The value a slider position stands for.</summary>
    public static float FromPosition(float position)
    {
        // Capped below 1 so that 1 - p never reaches zero; at 0.999 the formula gives 399,500,
        // which the clamp holds to 5000.
        float p = Math.Clamp(position, 0f, MaxPosition);
        return Math.Clamp((Knee * p / (1f - p)) + MinDepth, MinDepth, MaxDepth);
    }

    /// <summary>
    /// Rounds a value to a step that grows with its distance from zero.
    /// </summary>
    public static float Snap(float z)
    {
        // Thresholds go on the magnitude, so negative values use the same steps as positive ones;
        // 1234 snaps to 1250.
        float step = MathF.Abs(z) < FineSnap ? FineRange : MathF.Abs(z) < MidSnap ? MidRange : CoarseSnap;
        // MathF.Round sends midpoints to the even step, so 2.5 snaps to 0 and 7.5 to 10.
        return MathF.Round(z / step) * step;
    }
}
