/*
 * Draws a gauge: a theme-colored 270-degree track ring, with a second arc over it whose length
 * follows Value as a percentage. Value and ArcBrush are registered to affect rendering, so Render
 * runs again when either changes. Arc builds each path, and PointAt turns its angles into points.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AppAnimation2d.App.Controls;

public sealed class GaugeControl : Control
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<GaugeControl, double>(nameof(Value));

    public static readonly StyledProperty<IBrush> ArcBrushProperty =
        AvaloniaProperty.Register<GaugeControl, IBrush>(nameof(ArcBrush), Brushes.DodgerBlue);

    /// <summary>
    /// Degrees run clockwise from the positive x axis because screen y points down. So 135 starts
    /// at the lower left, and 135 + 270 = 405 (that is, 45) ends at the lower right, leaving the
    /// gap at the bottom.
    /// </summary>
    private const double StartAngle = 135;
    private const double SweepAngle = 270;

    static GaugeControl()
    {
        AffectsRender<GaugeControl>(ValueProperty, ArcBrushProperty);
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public IBrush ArcBrush
    {
        get => GetValue(ArcBrushProperty);
        set => SetValue(ArcBrushProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        // Subtracting 10 keeps the 10-wide pen inside the bounds. For example, a 100x60 control
        // gets radius 60/2 - 10 = 20.
        var radius = Math.Min(Bounds.Width, Bounds.Height) / 2 - 10;
        if (radius <= 0)
        {
            return;
        }

        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var track = Services.ThemePaint.Pen(this, "AppControlBrush", 10, 0, 0, 1, PenLineCap.Round);
        context.DrawGeometry(null, track, Arc(center, radius, SweepAngle));

        // Value 50 gives fraction 0.5 and a 135-degree arc, while 150 clamps to 100 and gives the
        // full sweep. Fractions of 0.005 or less skip the value arc entirely.
        var fraction = Math.Clamp(Value, 0, 100) / 100;
        if (fraction <= 0.005)
        {
            return;
        }
        var pen = new Pen(ArcBrush, 10, lineCap: PenLineCap.Round);
        context.DrawGeometry(null, pen, Arc(center, radius, SweepAngle * fraction));
    }

    private static StreamGeometry Arc(Point center, double radius, double sweep)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        ctx.BeginFigure(PointAt(center, radius, StartAngle), false);
        // The large-arc flag must be set for sweeps over 180 degrees, or the arc would take the
        // short way between the same two points.
        ctx.ArcTo(PointAt(center, radius, StartAngle + sweep),
            new Size(radius, radius), 0, sweep > 180,
            SweepDirection.Clockwise);
        ctx.EndFigure(false);
        return geometry;
    }

    private static Point PointAt(Point center, double radius, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new Point(center.X + radius * Math.Cos(radians),
            center.Y + radius * Math.Sin(radians));
    }
}
