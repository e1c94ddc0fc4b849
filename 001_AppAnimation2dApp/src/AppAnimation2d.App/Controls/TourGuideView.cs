using System;
using AppAnimation2d.Core.Tour;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// The pointing-hand overlay of the tour.
///
/// The guide describes a gesture with coordinates; this view is where those
/// coordinates become a hand that moves. One cycle lasts 1.9 seconds and reads
/// as a press, a drag and a release:
///   0.00–0.15 the hand rests on the source,
///   0.15–0.75 it moves to the target (accelerating, decelerating) with a
///             pressed dot under it,
///   0.75–1.00 it rests on the target, released.
/// At the end of the cycle it starts again, so the viewer can watch a gesture
/// as many times as they need while they try it themselves.
/// </summary>
public sealed class TourGuideView : Control {
    private const double CycleMs = 1900;
    private const double PressPart = 0.15;
    private const double MovePart = 0.75;
    private const double TapRadius = 24;
    private const int Taps = 3;
    /// <summary>The colour of the dashed outlines, the pressed dot and the tap ring.</summary>
    private static readonly Color GuideColor = Color.Parse("#2E8BFF");
    private static readonly Pen Dashed = new(new SolidColorBrush(GuideColor), 3,
        new DashStyle([3, 2], 0));

    /// <summary>The pointer: a white arrow with a dark edge whose tip sits on the point.</summary>
    private static readonly IBrush HandFill = Brushes.White;
    private static readonly Pen HandEdge = new(new SolidColorBrush(Color.Parse("#101828")), 1.5);
    private static readonly Geometry HandShape = Geometry.Parse("M0,0 L0,20 L5,15.5 L8.5,23 L12,21.5 L8.5,14 L15,14 Z");

    private readonly DispatcherTimer _timer;
    /// <summary>
    /// The start time is set once, so the cycle's phase carries on across Show calls instead of
    /// restarting.
    /// </summary>
    private readonly DateTime _start;
    private Func<float, float, Point?>? _map;
    private Func<Point?>? _tap;
    private TourGuide? _guide;
    private bool _roundBox;

    public TourGuideView() {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _start = DateTime.UtcNow;
        IsHitTestVisible = false;
        _timer.Tick += (_, _) => InvalidateVisual();
    }

    /// <summary>Show one guide over the whole app. map converts its design-space pixels.</summary>
    public void Show(TourGuide? guide, bool roundBox, Func<float, float, Point?> map, Func<Point?>? tap) {
        _guide = guide;
        _roundBox = roundBox;
        _map = map;
        _tap = tap;
        // The timer stops while nothing is shown, so a hidden overlay does not redraw.
        IsVisible = guide is not null || tap is not null;
        if (IsVisible) { _timer.Start(); } else { _timer.Stop(); }
    }

    public void Clear() => Show(null, false, (_, _) => null, null);

    public override void Render(DrawingContext context) {
        // phase lies in [0, 1). Example: 2850 ms gives 950 / 1900 = 0.5.
        double phase = (DateTime.UtcNow - _start).TotalMilliseconds % CycleMs / CycleMs;
        // A guide takes precedence over a tap target.
        if (_guide is { } guide && _map is { } map) {
            DrawGuide(context, guide, map, phase);
        } else if (_tap?.Invoke() is { } tap) {
            DrawTap(context, tap, phase);
        }
    }

    private void DrawGuide(DrawingContext context, TourGuide guide, Func<float, float, Point?> map, double phase) {
        // A point that cannot be mapped skips the guide for this frame.
        if (map(guide.X1, guide.Y1) is not { } from) { return; }
        if (guide.Kind == TourGuideKind.Tap) {
            DrawTap(context, from, phase);
            return;
        }
        if (map(guide.X2, guide.Y2) is not { } to) { return; }
        switch (guide.Kind) {
            case TourGuideKind.Drag:
                context.DrawLine(Dashed, from, to);
                DrawDrag(context, from, to, phase);
                break;
            // A round box is the ellipse inscribed in the same rectangle.
            case TourGuideKind.Box when _roundBox:
                context.DrawEllipse(null, Dashed, new Rect(from, to));
                DrawDrag(context, from, to, phase);
                break;
            case TourGuideKind.Box:
                context.DrawRectangle(null, Dashed, new Rect(from, to));
                DrawDrag(context, from, to, phase);
                break;
            case TourGuideKind.Ring:
                DrawRing(context, new Rect(from, to), phase);
                break;
            case TourGuideKind.Radial:
                DrawRadial(context, from, to, phase);
                break;
            default:
                if (map(guide.MidX, guide.MidY) is { } mid) {
                    DrawPath(context, from, mid, to, guide.Kind == TourGuideKind.Arc, phase);
                }
                break;
        }
    }

