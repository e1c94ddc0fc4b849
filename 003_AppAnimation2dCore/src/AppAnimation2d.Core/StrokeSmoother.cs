namespace AppAnimation2d.Core;

/// <summary>
/// Distance-agnostic stroke smoothing: it applies the same amount of
/// damping regardless of how close the input points are.
/// </summary>
public static class StrokeSmoother
{
    /// <summary>New position: previous + (raw - previous) * (1 - smoothing).</summary>
    public static StrokePoint Next(StrokePoint previous, StrokePoint raw, float smoothing)
    {
        // Capping at 0.95 keeps t at least 0.05, so the point always moves toward raw. Smoothing
        // 0.5 from 0 to 10 gives 5.
        float t = 1f - Math.Clamp(smoothing, 0f, 0.95f);
        return new(
            previous.X + (raw.X - previous.X) * t,
            previous.Y + (raw.Y - previous.Y) * t,
            previous.Pressure + (raw.Pressure - previous.Pressure) * t);
    }
}
