using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// Fits as many columns of <see cref="ColumnWidth"/> as the width allows and fills them top to
/// bottom in list order: an item moves on to the next column once more than half of it would
/// pass an even share of the total height.
/// </summary>
public sealed class FlowColumns : Panel
{
    public static readonly StyledProperty<double> ColumnWidthProperty =
        AvaloniaProperty.Register<FlowColumns, double>(nameof(ColumnWidth), 240);
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<FlowColumns, double>(nameof(Spacing), 8);
    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<FlowColumns, double>(nameof(ColumnSpacing), 12);

    static FlowColumns()
    {
        AffectsMeasure<FlowColumns>(ColumnWidthProperty, SpacingProperty, ColumnSpacingProperty);
    }

    public double ColumnWidth { get => GetValue(ColumnWidthProperty); set => SetValue(ColumnWidthProperty, value); }
    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public double ColumnSpacing { get => GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }

    private int[] _column = [];
    private double _columnWidth;
    private int _columns = 1;

    protected override Size MeasureOverride(Size availableSize)
    {
        var visible = 0;
        foreach (Control child in Children)
            visible += child.IsVisible ? 1 : 0;

        // N columns take N-1 gaps, so one spacing is added before dividing: width 500, ColumnWidth
        // 240 and spacing 12 give 512/252, truncated to 2.
        var width = availableSize.Width;
        // Without a finite width there is no room to choose a count: use a single column.
        var columns = double.IsFinite(width)
            ? (int)((width + ColumnSpacing) / (ColumnWidth + ColumnSpacing))
            : 1;
        // Never more columns than visible items, and at least one even when none are visible.
        columns = Math.Clamp(columns, 1, Math.Max(1, visible));

        var (height, used) = Lay(width, columns);

        // When the fill ends up using fewer columns than requested, lay out again at that
        // count so the items are measured at the wider column width.
        if (used < _columns)
            height = Lay(width, used).Height;

        return new Size(double.IsFinite(width) ? width : DesiredWidest(), height);
    }

    /// <summary>
    /// The width reported for an unbounded container: the widest visible child as measured.
    /// </summary>
    private double DesiredWidest()
    {
        var widest = 0d;
        foreach (Control child in Children)
            widest = child.IsVisible ? Math.Max(widest, child.DesiredSize.Width) : widest;

        return widest;
    }

    /// <summary>
    /// Measures every child at the column width for the given column count, then assigns the
    /// visible ones to columns against an even share of their total height.
    /// </summary>
    private (double Height, int Used) Lay(double width, int columns)
    {
        // ArrangeOverride and Assign read _columns, so the last Lay call decides the arrangement.
        _columns = columns;
        _columnWidth = double.IsFinite(width)
            ? (width - ColumnSpacing * (_columns - 1)) / _columns
            : double.PositiveInfinity;

        var total = 0d;
        foreach (Control child in Children)
        {
            child.Measure(new Size(_columnWidth, double.PositiveInfinity));
            if (child.IsVisible) total += child.DesiredSize.Height + Spacing;
        }

        // The target is the average column height, with the spacing after each item counted.
        return Assign(total / _columns);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Recomputed from the final width, since measure may have used infinity: 500 wide, two
        // columns and spacing 12 give 244.
        var columnWidth = (finalSize.Width - ColumnSpacing * (_columns - 1)) / _columns;
        Span<double> y = stackalloc double[_columns];
        for (var i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            if (!child.IsVisible) continue;
            var column = _column[i];
            child.Arrange(new Rect(column * (columnWidth + ColumnSpacing), y[column],
                columnWidth, child.DesiredSize.Height));
            y[column] += child.DesiredSize.Height + Spacing;
        }

        return finalSize;
    }

    private (double Height, int Used) Assign(double target)
    {
        // Indexed by child position with invisible children included; their entries are skipped,
        // never read.
        if (_column.Length != Children.Count)
            _column = new int[Children.Count];

        var column = 0;
        double filled = 0, height = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            if (!child.IsVisible) continue;

            var h = child.DesiredSize.Height;
            // A column never starts empty, and the last column takes all remaining items.
            if (filled > 0 && column < _columns - 1 && filled + h / 2 > target)
            {
                column++;
                filled = 0;
            }

            _column[i] = column;
            filled += h + Spacing;
            // Drops the spacing added after the item just placed.
            height = Math.Max(height, filled - Spacing);
        }

        // With no visible items this still reports one used column.
        return (height, column + 1);
    }
}