    /// <summary>An outline, then the hand circling it once a cycle.</summary>
    private static void DrawRing(DrawingContext context, Rect box, double phase) {
        context.DrawEllipse(null, Dashed, box);
        // The hand starts at the top. Because y grows downward, it travels clockwise on screen.
        double angle = phase * Math.PI * 2 - Math.PI / 2;
        var at = new Point(
            box.Center.X + (box.Width / 2) * Math.Cos(angle),
            box.Center.Y + (box.Height / 2) * Math.Sin(angle));
        DrawHand(context, at);
    }

    /// <summary>A circle around the centre through the edge, and the hand dragging out to it.</summary>
    private static void DrawRadial(DrawingContext context, Point center, Point edge, double phase) {
        // Example: centre (0,0) and edge (30,40) give a radius of 50.
        double radius = Math.Sqrt(Math.Pow(edge.X - center.X, 2) + Math.Pow(edge.Y - center.Y, 2));
        context.DrawEllipse(null, Dashed, center, radius, radius);
        DrawDrag(context, center, edge, phase);
    }

    /// <summary>
    /// Two segments and three taps along them: at the start, then at the
    /// midpoint and the end (for an arc, the end and then the midpoint).
    /// </summary>
    private static void DrawPath(DrawingContext context, Point a, Point m, Point b, bool arc, double phase) {
        context.DrawLine(Dashed, a, m);
        context.DrawLine(Dashed, m, b);
        // beat is 0, 1 or 2. Min keeps floating-point rounding from producing 3. Example: phase
        // 0.5 gives beat 1, sub-phase 0.5.
        int beat = Math.Min((int)(phase * Taps), Taps - 1);
        // beat 1 picks the end for an arc and the midpoint otherwise. beat 2 picks the reverse.
        Point stop = beat == 0 ? a : (beat == 1) == arc ? b : m;
        // Each tap gets its own 0..1 phase, so its ring opens within its third of the cycle.
        DrawTap(context, stop, phase * Taps - beat);
    }

    private static void DrawDrag(DrawingContext context, Point from, Point to, double phase) {
        // t stays 0 until phase 0.15 and is 1 from 0.75. Example: phase 0.45 gives t = 0.5 and
        // eased = 0.5.
        double t = Math.Clamp((phase - PressPart) / (MovePart - PressPart), 0, 1);
        double eased = t * t * (3 - 2 * t); // ease-in-out
        var at = from + (to - from) * eased;
        // The dot vanishes on release, once phase reaches 0.75.
        if (phase < MovePart) {
            // A pressed dot under the hand while the gesture is held.
            context.DrawEllipse(new SolidColorBrush(GuideColor, 0.35), null, at, 11, 11);
        }
        DrawHand(context, at);
    }

    /// <summary>A held point with a ring that opens and fades.</summary>
    private static void DrawTap(DrawingContext context, Point at, double phase) {
        // The ring grows from 0 to 24 px while its opacity falls from 1 to 0.
        double radius = TapRadius * phase;
        context.DrawEllipse(null,
            new Pen(new SolidColorBrush(GuideColor, 1 - phase), 3), at, radius, radius);
        DrawHand(context, at);
    }

    /// <summary>
    /// HandShape's tip is at its origin, so the translation puts the tip on the point.
    /// </summary>
    private static void DrawHand(DrawingContext context, Point at) {
        using (context.PushTransform(Matrix.CreateTranslation(at.X, at.Y))) {
            context.DrawGeometry(HandFill, HandEdge, HandShape);
        }
    }
}
