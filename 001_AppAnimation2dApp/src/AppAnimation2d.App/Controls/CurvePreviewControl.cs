using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AppAnimation2d.Core;
using AppAnimation2d.App.Services;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// A thumbnail of an easing curve: the curve drawn through its own Evaluate over the unit square,
/// for the feel cards. Read-only; <see cref="BezierEditorControl"/> is the one that edits.
/// </summary>
public sealed class CurvePreviewControl : Control
{
    private const double Pad = 3;

    public static readonly StyledProperty<EaseCurve?> CurveProperty =
        AvaloniaProperty.Register<CurvePreviewControl, EaseCurve?>(nameof(Curve));

    /// <summary>The line's brush; the accent of the theme when none is given.</summary>
    public static readonly StyledProperty<IBrush?> AccentProperty =
        AvaloniaProperty.Register<CurvePreviewControl, IBrush?>(nameof(Accent));

    static CurvePreviewControl() => AffectsRender<CurvePreviewControl>(CurveProperty, AccentProperty);

    public EaseCurve? Curve { get => GetValue(CurveProperty); set => SetValue(CurveProperty, value); }

    public IBrush? Accent { get => GetValue(AccentProperty); set => SetValue(AccentProperty, value); }

    public override void Render(DrawingContext context)
    {
        if (Curve is not { } curve || Bounds.Width <= 2 * Pad || Bounds.Height <= 2 * Pad) return;
        double w = Bounds.Width - 2 * Pad, h = Bounds.Height - 2 * Pad;
        // Overshooting curves (back, elastic) leave the square: the vertical range widens to hold them.
        const int N = 32;
        var ys = new double[N + 1];
        double min = 0, max = 1;
        for (int i = 0; i <= N; i++)
        {
            ys[i] = curve.Evaluate(i / (float)N);
            min = Math.Min(min, ys[i]);
            max = Math.Max(max, ys[i]);
        }
        Point At(int i) => new(Pad + i / (double)N * w, Pad + (max - ys[i]) / (max - min) * h);

        var geo = new StreamGeometry();
        using (StreamGeometryContext g = geo.Open())
        {
            g.BeginFigure(At(0), false);
            for (int i = 1; i <= N; i++) g.LineTo(At(i));
            g.EndFigure(false);
        }
        IPen pen = Accent is { } accent
            ? new Pen(accent, 1.8, lineCap: PenLineCap.Round)
            : ThemePaint.Pen(this, "AppAccentBrush", 1.8, 0, 0, 1, PenLineCap.Round);
        context.DrawGeometry(null, pen, geo);
    }
}
