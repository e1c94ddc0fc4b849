using AppAnimation2d.Core;
using AppAnimation2d.Core.Story;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// The storyboard as A4 sheets of panel drawings and their fields, laid out by
/// <see cref="StorySheetGrid"/>. The drawing keeps the canvas's aspect because the point of the sheet
/// is what the scene looks like — a square frame would trim a wide master's sides. The title and
/// field text draw through the fallback stack (CJK + emoji).
/// </summary>
public static class StorySheetRenderer
{
    /// <summary>
    /// A4 at 300 DPI, that is 8.27 × 11.69 in.
    /// </summary>
    public const int PageWidth = 2480, PageHeight = 3508;
    /// <summary>
    /// Header plus a further 120 puts the first row at 320, below the header rule at 270.
    /// </summary>
    private const float Margin = 120, Gap = 60, Header = 200;
    private const float TitleSize = 64, NumberSize = 40, LabelSize = 24, BodySize = 28;
    private const float LabelStep = 38, LineStep = 36;
    private const int MaxFieldLines = 40;

    private static readonly SKColor Ink = new(0xFF1C1C1C), Muted = new(0xFF6B6F7A), Frame = new(0xFFB8BCC6), Paper = SKColors.White;

    /// <summary>
    /// The grid for the project's canvas aspect — pure, so a grid reaches its editor without a
    /// bitmap of every panel pushed across the boundary.
    /// </summary>
    public static StorySheetGrid GridOf(AnimationProject project) => StorySheetGrid.For(project.Canvas.Width, project.Canvas.Height);

    /// <inheritdoc cref="StorySheetGrid.PageCount"/>
    public static int PageCount(AnimationProject project) => GridOf(project).PageCount(project.Storyboard.Count);

    /// <summary>The page encoded as PNG.</summary>
    public static byte[] RenderPng(AnimationProject project, int page, StorySheetText text)
    {
        using SKBitmap bitmap = Render(project, page, text);
        using SKImage image = SKImage.FromBitmap(bitmap);
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// One A4 page at 300 DPI: the header, then the page's panels in grid order. A page outside the
    /// storyboard's pages throws.
    /// </summary>
    public static SKBitmap Render(AnimationProject project, int page, StorySheetText text)
    {
        Storyboard board = project.Storyboard;
        StorySheetGrid grid = GridOf(project);
        int pages = grid.PageCount(board.Count);
        ArgumentOutOfRangeException.ThrowIfNegative(page);
        // Pages run from 0 to PageCount − 1. An empty storyboard still has page 0.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(page, pages);
        // Uses the default image info. The caller owns and disposes the returned bitmap.
        SKBitmap bitmap = new(new SKImageInfo(PageWidth, PageHeight));
        using SKCanvas canvas = new(bitmap);
        using StrokeRenderer renderer = new();
        canvas.Clear(Paper);
        DrawHeader(canvas, text, string.Format(System.Globalization.CultureInfo.CurrentCulture, text.Page, page + 1, pages));
        // With 3 columns each cell is (2480 − 240 − 120) / 3 ≈ 706.7 px; with 4 columns it is
        // (2480 − 240 − 180) / 4 = 515.
        float cellWidth = (PageWidth - (2 * Margin) - (grid.Columns - 1) * Gap) / grid.Columns;
        // The 120 matches the row origin below the header. With 4 rows each cell is (3508 − 200 −
        // 120 − 120 − 180) / 4 = 722.
        float cellHeight = (PageHeight - Header - 120 - Margin - (grid.Rows - 1) * Gap) / grid.Rows;
        // The last page may end early, leaving its remaining cells blank.
        for (int i = page * grid.PerPage; i < Math.Min(board.Count, (page + 1) * grid.PerPage); i++)
        {
            int cell = i - (page * grid.PerPage);
            SKRect rect = SKRect.Create(Margin + (cell % grid.Columns * (cellWidth + Gap)), Header + 120 + (cell / grid.Columns * (cellHeight + Gap)), cellWidth, cellHeight);
            DrawPanel(canvas, renderer, project, i, rect, ThumbBox(project, rect, grid), text);
        }

        return bitmap;
    }

    /// <summary>The cell's full width at the canvas's aspect, its height capped by the grid's share
    /// of the cell.</summary>
    private static SKRect ThumbBox(AnimationProject project, SKRect cell, StorySheetGrid grid)
    {
        // This is the height the cell's width would take at the canvas's aspect. For 1920×1080 in
        // a 706.7-wide cell that is 397.5, but 0.52 × 722 ≈ 375.4 caps it. The drawing then fits
        // by height and ends short of the cell's right edge.
        float cap = cell.Width * project.Canvas.Height / Math.Max(1, project.Canvas.Width);
        return SKRect.Create(cell.Left, cell.Top, cell.Width, Math.Min(cell.Height * grid.ThumbShare, cap));
    }

    private static void DrawHeader(SKCanvas canvas, StorySheetText text, string page)
    {
        using SKFont title = new(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), TitleSize);
        using SKFont body = new(SKTypeface.Default, BodySize);
        using SKPaint ink = new() { Color = Ink, IsAntialias = true };
        using SKPaint muted = new() { Color = Muted, IsAntialias = true };
        FallbackText.Draw(canvas, text.Title, Margin, 184, SKTextAlign.Left, title, ink);
        canvas.DrawText(page, PageWidth - Margin, 184, SKTextAlign.Right, body, muted);
        canvas.DrawLine(Margin, 270, PageWidth - Margin, 270, muted);
    }

