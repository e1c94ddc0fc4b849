namespace AppAnimation2d.Core.Export;

/// <summary>
/// One page of a sprite sheet: which frames it holds and how they are laid out.
/// </summary>
/// <param name="First">Zero-based index of the first frame on this page.</param>
public readonly record struct SpriteSheetPage(
    int First,
    int Count,
    int Columns,
    int Rows,
    int Width,
    int Height);

/// <summary>
/// How many frames and how big apiece is what decides where the lines break and how many
/// pages the sheet takes, so the answer has to exist once.
/// </summary>
public static class SpriteSheetLayout
{
    /// <summary>
    /// The longest side a page may have.
    /// </summary>
    public const int MaxSide = 4096;

    /// <summary>
    /// Splits the frames into pages, none of whose sides exceeds <paramref name="maxSide"/>.
    /// </summary>
    public static SpriteSheetPage[] Plan(
        int frames,
        int cellWidth,
        int cellHeight,
        int maxSide = MaxSide)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(frames, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(cellWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(cellHeight, 1);
        // A cell larger than maxSide fits on no page, so it is rejected rather than producing an
        // oversized page.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(cellWidth, maxSide);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(cellHeight, maxSide);

        // How many cells fit across and down a page.
        var columnsPerPage = Math.Max(1, maxSide / cellWidth);
        var rowsPerPage = Math.Max(1, maxSide / cellHeight);

        // A row length that makes the sheet roughly as wide as it is tall, within what fits.
        var perRow = (int)Math.Ceiling(Math.Sqrt((double)frames * cellHeight / cellWidth));
        // Capping at frames stops a single tall frame from asking for two columns. For example, 10
        // frames of 64×32 give √(10·32/64) ≈ 2.24, which rounds up to 3 per row. That makes 4 rows
        // and a 192×128 sheet.
        perRow = Math.Clamp(perRow, 1, Math.Min(columnsPerPage, frames));

        // When that many rows do not fit on one page, rows take the page's full width.
        if ((frames + perRow - 1) / perRow > rowsPerPage)
        {
            // Now every page but the last holds a full perRow × rowsPerPage block.
            perRow = Math.Min(columnsPerPage, frames);
        }

        var perPage = perRow * rowsPerPage;
        // This is a ceiling division. Because frames ≥ 1, there is always at least one page.
        var pages = new SpriteSheetPage[(frames + perPage - 1) / perPage];
        for (var index = 0; index < pages.Length; index++)
        {
            var first = index * perPage;
            var count = Math.Min(perPage, frames - first);
            // Only a page holding less than one row is narrower than perRow. For example, 10
            // frames at 3 per row give 3 columns and 4 rows, and the last row has one frame.
            var columns = Math.Min(perRow, count);
            var rows = (count + perRow - 1) / perRow;
            pages[index] = new(first, count, columns, rows, columns * cellWidth, rows * cellHeight);
        }
        return pages;
    }

    /// <summary>
    /// Where a frame's rectangle sits on its page.
    /// </summary>
    public static (int X, int Y) Origin(
        SpriteSheetPage page,
        int index,
        int cellWidth,
        int cellHeight)
    {
        var local = index - page.First;
        // Frames run row-major. index must lie in [First, First + Count). With 3 columns, local 4
        // lands at (1·cellWidth, 1·cellHeight).
        return ((local % page.Columns) * cellWidth, (local / page.Columns) * cellHeight);
    }

    /// <summary>
    /// Whole milliseconds, taken as differences of rounded running totals so the rounding
    /// does not drift over the run.
    /// </summary>
    public static int[] Durations(int frames, FrameRate rate)
    {
        var result = new int[frames];
        for (var index = 0; index < frames; index++)
        {
            // At 30 fps the running totals round to 33, 67 and 100, giving durations 33, 34 and
            // 33, which sum to exactly 100. Zero frames gives an empty array.
            result[index] = (int)(Math.Round((index + 1) * 1000 / rate.Value)
                - Math.Round(index * 1000 / rate.Value));
        }
        return result;
    }
}
