namespace AppAnimation2d.Core.Tour;

/// <summary>
/// Where a step points the learner on the canvas, in proportions of the canvas size.
/// </summary>
/// <remarks>
/// <paramref name="X1"/> and <paramref name="Y1"/> give the first point. <paramref name="X2"/> and <paramref name="Y2"/> give the second, and
/// <paramref name="MidX"/> and <paramref name="MidY"/> a point in between for path guides.
/// </remarks>
public readonly record struct TourGuide(TourGuideKind Kind, float X1, float Y1,
    float X2 = 0, float Y2 = 0, float MidX = 0, float MidY = 0)
{
    /// <summary>
    /// Box, Line, Ring and Radial leave the mid point at zero.
    /// </summary>
    public static TourGuide Box(float x1, float y1, float x2, float y2) =>
        new(TourGuideKind.Box, x1, y1, x2, y2);
    public static TourGuide Line(float x1, float y1, float x2, float y2) =>
        new(TourGuideKind.Line, x1, y1, x2, y2);
    /// <summary>
    /// Only the first pair is set; the second pair and the mid point stay zero.
    /// </summary>
    public static TourGuide Point(float x, float y) => new(TourGuideKind.Point, x, y);
    public static TourGuide Ring(float x1, float y1, float x2, float y2) =>
        new(TourGuideKind.Ring, x1, y1, x2, y2);
    /// <summary>
    /// The centre goes in the first pair and the edge point in the second.
    /// </summary>
    public static TourGuide Radial(float cx, float cy, float ex, float ey) =>
        new(TourGuideKind.Radial, cx, cy, ex, ey);
    /// <summary>
    /// Path and ArcPath are the only guides that fill the mid point.
    /// </summary>
    public static TourGuide Path(float x1, float y1, float x2, float y2, float mx, float my) =>
        new(TourGuideKind.Path, x1, y1, x2, y2, mx, my);
    public static TourGuide ArcPath(float x1, float y1, float x2, float y2,
        float mx, float my) => new(TourGuideKind.ArcPath, x1, y1, x2, y2, mx, my);
}