    private static void DrawPanel(SKCanvas canvas, StrokeRenderer renderer, AnimationProject project, int index, SKRect cell, SKRect box, StorySheetText text)
    {
        StoryPanel panel = project.Storyboard.Panels[index];
        SKRect thumb = DrawThumb(canvas, renderer, project, panel.Id, box);
        using SKFont number = new(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), NumberSize);
        using SKFont body = new(SKTypeface.Default, BodySize);
        using SKPaint ink = new() { Color = Ink, IsAntialias = true };
        using SKPaint muted = new() { Color = Muted, IsAntialias = true };
        // Baseline of the number row: 20 below the drawing, plus the number's size.
        float y = thumb.Bottom + 20 + NumberSize;
        canvas.DrawText((index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), cell.Left, y, SKTextAlign.Left, number, ink);
        // Max(1, …) keeps a zero author fps from yielding infinity. 36 frames at 24 fps shows 1.5.
        double seconds = panel.DurationFrames / (double)Math.Max(1, project.AuthorFps);
        canvas.DrawText(string.Format(System.Globalization.CultureInfo.CurrentCulture, text.Seconds, seconds.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)) + $"  ·  {panel.DurationFrames} f", thumb.Right, y, SKTextAlign.Right, body, muted);
        y += 16;
        // Priced wraps share the room below the drawing and whole lines move between them,
        // so everything set is readable and nothing draws past the cell's bottom.
        string[] labels = [text.Action, text.Dialogue, text.Notes], values = [panel.Action, panel.Dialogue, panel.Notes];
        // Room is measured from the current y. Budget prices lines with the same LabelStep and
        // LineStep that DrawField advances by, so the granted lines end at or above the cell's
        // bottom.
        int[] lines = Budget(values, body, cell.Width, cell.Bottom - y);
        for (int f = 0; f < values.Length; f++)
        {
            y = DrawField(canvas, labels[f], values[f], lines[f], cell, y, body, ink, muted);
        }
    }

    /// <summary>The lines each field may draw: every field's wrap, up to <see cref="MaxFieldLines"/>,
    /// shared out over <paramref name="room"/> by <see cref="SheetFieldBudget"/>.</summary>
    private static int[] Budget(string[] values, SKFont body, float width, float room)
    {
        int[] need = new int[values.Length];
        for (int f = 0; f < values.Length; f++)
            if (values[f].Length > 0) need[f] = SheetTextWrap.Lines(values[f], body, width, MaxFieldLines).Count;
        return SheetFieldBudget.Split(need, room, LabelStep, LineStep);
    }

    /// <summary>The panel's drawing in its frame; returns the drawn rect.</summary>
    private static SKRect DrawThumb(SKCanvas canvas, StrokeRenderer renderer, AnimationProject project, Guid id, SKRect box)
    {
        SKRect target = StoryPanelRenderer.Draw(canvas, renderer, project, id, box);
        using SKPaint frame = new() { Color = Frame, IsStroke = true, StrokeWidth = 3, IsAntialias = true };
        canvas.DrawRect(target, frame);
        return target;
    }

    private static float DrawField(SKCanvas canvas, string label, string value, int lines, SKRect cell, float y, SKFont body, SKPaint ink, SKPaint muted)
    {
        // Zero lines means the budget granted this field nothing, so its label is skipped too.
        if (value.Length == 0 || lines == 0) return y;
        using SKFont labelFont = new(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), LabelSize);
        y += LabelStep;
        canvas.DrawText(label.ToUpper(System.Globalization.CultureInfo.CurrentCulture), cell.Left, y, SKTextAlign.Left, labelFont, muted);
        // Wrapping again with the granted count as the limit gives the same lines. When the field
        // was cut short, the last of them ends in an ellipsis.
        foreach (string line in SheetTextWrap.Lines(value, body, cell.Width, lines))
        {
            y += LineStep;
            FallbackText.Draw(canvas, line, cell.Left, y, SKTextAlign.Left, body, ink);
        }

        return y;
    }
}
