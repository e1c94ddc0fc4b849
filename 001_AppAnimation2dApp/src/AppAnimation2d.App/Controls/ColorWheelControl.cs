/*
 * Draws a hue/saturation colour disc and the harmony nodes on top of it, and turns left-button
 * presses and drags into events. The disc comes from a cached 256×256 bitmap that is rebuilt only
 * when Brightness changes, then stretched into the wheel's square and clipped to a circle. Nodes
 * are placed by converting each point's hue and saturation to screen coordinates, and drags use
 * the inverse mapping. A press picks a node, captures the pointer and reports its first position
 * at once; moves keep reporting until release raises DragEnded. The control never edits Points
 * itself, so a node only moves when the owner writes new Points in answer to HandleDragged.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// The colour wheel: angle is hue (counter-clockwise), radius is saturation.
/// The wheel's image is redrawn at the current Brightness. Each harmony point
/// has a draggable node; drags are reported as hue and saturation.
/// </summary>
public sealed class ColorWheelControl : Control
{
    /// <summary>
    /// The bitmap is drawn stretched to the wheel's bounds, so its resolution is the same at every
    /// control size.
    /// </summary>
    private const int BitmapSize = 256;
    /// <summary>
    /// Half-width of a square hit box around each node centre: a node at (100, 100) is hit by any
    /// press from 88 to 112 on both axes.
    /// </summary>
    private const double HandleHit = 12;

    public static readonly StyledProperty<double> BrightnessProperty =
        AvaloniaProperty.Register<ColorWheelControl, double>(nameof(Brightness), 1.0,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<IReadOnlyList<HarmonyPoint>?> PointsProperty =
        AvaloniaProperty.Register<ColorWheelControl, IReadOnlyList<HarmonyPoint>?>(
            nameof(Points), defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<int> SelectedIndexProperty =
        AvaloniaProperty.Register<ColorWheelControl, int>(nameof(SelectedIndex), 0,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    private static readonly Pen LinkPen = new(new SolidColorBrush(Colors.White, 0.85), 1.6);
    private static readonly Pen ShadowPen = new(new SolidColorBrush(Colors.Black, 0.35), 3.2);

    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Starts at -1, outside the [0, 1] brightness range, so it never matches a real brightness.
    /// </summary>
    private double _renderedBrightness = -1;
    /// <summary>
    /// Index of the node being dragged, or -1 when no drag is active; OnPointerMoved ignores moves
    /// while it is -1.
    /// </summary>
    private int _drag = -1;
    static ColorWheelControl()
    {
        // A redraw caused by a Brightness change lets EnsureBitmap notice the new value and
        // rebuild the pixels.
        AffectsRender<ColorWheelControl>(BrightnessProperty, PointsProperty, SelectedIndexProperty);
        CursorProperty.OverrideDefaultValue<ColorWheelControl>(new Cursor(StandardCursorType.Cross));
    }

    /// <summary>Brightness in [0, 1].</summary>
    public double Brightness
    {
        get => GetValue(BrightnessProperty);
        set => SetValue(BrightnessProperty, value);
    }

    /// <summary>The harmony points on the wheel (null when there are none).</summary>
    public IReadOnlyList<HarmonyPoint>? Points
    {
        get => GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    /// <summary>The wheel's selected node.</summary>
    public int SelectedIndex
    {
        get => GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    /// <summary>A node was dragged: (index, hue °, saturation 0..1).</summary>
    public event Action<int, double, double>? HandleDragged;

    /// <summary>A node was clicked — selects it.</summary>
    public event Action<int>? HandlePicked;

    /// <summary>A drag ended.</summary>
    public event Action? DragEnded;

    private double Radius => ColorWheelLayout.RadiusFor(Bounds.Width, Bounds.Height);

    protected override Size MeasureOverride(Size availableSize)
    {
        // Square to the side the column offers, but never taller than the height offered.
        double side = Math.Min(ColorWheelLayout.SideFor(availableSize.Width), availableSize.Height);
        return new Size(side, side);
    }

    private Point Center => new(Bounds.Width / 2, Bounds.Height / 2);

    /// <summary>
    /// Hue is measured counter-clockwise because Y is subtracted. For example, hue 90, saturation
    /// 0.5, radius 100 and centre (120, 120) give (120, 70).
    /// </summary>
    private Point ToScreen(HarmonyPoint p)
    {
        var angle = p.Hue * Math.PI / 180;
        return new Point(Center.X + Radius * p.Saturation * Math.Cos(angle),
                         Center.Y - Radius * p.Saturation * Math.Sin(angle));
    }

    /// <summary>
    /// Inverse of ToScreen: (120, 70) with centre (120, 120) gives dx 0, dy 50, so hue 90 and
    /// saturation 0.5. Presses beyond the rim clamp to saturation 1.
    /// </summary>
    private (double Hue, double Saturation) FromScreen(Point screen)
    {
        var dx = screen.X - Center.X;
        var dy = Center.Y - screen.Y; // screen Y is flipped
        var hue = ColorHarmony.Wrap(Math.Atan2(dy, dx) * 180 / Math.PI);
        var saturation = Math.Clamp(Math.Sqrt(dx * dx + dy * dy) / Radius, 0, 1);
        return (hue, saturation);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed == false ||
            Points is not { Count: > 0 } points) return;

        var pos = e.GetPosition(this);
        _drag = -1;
        // Searches from the last node down because Render draws later nodes over earlier ones, so
        // where nodes overlap the topmost one wins.
        for (var i = points.Count - 1; i >= 0; i--)
        {
            var s = ToScreen(points[i]);
            if (Math.Abs(s.X - pos.X) <= HandleHit && Math.Abs(s.Y - pos.Y) <= HandleHit)
            {
                _drag = i;
                break;
            }
        }
        // An empty click drags the selected node.
        if (_drag < 0) _drag = SelectedIndex;

        // The pick fires before the first Drag, so the owner can select the node before it moves.
        // The Drag call then moves the node to the press point, which makes an empty click jump
        // the selected node there.
        HandlePicked?.Invoke(_drag);
        e.Pointer.Capture(this);
        Drag(pos);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_drag < 0) return;
        Drag(e.GetPosition(this));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // DragEnded fires only if a drag was in progress.
        if (_drag >= 0) DragEnded?.Invoke();
        _drag = -1;
        e.Pointer.Capture(null);
    }

    private void Drag(Point pos)
    {
        var (hue, saturation) = FromScreen(pos);
        HandleDragged?.Invoke(_drag, hue, saturation);
    }

    public override void Render(DrawingContext context)
    {
        // The wheel is the largest circle around the centre, and its bounding square is where the
        // bitmap is drawn.
        var diameter = Radius * 2;
        var bounds = new Rect(Center.X - Radius, Center.Y - Radius, diameter, diameter);

        EnsureBitmap();
        using (context.PushGeometryClip(new EllipseGeometry(bounds)))
            context.DrawImage(_bitmap!, new Rect(0, 0, BitmapSize, BitmapSize), bounds);
        context.DrawEllipse(null, new Pen(new SolidColorBrush(Colors.Black, 0.4), 1.5),
                            Center, Radius, Radius);

        // Without points, only the disc and its outline are drawn.
        if (Points is not { Count: > 0 } points) return;

        // Harmony links first, so the node discs sit on top of them.
        for (var i = 1; i < points.Count; i++)
        {
            var from = ToScreen(points[i - 1]);
            var to = ToScreen(points[i]);
            context.DrawLine(ShadowPen, from, to);
            context.DrawLine(LinkPen, from, to);
        }

        for (var i = 0; i < points.Count; i++)
        {
            var screen = ToScreen(points[i]);
            var selected = i == SelectedIndex;
            var nodeRadius = selected ? 11.0 : 9.0;
            // Each node is filled with its own colour, so it can be compared with the disc beneath
            // it.
            var fill = new SolidColorBrush(Color.FromUInt32(ColorHarmony.ToArgb(points[i])));
            context.DrawEllipse(null, ShadowPen, screen, nodeRadius, nodeRadius);
            context.DrawEllipse(fill,
                new Pen(Brushes.White, selected ? 3 : 2), screen, nodeRadius, nodeRadius);
            // Selected node: a dot ring so it is unmistakable against any palette.
            if (selected)
                context.DrawEllipse(null, new Pen(Brushes.White, 1.4), screen, 3.5, 3.5);
        }
    }

    /// <summary>
    /// Writes the wheel as (hue, saturation, brightness) → ARGB.
    /// </summary>
    private void EnsureBitmap()
    {
        // The pixels only need rebuilding when the brightness has changed.
        if (_bitmap != null && Math.Abs(_renderedBrightness - Brightness) < 0.002) return;
        // Allocated once and reused on every rebuild; only the pixels are rewritten.
        _bitmap ??= new WriteableBitmap(
            new PixelSize(BitmapSize, BitmapSize), new Vector(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
        _renderedBrightness = Brightness;

        using var fb = _bitmap.Lock();
        // Pixels are sampled at their centres (x + 0.5), and dy is flipped so the hue runs
        // counter-clockwise, the same way ToScreen places nodes.
        var centre = BitmapSize / 2.0;
        var row = new int[BitmapSize];
        for (var y = 0; y < BitmapSize; y++)
        {
            for (var x = 0; x < BitmapSize; x++)
            {
                var dx = x + 0.5 - centre;
                var dy = centre - (y + 0.5);
                // Distance over the bitmap radius. For pixel (255, 128): dx 127.5, dy -0.5, so
                // saturation is about 0.996.
                var saturation = Math.Sqrt(dx * dx + dy * dy) / centre;
                // Pixels outside the unit circle are written as 0, which is fully transparent in
                // premultiplied BGRA.
                if (saturation > 1) { row[x] = 0; continue; }
                var hue = Math.Atan2(dy, dx) * 180 / Math.PI;
                row[x] = (int)ColorMath.FromHsv(hue, saturation, Brightness);
            }
            // Each row is copied at its own RowBytes offset, because the buffer stride may be
            // wider than 256 × 4 bytes.
            System.Runtime.InteropServices.Marshal.Copy(row, 0,
                fb.Address + y * fb.RowBytes, BitmapSize);
        }
    }

}
