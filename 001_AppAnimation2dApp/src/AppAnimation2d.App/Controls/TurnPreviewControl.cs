/*
 * Draws a rounded inset panel. When a TurnPlan is set, it also fills each shape that
 * TurnSampler.At returns for the current Turn value, after scaling the shape coordinates to fit
 * the control. Setting Plan or Turn causes a redraw. Fill brushes are cached by ARGB color and
 * kept across renders.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AppAnimation2d.Core.Import;
using AppAnimation2d.App.Services;

namespace AppAnimation2d.App.Controls;

public sealed class TurnPreviewControl : Control
{
    public static readonly StyledProperty<TurnPlan?> PlanProperty =
        AvaloniaProperty.Register<TurnPreviewControl, TurnPlan?>(nameof(Plan));

    public static readonly StyledProperty<double> TurnProperty =
        AvaloniaProperty.Register<TurnPreviewControl, double>(nameof(Turn));

    private const float FigureWidth = 1.4f;

    /// <summary>
    /// These give the vertical extent of the figure in shape units. Screen y grows downward, so the
    /// negative top is above the ground line at y = 0.
    /// </summary>
    private const float FigureTop = -1.10f;
    private const float FigureBottom = 0.15f;

    private readonly Dictionary<uint, IBrush> _brushes = new();

    private IBrush Back => ThemePaint.Brush(this, "AppInsetBrush");
    private IPen Border => ThemePaint.Pen(this, "AppBorderSoftBrush");

    static TurnPreviewControl()
    {
        AffectsRender<TurnPreviewControl>(PlanProperty, TurnProperty);
    }

    public TurnPlan? Plan
    {
        get => GetValue(PlanProperty);
        set => SetValue(PlanProperty, value);
    }

    public double Turn
    {
        get => GetValue(TurnProperty);
        set => SetValue(TurnProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        context.DrawRectangle(Back, Border, new Rect(Bounds.Size).Deflate(0.5), 8, 8);

        var plan = Plan;
        if (plan is null) return;

        // This is the largest scale at which the 1.4 by 1.25 unit box fits the control. For
        // example, a 280 by 100 control gives min(200, 80) = 80 pixels per unit.
        var fit = Math.Min(Bounds.Width / FigureWidth, Bounds.Height / (FigureBottom - FigureTop));
        // This places shape y = 0 so that the figure box is centered vertically, and x = 0 at the
        // horizontal center. With a height of 100 and fit 80, the box is 100 px tall, so ground.Y
        // = 100 − 12 − 0 = 88.
        var ground = new Point(Bounds.Width / 2, Bounds.Height - FigureBottom * fit - (Bounds.Height - (FigureBottom - FigureTop) * fit) / 2);

        var sheet = (float)Turn;
        foreach (var shape in TurnSampler.At(plan, sheet))
        {
            var outline = new List<Point>(shape.Points.Length);
            foreach (var p in shape.Points)
                outline.Add(new Point(ground.X + p.X * fit, ground.Y + p.Y * fit));
            context.DrawGeometry(BrushOf(shape.Color), null, new PolylineGeometry(outline, isFilled: true));
        }
    }

    private IBrush BrushOf(uint argb)
    {
        if (!_brushes.TryGetValue(argb, out var brush))
            _brushes[argb] = brush = new SolidColorBrush(Color.FromUInt32(argb), 1);
        return brush;
    }
}
