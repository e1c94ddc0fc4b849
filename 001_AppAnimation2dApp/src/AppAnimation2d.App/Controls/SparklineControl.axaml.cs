/*
 * Avalonia control that draws a sparkline sized for 60 percentage values on a rounded panel with
 * three horizontal guides. Changing Values or LineBrush triggers a redraw. Render right-aligns the
 * points so the last value sits at the right edge, then fills the area under the line faintly and
 * strokes the line over it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AppAnimation2d.App.Services;

namespace AppAnimation2d.App.Controls;

public sealed class SparklineControl : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>?> ValuesProperty =
        AvaloniaProperty.Register<SparklineControl, IReadOnlyList<double>?>(nameof(Values));

    public static readonly StyledProperty<IBrush> LineBrushProperty =
        AvaloniaProperty.Register<SparklineControl, IBrush>(nameof(LineBrush), Brushes.DodgerBlue);

    static SparklineControl()
    {
        AffectsRender<SparklineControl>(ValuesProperty, LineBrushProperty);
    }

    public IReadOnlyList<double>? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public IBrush LineBrush
    {
        get => GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    private const int MaxPoints = 60;

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;

        context.DrawRectangle(ThemePaint.Brush(this, "AppInsetBrush"), null, new Rect(0, 0, width, height), 6, 6);

        var guide = ThemePaint.Pen(this, "AppBorderBrush");
        for (var row = 1; row < 4; row++)
        {
            var y = height * row / 4d;
            context.DrawLine(guide, new Point(0, y), new Point(width, y));
        }

        var values = Values;
        // With fewer than two values only the panel and the guides are drawn.
        if (values is null || values.Count < 2) return;

        // The spacing fits 60 points across the width and the series ends at the right edge. For
        // example, width 118 with 10 values gives step 2 and left 100; more than 60 values start
        // at negative x.
        var step = width / (MaxPoints - 1);
        var left = width - (values.Count - 1) * step;
        var line = new StreamGeometry();
        var area = new StreamGeometry();
        using (var lineContext = line.Open())
        using (var areaContext = area.Open())
        {
            for (var index = 0; index < values.Count; index++)
            {
                // Values are clamped to 0–100 and mapped with a 2-unit margin: 100 lands at y 2
                // and 0 at height − 2.
                var point = new Point(left + index * step, height - Math.Clamp(values[index], 0, 100) / 100 * (height - 4) - 2);
                if (index == 0)
                {
                    lineContext.BeginFigure(point, false);
                    // The area outline starts on the bottom edge below the first point, follows
                    // the line, and closes below the last point.
                    areaContext.BeginFigure(new Point(point.X, height), true);
                    areaContext.LineTo(point);
                }
                else
                {
                    lineContext.LineTo(point);
                    areaContext.LineTo(point);
                }
            }
            areaContext.LineTo(new Point(left + (values.Count - 1) * step, height));
            lineContext.EndFigure(false);
            areaContext.EndFigure(true);
        }

        // The fill is drawn first at 22% opacity so that the 2-wide line lies on top of it.
        using (context.PushOpacity(0.22))
            context.DrawGeometry(LineBrush, null, area);
        context.DrawGeometry(null, new Pen(LineBrush, 2, lineJoin: PenLineJoin.Round), line);
    }
}
