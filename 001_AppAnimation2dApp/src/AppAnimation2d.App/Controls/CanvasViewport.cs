using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// Canvas viewport that can be turned to any angle by dragging, and mirrored.
/// While the view is rotated, the child is measured and arranged as a square
/// the size of the available diagonal, so no corner of it is cut off at any angle.
/// </summary>
public sealed class CanvasViewport : Decorator
{
    public const double Step = 15.0;

    public static readonly StyledProperty<double> RotationProperty =
        AvaloniaProperty.Register<CanvasViewport, double>(
            nameof(Rotation), 0, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay,
            coerce: (_, v) => Normalize(v));

    public static readonly StyledProperty<bool> MirroredProperty =
        AvaloniaProperty.Register<CanvasViewport, bool>(nameof(Mirrored),
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    private bool _turning;
    private double _startAngle, _startRotation;

    static CanvasViewport()
    {
        AffectsMeasure<CanvasViewport>(RotationProperty);
        // Mirroring leaves the child's size unchanged, so it only needs a new arrange. Rotation
        // changes the measured square.
        AffectsArrange<CanvasViewport>(RotationProperty, MirroredProperty);
        // The diagonal-sized child is larger than the viewport whenever it is rotated, so the
        // overflow is clipped.
        ClipToBoundsProperty.OverrideDefaultValue<CanvasViewport>(true);
    }

    /// <summary>Degrees, normalized to (-180, 180].</summary>
    public double Rotation
    {
        get => GetValue(RotationProperty);
        set => SetValue(RotationProperty, value);
    }

    /// <summary>Flip the view horizontally, the way you look at your own work in a mirror.</summary>
    public bool Mirrored
    {
        get => GetValue(MirroredProperty);
        set => SetValue(MirroredProperty, value);
    }

    public static double Normalize(double degrees)
    {
        // A NaN or infinite angle becomes 0 rather than carrying through into the layout and the
        // transforms.
        if (!double.IsFinite(degrees)) return 0;
        // The remainder keeps the sign of the input, so both branches below are needed. For
        // example, 540 gives 180, -190 gives 170, and -180 gives 180.
        var a = degrees % 360;
        if (a > 180) a -= 360;
        if (a <= -180) a += 360;
        // Angles within 0.01° of zero snap to exactly 0, so the unrotated fast paths in ChildSize
        // and Transform are taken.
        return Math.Abs(a) < 0.01 ? 0 : a;
    }

    private Size ChildSize(Size size)
    {
        // The diagonal covers the rotated child at every angle.
        if (Rotation == 0 || !double.IsFinite(size.Width) || !double.IsFinite(size.Height)) return size;
        // For example, 300×400 gives a 500×500 square.
        var side = Math.Ceiling(Math.Sqrt(size.Width * size.Width + size.Height * size.Height));
        return new Size(side, side);
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size availableSize)
    {
        // Measure the child at the size it will have once rotated.
        Child?.Measure(ChildSize(availableSize));
        // An infinite axis (e.g. inside a ScrollViewer) reports the child's
        // desired size instead.
        return double.IsFinite(availableSize.Width) && double.IsFinite(availableSize.Height)
            ? availableSize
            : Child?.DesiredSize ?? default;
    }

    /// <inheritdoc />
    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Child is not { } child) return finalSize;

        var measured = ChildSize(finalSize);
        child.RenderTransformOrigin = RelativePoint.Center;
        child.RenderTransform = Transform();
        // The offsets go negative when rotated. For example, 300×400 places the 500 square at
        // (-100, -50).
        child.Arrange(new Rect(
            (finalSize.Width - measured.Width) / 2,
            (finalSize.Height - measured.Height) / 2,
            measured.Width, measured.Height));
        return finalSize;
    }

    private Transform? Transform()
    {
        if (!Mirrored) return Rotation == 0 ? null : new RotateTransform(Rotation);
        var group = new TransformGroup();
        // The flip comes before the turn, so the turn is applied in screen space and follows the
        // pointer's direction.
        group.Children.Add(new ScaleTransform(-1, 1));
        if (Rotation != 0) group.Children.Add(new RotateTransform(Rotation));
        return group;
    }

    /// <summary>Angle of a point around the centre — top-left origin, Y down.</summary>
    private double AngleAt(Point p) =>
        Math.Atan2(p.Y - Bounds.Height / 2, p.X - Bounds.Width / 2) * 180 / Math.PI;

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Shift + right or middle drag turns the view.
        if (!(point.Properties.IsRightButtonPressed || point.Properties.IsMiddleButtonPressed) ||
            !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            return;

        _turning = true;
        _startAngle = AngleAt(point.Position);
        _startRotation = Rotation;
        e.Pointer.Capture(this);
        Cursor = new Cursor(StandardCursorType.Hand);
        e.Handled = true;
    }

    private void OnMoved(object? sender, PointerEventArgs e)
    {
        if (!_turning) return;
        // The turn is the start rotation plus the pointer's angle change since the press. The
        // coerce step wraps it past ±180.
        var angle = _startRotation + AngleAt(e.GetPosition(this)) - _startAngle;
        Rotation = e.KeyModifiers.HasFlag(KeyModifiers.Control)
            ? Math.Round(angle / Step) * Step
            : angle;
        e.Handled = true;
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_turning) return;
        _turning = false;
        Cursor = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    public CanvasViewport()
    {
        // Tunnel lets the viewport see the press before the child does. Marking it handled keeps a
        // turning drag from reaching the child.
        AddHandler(PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AddHandler(PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
    }
}
