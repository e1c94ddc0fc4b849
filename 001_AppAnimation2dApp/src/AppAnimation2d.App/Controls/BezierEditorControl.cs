using AppAnimation2d.Core;
using AppAnimation2d.App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace AppAnimation2d.App.Controls;

// The ease editor: the in-flight curve over a unit square, with the two inner
// handles of the cubic draggable. A drag publishes the new curve on the fly and
// reports start/finish so the caller can fold the whole gesture into one undo
// step. The curve is drawn through its own Evaluate, so the thumb shows the
// property's motion.
public sealed class BezierEditorControl : Control
{
    private const double Pad = 18;
    private const double GrabRadius = 14;
    // Wide enough that the legacy presets and the sampled CSS easings round-trip
    // through the editor unclipped.
    private const float MinY = -0.6f, MaxY = 1.6f;
    /// <summary>
    /// Starts on the diagonal, a linear curve, until a curve loads.
    /// </summary>
    private readonly float[] _h = { 0.33f, 0.33f, 0.67f, 0.67f };
    private int _drag = -1;

    public static readonly StyledProperty<EaseCurve?> CurveProperty =
        AvaloniaProperty.Register<BezierEditorControl, EaseCurve?>(nameof(Curve));

    static BezierEditorControl()
        => AffectsRender<BezierEditorControl>(CurveProperty);

    public EaseCurve? Curve { get => GetValue(CurveProperty); set => SetValue(CurveProperty, value); }

    // Fires with the in-flight curve on every handle move.
    public event Action<EaseCurve>? CurveEdited;
    public event Action? DragStarted, DragCompleted;

    // The inner handles of whatever the curve is, read off the sampled shape so a
    // custom ease, a CSS keyword, an endpoint-following spring and an honest
    // output-overshooting bezier all open with their real shape preserved.
    private void LoadHandles(EaseCurve curve)
    {
        if (_drag >= 0) return;   // never fight the user's own grip mid-drag
        if (curve.TryBezier(out float p1x, out float p1y, out float p2x, out float p2y))
        {
            (_h[0], _h[1], _h[2], _h[3]) = (p1x, p1y, p2x, p2y);
            return;
        }
        (float a, float b, float c, float d) = curve.LegacyPreset switch
        {
            Easing.EaseIn => (0.42f, 0, 1, 1),
            Easing.EaseOut => (0, 0, 0.58f, 1),
            Easing.EaseInOut => (0.42f, 0, 0.58f, 1),
            _ => (0.33f, 0.33f, 0.67f, 0.67f),
        };
        (_h[0], _h[1], _h[2], _h[3]) = (a, b, c, d);
    }

    /// <summary>
    /// y runs top-down from MaxY to MinY across the padded height, so the unit square sits inside
    /// with room for overshoot. A 220 px plot puts y=1 at Pad+60 and y=0 at Pad+160.
    /// </summary>
    private Point ToScreen(double x, double y)
        => new(Pad + x * (Bounds.Width - 2 * Pad),
               Pad + (MaxY - y) / (MaxY - MinY) * (Bounds.Height - 2 * Pad));

    /// <summary>
    /// Handle x is held to 0..1, the range a cubic-bezier timing curve allows. y is held only to
    /// the editor's MinY..MaxY span.
    /// </summary>
    private (float X, float Y) FromScreen(Point p)
        => ((float)Math.Clamp((p.X - Pad) / (Bounds.Width - 2 * Pad), 0, 1),
            (float)Math.Clamp(MaxY - (p.Y - Pad) / (Bounds.Height - 2 * Pad) * (MaxY - MinY), MinY, MaxY));

    public override void Render(DrawingContext context)
    {
        EaseCurve? curve = Curve;
        if (curve is null) return;
        // Re-read on every render so a curve set from outside shows its own handles. LoadHandles
        // skips this while a drag owns them.
        LoadHandles(curve);
        var frame = ThemePaint.Pen(this, "AppBorderSoftBrush");
        var diag = ThemePaint.Pen(this, "AppBorderSoftBrush", 1, 3, 3);
        var line = ThemePaint.Pen(this, "AppAccentBrush", 2.4, 0, 0, 1, PenLineCap.Round);
        var arm = ThemePaint.Pen(this, "AppOrangeBrush", 1.4);
        IBrush knob = ThemePaint.Brush(this, "AppOrangeBrush");

        context.DrawRectangle(null, frame, new Rect(ToScreen(0, 1), ToScreen(1, 0)));
        context.DrawLine(diag, ToScreen(0, 0), ToScreen(1, 1));

        var geo = new StreamGeometry();
        using (StreamGeometryContext g = geo.Open())
        {
            const int N = 48;
            for (int i = 0; i <= N; i++)
            {
                Point pt = ToScreen(i / (double)N, curve.Evaluate(i / (float)N));
                if (i == 0) g.BeginFigure(pt, false);
                else g.LineTo(pt);
            }
            g.EndFigure(false);
        }
        context.DrawGeometry(null, line, geo);

        for (int i = 0; i < 2; i++)
        {
            // The anchor is (0,0) for handle 0 and (1,1) for handle 1.
            Point anchor = ToScreen(i, i);
            Point h = ToScreen(_h[i * 2], _h[i * 2 + 1]);
            context.DrawLine(arm, anchor, h);
            context.DrawEllipse(knob, ThemePaint.Pen(this, "AppOnAccentBrush", 1.6), h, 6, 6);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Curve is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Point p = e.GetPosition(this);
        for (int i = 0; i < 2; i++)
        {
            Point h = ToScreen(_h[i * 2], _h[i * 2 + 1]);
            // The grab zone is a square reaching GrabRadius on each side of the knob. The first
            // handle hit wins.
            if (Math.Abs(h.X - p.X) <= GrabRadius && Math.Abs(h.Y - p.Y) <= GrabRadius)
            {
                _drag = i;
                // Capture keeps moves and the release arriving while the pointer is outside the
                // control.
                e.Pointer.Capture(this);
                DragStarted?.Invoke();
                e.Handled = true;
                return;
            }
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_drag < 0) return;
        (float x, float y) = FromScreen(e.GetPosition(this));
        _h[_drag * 2] = x;
        _h[_drag * 2 + 1] = y;
        // Any curve, preset or not, becomes a plain cubic bezier once a handle moves.
        CurveEdited?.Invoke(EaseCurve.CubicBezier(_h[0], _h[1], _h[2], _h[3]));
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag < 0) return;
        e.Pointer.Capture(null);
        // DragCompleted rides the capture loss, so a release the OS takes from us
        // (a dialog opening, say) can't leave an undo group half open.
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_drag < 0) return;
        // Cleared before DragCompleted so that a curve assigned by its handlers reloads the
        // handles on the next render.
        _drag = -1;
        DragCompleted?.Invoke();
    }
}
