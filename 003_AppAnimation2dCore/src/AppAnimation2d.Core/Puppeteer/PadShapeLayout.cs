namespace AppAnimation2d.Core.Puppeteer;

/// <summary>
/// How much of a shape a puppet has: the number of cells its pad has,
/// the strokes, and the drawing every unauthored cell starts as.
/// </summary>
public readonly record struct PadShapeLayout(int Count, int[] Strokes, DrawingDocument Template)
{
    /// <summary>
    /// Has no cells, and leaves Strokes and Template null.
    /// </summary>
    public static PadShapeLayout Empty => new(0, null, null);
}
