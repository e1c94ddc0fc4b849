/*
 * Stacks child controls in a column and lets the user resize two neighbouring panels by dragging
 * the gap between them. Measure and arrange first read each child's natural height, then Share
 * places panels that have a Preferred height, scaling them down when they crowd out the rest, and
 * ShareAuto splits what remains between Fill and natural-height panels. Arrange records each
 * child's top and height, and the pointer handlers use these to find the divider under the cursor
 * and the heights a drag starts from. A drag writes Preferred on both panels, which triggers a new
 * layout, and Resized reports the final values on release.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace AppAnimation2d.App.Docking;

/// <summary>
/// Column of panels separated by draggable dividers.
/// Attached flags decide the share: Fill panels split the free space between them, the rest keep
/// their natural height, and panels with a Preferred height take that. Dragging a divider moves the
/// split between the pair around it and fires Resized. When the natural-size panels still overflow,
/// each panel keeps its minimum if that fits an even share and the rest split what remains evenly.
/// </summary>
public sealed class VerticalStack : Panel
{
    /// <summary>
    /// Changing Fill or Preferred on a child invalidates the stack's measure, so the Preferred
    /// values written during a drag re-lay the column at once. The transparent default background
    /// makes the panel hit-testable in the gaps, so pointer events over a divider reach it.
    /// </summary>
    static VerticalStack()
    {
        AffectsParentMeasure<VerticalStack>(FillProperty, PreferredProperty);
        AffectsMeasure<VerticalStack>(FillProperty, PreferredProperty);
        BackgroundProperty.OverrideDefaultValue<VerticalStack>(Brushes.Transparent);
    }

    public static readonly AttachedProperty<bool> FillProperty =
        AvaloniaProperty.RegisterAttached<VerticalStack, Control, bool>("Fill");
    /// <summary>
    /// NaN means no preferred height; Share treats any non-finite or non-positive value the same
    /// way.
    /// </summary>
    public static readonly AttachedProperty<double> PreferredProperty =
        AvaloniaProperty.RegisterAttached<VerticalStack, Control, double>("Preferred", double.NaN);

    public static bool GetFill(Control control) => control.GetValue(FillProperty);
    public static void SetFill(Control control, bool value) => control.SetValue(FillProperty, value);
    public static double GetPreferred(Control control) => control.GetValue(PreferredProperty);
    public static void SetPreferred(Control control, double value) => control.SetValue(PreferredProperty, value);

    /// <summary>Space between two visible panels; the divider sits in it.</summary>
    public const double Gap = 4;
    /// <summary>Smallest height a dragged panel or a natural-height panel is held to.</summary>
    private const double MinPanel = 60;
    /// <summary>Smallest height a Fill panel is given before the others shrink.</summary>
    private const double FillMin = 120;

    /// <summary>
    /// Raised on release after a drag with the upper panel, its Preferred height, the lower panel
    /// and its Preferred height.
    /// </summary>
    public event Action<Control, double, Control, double>? Resized;

    /// <summary>Double-click on a divider: the panels above and below it.</summary>
    public event Action<Control, Control>? ResetRequested;

    private static readonly Cursor ResizeCursor = new(StandardCursorType.SizeNorthSouth);

    /// <summary>
    /// Natural heights from the unconstrained measure, 0 for hidden children, indexed like
    /// Children.
    /// </summary>
    private double[] _wanted = Array.Empty<double>();
    /// <summary>
    /// Heights from the last measure or arrange, read by divider hit-testing and as the start of a
    /// drag.
    /// </summary>
    private double[] _heights = Array.Empty<double>();
    private double[] _tops = Array.Empty<double>();
    /// <summary>
    /// Index of the panel whose lower divider is highlighted, or -1.
    /// </summary>
    private int _hover = -1;
    /// <summary>
    /// Indices of the dragged pair, or -1 when no drag is active; _pressY and the start heights are
    /// captured on press.
    /// </summary>
    private int _above = -1, _below = -1;
    private double _pressY, _aboveStart, _belowStart;

    protected override Size MeasureOverride(Size available)
    {
        // Called after the children are measured, so an unbounded width falls back to the widest
        // desired width.
        double Width()
        {
            double width = 0;
            foreach (var child in Children) width = Math.Max(width, child.DesiredSize.Width);
            return double.IsFinite(available.Width) ? available.Width : width;
        }
        int count = Children.Count;
        if (_wanted.Length != count) _wanted = new double[count];
        double width_ = double.IsFinite(available.Width) ? available.Width : double.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            var child = Children[i];
            // First pass with unlimited height, so _wanted holds each child's natural height
            // before any share is decided.
            child.Measure(new Size(width_, double.PositiveInfinity));
            _wanted[i] = child.IsVisible ? child.DesiredSize.Height : 0;
        }
        double gap = GapTotal();
        // Without a height limit there is nothing to share, so the stack simply asks for the sum
        // plus the gaps.
        if (!double.IsFinite(available.Height))
        {
            double height = gap;
            foreach (var wanted in _wanted) height += wanted;
            return new Size(Width(), height);
        }
        _heights = Share(Math.Max(0, available.Height - gap));
        double desired = gap;
        for (int i = 0; i < count; i++)
        {
            // Second pass tells each child the height it will actually be arranged with.
            Children[i].Measure(new Size(width_, _heights[i]));
            desired += _heights[i];
        }
        return new Size(Width(), Math.Min(desired, available.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Shares are recomputed from the final size because it can differ from the size offered to
        // measure.
        _heights = Share(Math.Max(0, finalSize.Height - GapTotal()));
        if (_tops.Length != Children.Count) _tops = new double[Children.Count];
        double y = 0;
        bool first = true;
        for (int i = 0; i < Children.Count; i++)
        {
            // A gap goes only before a visible panel that follows another visible one; hidden
            // panels sit at the current y with height 0.
            if (Children[i].IsVisible && !first) y += Gap;
            if (Children[i].IsVisible) first = false;
            _tops[i] = y;
            Children[i].Arrange(new Rect(0, y, finalSize.Width, _heights[i]));
            y += _heights[i];
        }
        return finalSize;
    }

    private double GapTotal()
    {
        int visible = 0;
        foreach (var child in Children) visible += child.IsVisible ? 1 : 0;
        // Example: three visible panels give two gaps, 8 in total; zero or one visible panel gives
        // 0.
        return Math.Max(0, visible - 1) * Gap;
    }

    /// <summary>Preferred heights come first; Fill and natural-height panels share what is left.</summary>
    private double[] Share(double height)
    {
        int count = Children.Count;
        var result = new double[count];
        var auto = new bool[count];
        double used = 0, minimum = 0;
        int autos = 0;
        for (int i = 0; i < count; i++)
        {
            if (!Children[i].IsVisible) continue;
            double preferred = GetPreferred(Children[i]);
            if (double.IsFinite(preferred) && preferred > 0) { result[i] = preferred; used += preferred; }
            else
            {
                auto[i] = true;
                autos++;
                // Auto panels reserve only their minimum here, capped by their natural height, so
                // a short panel does not reserve more than it needs.
                minimum += Math.Min(_wanted[i], GetFill(Children[i]) ? FillMin : MinPanel);
            }
        }
        double available = autos > 0 ? Math.Max(0, height - minimum) : height;
        // Preferred heights are scaled proportionally when they leave less than the auto minimum,
        // or when no auto panel exists and they must fill the height exactly. Example: height 300
        // with two preferred panels of 100 and no auto panel gives scale 1.5, so 150 each.
        if (used > 0 && (used > available || autos == 0))
        {
            double scale = available / used;
            for (int i = 0; i < count; i++) result[i] = auto[i] ? 0 : result[i] * scale;
            used = available;
        }
        // Auto panels share whatever the preferred panels left, not just the remainder after the
        // reserved minimum.
        if (autos > 0) ShareAuto(Math.Max(0, height - used), auto, result);
        return result;
    }

    private IBrush HoverBrush => Services.ThemePaint.Brush(this, "AppAccentBrush", 0.35);

    /// <summary>Index of the visible panel whose bottom the point is over, or -1.</summary>
    private int DividerAt(Point p)
    {
        int previous = -1;
        for (int i = 0; i < Children.Count; i++)
        {
            if (!Children[i].IsVisible) continue;
            if (previous >= 0)
            {
                // The divider band runs from the upper panel's bottom edge, inside its margin, to
                // the lower panel's top edge, widened by one pixel on each side.
                double bottom = _tops[previous] + _heights[previous] - Children[previous].Margin.Bottom;
                double top = _tops[i] + Children[i].Margin.Top;
                if (p.Y >= bottom - 1 && p.Y <= top + 1) return previous;
            }
            previous = i;
        }
        return -1;
    }

    private int NextVisible(int index)
    {
        for (int i = index + 1; i < Children.Count; i++) if (Children[i].IsVisible) return i;
        return -1;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetPosition(this);
        int stack = DividerAt(point);
        if (stack < 0 || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        int below = NextVisible(stack);
        if (below < 0) return;
        e.Handled = true;
        // A double-click reports the pair instead of starting a drag.
        if (e.ClickCount == 2)
        {
            ResetRequested?.Invoke(Children[stack], Children[below]);
            return;
        }
        (_above, _below, _pressY) = (stack, below, point.Y);
        (_aboveStart, _belowStart) = (_heights[stack], _heights[below]);
        // Capture keeps move and release events coming while the pointer leaves the divider or the
        // stack.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        if (_above >= 0)
        {
            double total = _aboveStart + _belowStart;
            // The pair's total stays constant, and each side is kept at MinPanel unless the total
            // is too small for that. Example: starts 200 and 100, dragged down 150, gives 350,
            // clamped to 240, so the lower panel gets 60; with a total of 100 both bounds are 50.
            double above = Math.Clamp(_aboveStart + point.Y - _pressY,
                Math.Min(MinPanel, total / 2), Math.Max(total / 2, total - MinPanel));
            // From here on both panels are treated as Preferred panels by Share, including any
            // that was Fill before.
            SetPreferred(Children[_above], above);
            SetPreferred(Children[_below], total - above);
            return;
        }
        int stack = DividerAt(point);
        // Cursor and tint change only when the pointer moves onto a different divider or off all
        // of them.
        if (stack == _hover) return;
        _hover = stack;
        Cursor = stack >= 0 ? ResizeCursor : null;
        ShowHover(stack >= 0);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_above < 0) return;
        var above = Children[_above];
        var below = Children[_below];
        // Indices are cleared before the capture is released, so the capture-lost handler finds no
        // drag to cancel.
        _above = _below = -1;
        e.Pointer.Capture(null);
        ShowHover(false);
        Resized?.Invoke(above, GetPreferred(above), below, GetPreferred(below));
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // While dragging, the captured pointer may leave the bounds without ending the hover
        // state.
        if (_above >= 0 || _hover < 0) return;
        _hover = -1;
        Cursor = null;
        ShowHover(false);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture mid-drag stops it without raising Resized; Preferred values already
        // written stay in place.
        _above = _below = -1;
    }

    /// <summary>
    /// The tint paints the stack's own background, which shows through the gaps between children.
    /// </summary>
    private void ShowHover(bool on) => Background = on ? HoverBrush : Brushes.Transparent;

    /// <summary>
    /// Natural-height panels keep their height and Fill panels split the rest, as long as every Fill
    /// panel gets at least FillMin. Otherwise each panel keeps its minimum if that fits an even share
    /// of what is left, and the remaining panels split the rest evenly.
    /// </summary>
    private void ShareAuto(double height, bool[] auto, double[] result)
    {
        int count = Children.Count, autos = 0;
        double naturalTotal = 0;
        for (int i = 0; i < count; i++)
        {
            if (!auto[i]) continue;
            if (GetFill(Children[i])) autos++;
            else naturalTotal += _wanted[i];
        }
        // First case: natural panels keep their height and Fill panels split the rest evenly.
        // Example: height 500, naturals 80 and 100, two Fill panels: 180 + 240 fits, so each Fill
        // panel gets 160.
        if (autos > 0 && naturalTotal + autos * FillMin <= height)
        {
            double spare = (height - naturalTotal) / autos;
            for (int i = 0; i < count; i++)
                if (auto[i]) result[i] = GetFill(Children[i]) ? spare : _wanted[i];
            return;
        }
        // Without Fill panels, natural panels keep their height even if space is left over; they
        // are not stretched.
        if (autos == 0 && naturalTotal <= height)
        {
            for (int i = 0; i < count; i++) if (auto[i]) result[i] = _wanted[i];
            return;
        }
        var floor = new double[count];
        var fixedPanels = new bool[count];
        int floored = 0;
        for (int i = 0; i < count; i++)
        {
            if (!auto[i]) continue;
            // A Fill panel's floor is at least FillMin; a natural panel's floor is its natural
            // height.
            floor[i] = GetFill(Children[i]) ? Math.Max(FillMin, _wanted[i]) : _wanted[i];
            floored++;
        }
        double remaining = height;
        bool repeat = true;
        // Each pass fixes every panel whose floor fits the current even share, then recomputes the
        // share from what is left, until a pass fixes nothing. Example: height 300, floors 50, 200
        // and 120: share 100 fixes 50, share 125 fixes 120, share 130 fixes nothing.
        while (repeat && floored > 0)
        {
            repeat = false;
            double share = remaining / floored;
            for (int i = 0; i < count; i++)
            {
                if (!auto[i] || fixedPanels[i] || floor[i] > share) continue;
                result[i] = floor[i];
                remaining -= floor[i];
                fixedPanels[i] = true;
                floored--;
                repeat = true;
            }
        }
        // Panels whose floor never fit split the remainder evenly; in the example above the 200
        // panel gets 130.
        for (int i = 0; i < count; i++)
            if (auto[i] && !fixedPanels[i]) result[i] = floored > 0 ? Math.Max(0, remaining / floored) : 0;
    }
}
