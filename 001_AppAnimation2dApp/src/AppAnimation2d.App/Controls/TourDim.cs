using System;
using System.Collections.Generic;
using AppAnimation2d.App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// The dark curtain of the tour, with a hole over the part being taught.
/// The hole glides from one target to the next instead of jumping (0.24s,
/// easing out), and its ring pulses while it is shown.
/// </summary>
public sealed class TourDim : Control {
    /// <summary>
    /// The corner radius is shared by the holes and the ring, so the ring traces the hole's edge.
    /// </summary>
    private const double Radius = 10;
    private const double GlideMs = 240;
    private const double PulseMs = 1400;

    private readonly DispatcherTimer _timer;
    private readonly List<Rect> _others;
    private Rect? _focus;
    private Rect _from;
    private Rect _to;
    private DateTime _glideStart;
    private DateTime _pulseStart;

    private IBrush ShadeBrush => ThemePaint.Brush(this, "AppScrimBrush");

    // The ring carries the theme's accent colour while the step is shown, and
    // the success colour once it is done.
    private Color Ring => ThemePaint.Color(this, "AppAccentBrush");
    private Color RingDone => ThemePaint.Color(this, "AppSuccessBrush");
    private bool _done;

    public TourDim() {
        // The 33 ms interval gives about 30 redraws a second.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _others = [];
        // The curtain takes no pointer input, so clicks reach the controls beneath it.
        IsHitTestVisible = false;
        _timer.Tick += (_, _) => InvalidateVisual();
    }

    /// <summary>Start the pulse and keep redrawing while the hole glides.</summary>
    public void Start() {
        _pulseStart = DateTime.UtcNow;
        _timer.Start();
    }

    /// <summary>Stop the animation timer when the tour is finished or interrupted.</summary>
    public void Stop() {
        _timer.Stop();
    }

    /// <summary>Switch the ring colour to the success colour when the current step is done.</summary>
    public bool Done { set { _done = value; InvalidateVisual(); } }

    /// <summary>Move the hole to this target, gliding from where it was.</summary>
    public void Show(Rect? focus, IReadOnlyList<Rect> others) {
        _others.Clear();
        _others.AddRange(others);
        // Re-targeting starts from the current interpolated position, so a glide cut short mid-way
        // never jumps. The same target again leaves the running glide alone.
        if (focus is { } f && _focus is not null && f != _to) {
            _from = Current();
            _glideStart = DateTime.UtcNow;
        } else if (focus is { } first && _focus is null) {
            _from = first;
            // On a first show the start time is MinValue, so t clamps to 1 and the hole appears on
            // its target at once.
            _glideStart = DateTime.MinValue;
        }
        // A null focus removes the hole, and the next focus is treated as a first show. The other
        // holes are still cut.
        _to = focus ?? default;
        _focus = focus;
        InvalidateVisual();
    }

    private Rect Current() {
        // Example: 120 ms into the glide, t = 0.5 and eased = 0.875.
        double t = Math.Clamp((DateTime.UtcNow - _glideStart).TotalMilliseconds / GlideMs, 0, 1);
        double eased = 1 - (1 - t) * (1 - t) * (1 - t); // ease-out cubic
        return new Rect(
            _from.X + (_to.X - _from.X) * eased,
            _from.Y + (_to.Y - _from.Y) * eased,
            _from.Width + (_to.Width - _from.Width) * eased,
            _from.Height + (_to.Height - _from.Height) * eased);
    }

    public override void Render(DrawingContext context) {
        Rect? ring = _focus is null ? null : Current();
        var shade = new StreamGeometry();
        using (var g = shade.Open()) {
            // The outer box together with each hole under the EvenOdd rule makes
            // them real holes, not darker patches: the controls show through.
            g.SetFillRule(FillRule.EvenOdd);
            AddBox(g, new Rect(Bounds.Size), 0);
            if (ring is { } r) {
                AddBox(g, r, Radius);
            }
            foreach (Rect other in _others) {
                AddBox(g, other, Radius);
            }
        }
        context.DrawGeometry(ShadeBrush, null, shade);
        if (ring is { } focus) {
            DrawRing(context, focus);
        }
    }

    private void DrawRing(DrawingContext context, Rect ring) {
        Color ringColor = _done ? RingDone : Ring;
        double phase = (DateTime.UtcNow - _pulseStart).TotalMilliseconds / PulseMs;
        // breathe runs 0..1 over 1400 ms. The glow opacity ranges 0.15 to 0.40 and its width 7 to
        // 11.
        double breathe = 0.5 + 0.5 * Math.Sin(phase * Math.PI * 2);

        var glow = new Pen(new SolidColorBrush(ringColor, 0.15 + 0.25 * breathe), 7 + 4 * breathe);
        context.DrawRectangle(null, glow, ring, Radius, Radius);
        var edge = new Pen(new SolidColorBrush(ringColor), 2);
        context.DrawRectangle(null, edge, ring, Radius, Radius);
    }

    /// <summary>
    /// With c = 0 no arcs are added and this is a plain rectangle, which is used for the outer box.
    /// </summary>
    private static void AddBox(StreamGeometryContext g, Rect r, double c) {
        // A closed rounded rectangle; the EvenOdd rule turns the nested ones into holes.
        var s = new Size(c, c);
        g.BeginFigure(new Point(r.X + c, r.Y), true);
        g.LineTo(new Point(r.Right - c, r.Y), true);
        if (c > 0) { g.ArcTo(new Point(r.Right, r.Y + c), s, 0, false, SweepDirection.Clockwise, true); }
        g.LineTo(new Point(r.Right, r.Bottom - c), true);
        if (c > 0) { g.ArcTo(new Point(r.Right - c, r.Bottom), s, 0, false, SweepDirection.Clockwise, true); }
        g.LineTo(new Point(r.X + c, r.Bottom), true);
        if (c > 0) { g.ArcTo(new Point(r.X, r.Bottom - c), s, 0, false, SweepDirection.Clockwise, true); }
        g.LineTo(new Point(r.X, r.Y + c), true);
        if (c > 0) { g.ArcTo(new Point(r.X + c, r.Y), s, 0, false, SweepDirection.Clockwise, true); }
        g.EndFigure(true);
    }
}
