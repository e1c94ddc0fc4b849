namespace AppAnimation2d.Core;

/// <summary>
/// A single sample along a stroke: world position, normalized pressure, whether the point is a smooth
/// knot (<see cref="Smooth"/>), and its Bézier control handles (<see cref="Handles"/>, or null).
/// A point given only its position has full pressure.
/// </summary>
public record struct StrokePoint(
    float X,
    float Y,
    float Pressure = 1f,
    bool Smooth = false,
    AnchorHandles? Handles = null);
