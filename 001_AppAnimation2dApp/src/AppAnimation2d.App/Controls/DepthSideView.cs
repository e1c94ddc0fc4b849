/*
 * Render recomputes the depth scale from the model on every paint except during a drag, so a bar
 * being dragged past the edge does not rescale the view under the pointer. A press picks either
 * the camera or the nearest layer bar, opens one undo group from the model, and captures the
 * pointer. Each move turns the pointer's X back into a whole-number depth and hands it to the
 * model. Release or loss of capture closes the group and refreshes the model once.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// The depth panel's side view: the scene seen from the side, depth running left to right. Each layer is a
/// vertical bar at its distance (the active one accented, those behind the camera faded), the camera a
/// triangle at its Z. Dragging a bar moves that layer's distance, dragging the camera moves the camera;
/// a whole drag is one undo step (<see cref="DepthPanelViewModel.BeginDrag"/>).
/// </summary>
public sealed class DepthSideView : Control
{
    /// <summary>
    /// Margin in pixels around the plot; the baseline also sits this far above the bottom edge.
    /// </summary>
    private const double Pad = 14;
    /// <summary>
    /// How many pixels a press may land from a bar and still take it; the camera gets two more.
    /// </summary>
    private const double Grab = 6;

    public static readonly StyledProperty<DepthPanelViewModel?> ModelProperty =
        AvaloniaProperty.Register<DepthSideView, DepthPanelViewModel?>(nameof(Model));

    /// <summary>Bumped by the view model when the depth changed elsewhere: the view repaints.</summary>
    public static readonly StyledProperty<int> RevisionProperty =
        AvaloniaProperty.Register<DepthSideView, int>(nameof(Revision));

    private Layer? _dragLayer;
    private bool _dragCamera;
    private IDisposable? _dragGroup;
    /// <summary>
    /// The depth range mapped across the width, shared by painting and hit testing; frozen while a
    /// drag is under way.
    /// </summary>
    private (double Min, double Max) _range = (0, 1);

    static DepthSideView() => AffectsRender<DepthSideView>(ModelProperty, RevisionProperty);

    public DepthSideView()
    {
        Height = 120;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.SizeWestEast);
    }

    public DepthPanelViewModel? Model { get => GetValue(ModelProperty); set => SetValue(ModelProperty, value); }

    public int Revision { get => GetValue(RevisionProperty); set => SetValue(RevisionProperty, value); }

    /// <summary>The depth range shown: every layer and the camera, with a margin, never narrower than 100.</summary>
    private (double Min, double Max) RangeOf(DepthPanelViewModel model)
    {
        var zs = model.Layers.Select(l => (double)model.DistanceOf(l)).ToList();
        if (model.HasCamera) zs.Add(model.CameraZNow);
        if (zs.Count == 0) return (0, 100);
        double min = zs.Min(), max = zs.Max();
        // Example: layers at 10 and 40 span 30, under 100, so the range widens around 25 to (-25,
        // 75).
        if (max - min < 100) { double mid = (min + max) / 2; min = mid - 50; max = mid + 50; }
        // Then 8% of the span is added on each side: 8 for a span of 100, giving (-33, 83).
        double margin = (max - min) * 0.08;
        return (min - margin, max + margin);
    }

    /// <summary>
    /// Math.Max(1, …) keeps the scale positive when the control is narrower than its padding; ToZ
    /// below is the exact inverse.
    /// </summary>
    private double ToX(double z) => Pad + (z - _range.Min) / (_range.Max - _range.Min) * Math.Max(1, Bounds.Width - 2 * Pad);

    private double ToZ(double x) => _range.Min + (x - Pad) / Math.Max(1, Bounds.Width - 2 * Pad) * (_range.Max - _range.Min);

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(ThemePaint.Brush(this, "AppInsetBrush"), new Rect(Bounds.Size));
        if (Model is not { } model) return;
        // Only recomputed when idle: the range is frozen during a drag so bars don't shift under
        // the pointer.
        if (_dragLayer is null && !_dragCamera) _range = RangeOf(model);

        double baseY = Bounds.Height - Pad;
        context.DrawLine(ThemePaint.Pen(this, "AppBorderBrush"), new Point(Pad, baseY), new Point(Bounds.Width - Pad, baseY));

        var layers = model.Layers;
        for (int i = 0; i < layers.Count; i++)
        {
            var layer = layers[i];
            double x = ToX(model.DistanceOf(layer));
            bool active = ReferenceEquals(layer, model.Active);
            double opacity = model.IsBehind(layer) ? 0.35 : 1;
            var pen = ThemePaint.Pen(this, active ? "AppAccentBrush" : "AppTextMutedBrush", active ? 3 : 2, 0, 0, opacity);
            // Labels step over three rows 12 pixels apart so the names of neighbouring bars
            // overlap less; the bar starts under its label.
            double top = Pad + (i % 3) * 12;
            context.DrawLine(pen, new Point(x, top + 12), new Point(x, baseY));
            var label = new FormattedText(layer.Name, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, Typeface.Default, 10,
                ThemePaint.Brush(this, active ? "AppTextBrush" : "AppTextMutedBrush", opacity));
            // The label is clamped inside the control; one wider than the control is pinned to the
            // left edge.
            context.DrawText(label, new Point(Math.Clamp(x - label.Width / 2, 0, Math.Max(0, Bounds.Width - label.Width)), top));
        }

        if (model.HasCamera)
        {
            double x = ToX(model.CameraZNow);
            var cam = new StreamGeometry();
            using (var g = cam.Open())
            {
                // A triangle with its tip 10 pixels above the baseline and its base 6 pixels
                // below.
                g.BeginFigure(new Point(x, baseY - 10), true);
                g.LineTo(new Point(x - 8, baseY + 6));
                g.LineTo(new Point(x + 8, baseY + 6));
                g.EndFigure(true);
            }
            context.DrawGeometry(ThemePaint.Brush(this, "CameraBrush"), null, cam);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Model is not { } model || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Recomputed here so the hit test uses the current depths, even if the view hasn't
        // repainted since they changed.
        _range = RangeOf(model);
        double x = e.GetPosition(this).X;

        // The camera wins when the press is near its X and low, in the band where its triangle is
        // drawn.
        if (model.HasCamera && Math.Abs(ToX(model.CameraZNow) - x) <= Grab + 2 && e.GetPosition(this).Y > Bounds.Height - Pad - 12)
            _dragCamera = true;
        else
        {
            // The nearest bar within reach; the active layer wins a tie.
            _dragLayer = model.Layers
                .Select(l => (Layer: l, D: Math.Abs(ToX(model.DistanceOf(l)) - x) - (ReferenceEquals(l, model.Active) ? 0.5 : 0)))
                .Where(t => t.D <= Grab)
                .OrderBy(t => t.D)
                .Select(t => t.Layer)
                .FirstOrDefault();
            // A press away from every bar starts no drag and is left unhandled for other handlers.
            if (_dragLayer is null) return;
            // The layer being dragged becomes the active one.
            model.Select(_dragLayer);
        }
        // The undo group stays open until EndDrag disposes it, so every move of the drag is undone
        // together.
        _dragGroup = model.BeginDrag();
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Model is not { } model || (_dragLayer is null && !_dragCamera)) return;
        // Depths are rounded to whole units.
        float z = (float)Math.Round(ToZ(e.GetPosition(this).X));
        if (_dragCamera) model.DragCamera(z);
        else model.Drag(_dragLayer!, z);
        // The range is frozen, so the view has to be told to repaint.
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Releasing capture can also raise capture lost; EndDrag's early return makes that second
        // call a no-op.
        EndDrag();
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        EndDrag();
    }

    private void EndDrag()
    {
        if (_dragLayer is null && !_dragCamera) return;
        _dragLayer = null;
        _dragCamera = false;
        _dragGroup?.Dispose();
        _dragGroup = null;
        // The model refreshes only after the undo group has been closed.
        Model?.Refresh();
        InvalidateVisual();
    }
}
