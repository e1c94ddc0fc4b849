namespace AppAnimation2d.Rendering;

/// <summary>
/// Panels per storyboard page. Shared with the editor so every reader draws the page the one
/// renderer measured.
/// </summary>
/// <param name="ThumbShare">The share of the cell's height the drawing may take; the fields below use the rest.</param>
public readonly record struct StorySheetGrid(int Columns, int Rows, float ThumbShare)
{
    /// <summary>Aspect thresholds: at or above <c>Wide</c> a canvas is landscape, below <c>Tall</c>
    /// portrait, between them square.</summary>
    private const float Wide = 1.2f, Tall = 0.9f;

    /// <summary>Panels on one page.</summary>
    public int PerPage => Columns * Rows;

    public static StorySheetGrid For(int width, int height)
    {
        // Max(1, height) keeps a zero height from producing an infinite aspect.
        float aspect = (float)width / Math.Max(1, height);
        // 1920×1080 (aspect 1.78) gets 3×4, 1080×1080 gets 3×3, and 1080×1920 (aspect 0.56) gets
        // 4×2.
        return aspect >= Wide ? new(3, 4, 0.52f) : aspect >= Tall ? new(3, 3, 0.6f) : new(4, 2, 0.66f);
    }

    /// <summary>At least one: an empty storyboard still has a page to show.</summary>
    public int PageCount(int panels) => Math.Max(1, (panels + PerPage - 1) / PerPage);
}
