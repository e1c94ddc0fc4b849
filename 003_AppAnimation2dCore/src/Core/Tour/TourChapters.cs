namespace AppAnimation2d.Core.Tour;

/// <summary>
/// A rectangle on the tour's canvas (position and size). The overlap check
/// doesn't depend on which way the y axis points.
/// </summary>
public readonly record struct TourBox(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;

    /// <summary>
    /// Strict comparisons, so boxes that only share an edge do not overlap.
    /// </summary>
    public bool Overlaps(TourBox other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;
}
