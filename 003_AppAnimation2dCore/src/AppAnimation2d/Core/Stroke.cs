namespace AppAnimation2d.Core;

/// <summary>
/// A single sample along a stroke: world position, normalized pressure, whether the point is a smooth
/// knot (<see cref="Smooth"/>), and its Bézier control handles (<see cref="Handles"/>, or null).
/// </summary>
public readonly record struct StrokePoint(
    float X,
    float Y,
    float Pressure,
    bool Smooth = false,
    AnchorHandles? Handles = null);
