using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Docking;

/// <summary>
/// One dockable panel: a header (grip + title + collapse/detach/close), a body, and
/// an optional resize grip. It keeps its widget tree stable; docking a panel somewhere
/// else clears it from its old host and adds it to the new one.
///
/// It does not judge whether the pointer is in a good place to drop, does not resize
/// windows and does not indicate anything. It reports what the pointer did on its header
/// and who was asked to close, and the <see cref="PanelManager"/> decides the rest.
///
///   - Dragging only counts once the pointer has travelled a little, so a plain
///     press on the header does not start a panel drag.
///   - Double-clicking the header collapses the panel to the title bar alone, so
///     the space goes back to whatever surrounds it.
///   - Losing pointer capture while the header is held ends the drag at the last
///     point the pointer was seen.
/// </summary>
public sealed class PanelView : Border
{
    private const string CardKey = "AppPanelBrush";
    private const string HeaderKey = "AppSurfaceAltBrush";
    private const string LineKey = "AppBorderBrush";
    private const string TextKey = "AppTextSoftBrush";
    private const string DimKey = "AppTextDimBrush";

    /// <summary>The window everything is coordinated in.</summary>
    private readonly Visual _host;

    private readonly Border _header;
    private readonly ScrollViewer? _scroll;
    private readonly Control _bodyHost;
    private readonly Button _collapse;
    private readonly Border _grip;
    private static readonly string[] ThemeNames = { "auto", "light", "dark" };
    private readonly Border _card;
    private readonly ThemeVariantScope _scope;

    public string PanelId { get; }

    public event Action<PanelView>? Activated;
    public event Action<PanelView>? CollapseClicked;
    public event Action<PanelView>? CloseClicked;
    public event Action<PanelView>? DetachClicked;

    /// <summary>The pointer went down on the header and stayed down.</summary>
    public event Action<PanelView, Point>? DragStarted;

    /// <summary>The pointer moved while the header had it, in host coordinates.</summary>
    public event Action<PanelView, Point>? DragMoved;

    /// <summary>The header was let go.</summary>
    public event Action<PanelView, Point>? DragEnded;

    /// <summary>The resize grip moved while held, by the pointer's travel since.</summary>
    public event Action<PanelView, Vector>? Resized;

    /// <summary>The resize grip was let go.</summary>
    public event Action<PanelView>? ResizeEnded;

    /// <summary>A card for <paramref name="content"/>: header with the title (<paramref name="titleKey"/>, a
    /// Loc key), theme, collapse, detach and close buttons; the body scrolls unless told not to.</summary>
    public PanelView(Visual host, string panelId, string titleKey, Control content, bool scroll = true)
    {
        _host = host;
        PanelId = panelId;
        Padding = new Thickness(2);

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The "[key]" path goes through the indexer on Loc.Instance, so the title follows language
        // changes.
        title.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("[" + titleKey + "]") { Source = Loc.Instance });
        UseResource(title, TextBlock.ForegroundProperty, TextKey);

        var theme = ToolButton("◐", "panel.theme");
        theme.Click += (_, _) => ShowThemeMenu(theme);
        _collapse = ToolButton("▾", "panel.collapse");
        _collapse.Click += OnCollapseClick;
        var detach = ToolButton("⧉", "panel.detach");
        detach.Click += OnDetachClick;
        var close = ToolButton("✕", "panel.close");
        close.Click += OnCloseClick;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        buttons.Children.Add(theme);
        buttons.Children.Add(_collapse);
        buttons.Children.Add(detach);
        buttons.Children.Add(close);
        var bar = new DockPanel { Height = 24 };
        DockPanel.SetDock(buttons, Avalonia.Controls.Dock.Right);
        bar.Children.Add(buttons);
        // Added after the buttons so the title gets the remaining width and trims into it.
        bar.Children.Add(title);

        _header = new Border { Child = bar, Cursor = new Cursor(StandardCursorType.SizeAll) };
        UseResource(_header, Border.BackgroundProperty, HeaderKey);
        _header.PointerPressed += OnHeaderPressed;
        _header.PointerMoved += OnHeaderMoved;
        _header.PointerReleased += OnHeaderReleased;
        _header.PointerCaptureLost += OnHeaderCaptureLost;

        if (scroll)
        {
            _scroll = new ScrollViewer { Content = content };
            _scroll.PropertyChanged += OnScrollPropertyChanged;
            _bodyHost = _scroll;
        }
        else
        {
            _bodyHost = content;
        }

        _grip = new Border
        {
            Height = 6,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
            IsVisible = false,
        };
        _grip.PointerPressed += OnGripPressed;
        _grip.PointerMoved += OnGripMoved;
        _grip.PointerReleased += OnGripReleased;

        var layout = new DockPanel();
        DockPanel.SetDock(_header, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(_grip, Avalonia.Controls.Dock.Bottom);
        layout.Children.Add(_header);
        layout.Children.Add(_grip);
        // Added last so it takes whatever the DockPanel leaves between the header and the grip.
        layout.Children.Add(_bodyHost);

        _card = new Border
        {
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = layout,
        };
        UseResource(_card, Border.BackgroundProperty, CardKey);
        UseResource(_card, Border.BorderBrushProperty, LineKey);
        // Tunnelling means the card sees the press before the header, buttons or grip handle it,
        // so Activated still fires when the grip marks the press handled.
        _card.AddHandler(PointerPressedEvent, OnCardPressed, RoutingStrategies.Tunnel);

        // The scope lets each panel carry its own theme variant, independent of the window.
        _scope = new ThemeVariantScope { Child = _card };
        Child = _scope;
    }

    /// <summary>Bring the body into line with how the host is laid out.</summary>
    public void Apply(DockZone zone, bool collapsed)
    {
        // Fill is treated like the side rails, so its body never scrolls sideways.
        var stacked = zone is DockZone.Left or DockZone.Right or DockZone.Fill;

        _bodyHost.IsVisible = !collapsed;

        // top and bottom rails have height to give; left and right have width.
        // The shallow body scrolls vertically, not contorts to avoid a scrollbar.
        // Fill slots already carry their bounded extent, so the same viewport
        // behaviour applies there.
        if (_scroll is not null)
        {
            _scroll.HorizontalScrollBarVisibility = stacked
                ? ScrollBarVisibility.Disabled
                : ScrollBarVisibility.Auto;
            _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        // The grip is only offered in Fill, and never while collapsed.
        _grip.IsVisible = zone == DockZone.Fill && !collapsed;

        _collapse.Content = collapsed ? "▸" : "▾";

        // maximised, the panel has the window to itself, so the header and the
        // outer edge are given up and the body runs to the corners instead.
        var alone = zone == DockZone.Whole;
        _header.IsVisible = !alone;
        _card.CornerRadius = new CornerRadius(alone ? 0 : 9);
        _card.BorderThickness = new Thickness(alone ? 0 : 1);
    }

    /// <summary>
    /// Re-measure the surrounding stack when the scroller's content changes
    /// height, since the stack would not otherwise notice.
    /// </summary>
    private void OnScrollPropertyChanged(
        object? sender,
        AvaloniaPropertyChangedEventArgs e)
    {
        // Only a change in extent height triggers this, and only when the parent is a
        // VerticalStack. Width-only changes are ignored.
        if (ReferenceEquals(e.Property, ScrollViewer.ExtentProperty) &&
            Parent is VerticalStack stack &&
            e.GetOldValue<Size>().Height !=
                e.GetNewValue<Size>().Height)
            stack.InvalidateMeasure();
    }

    /// <summary>
    /// Bound through a resource observable, so the brush follows theme changes, including this
    /// panel's scope variant.
    /// </summary>
    private static void UseResource(
        Control target,
        AvaloniaProperty property,
        string key) =>
        target.Bind(
            property,
            target.GetResourceObservable(key));

    private static Button ToolButton(
        string glyph,
        string tipKey)
    {
        var button = new Button
        {
            Content = glyph,
            Width = 22,
            Height = 20,
            Padding = new Thickness(0),
            MinHeight = 0,
            MinWidth = 0,
            FontSize = 11,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment =
                Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment =
                Avalonia.Layout.VerticalAlignment.Center
        };
        UseResource(
            button,
            TemplatedControl.ForegroundProperty,
            DimKey);
        button.Bind(
            ToolTip.TipProperty,
            new Avalonia.Data.Binding(
                "[" + tipKey + "]")
            {
                Source = Loc.Instance
            });
        return button;
    }

    private void OnHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(_header);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        // The second press of a double-click collapses the panel and does not arm a drag.
        if (e.ClickCount == 2)
        {
            CollapseClicked?.Invoke(this);
            return;
        }

        _pressed = true;
        _dragging = false;
        // Points are taken against the host rather than the header, since the header itself moves
        // during a drag and header-relative points would drift.
        _press = e.GetPosition(_host);
        e.Pointer.Capture(_header);
    }

    private Point _press;
    private Point _gripLast;
    private Point _lastPoint;
    private bool _pressed;
    private bool _dragging;

    private void OnHeaderMoved(object? sender, PointerEventArgs e)
    {
        if (!_pressed)
            return;

        var at = e.GetPosition(_host);
        // Kept because capture loss carries no position of its own.
        _lastPoint = at;
        // A drag starts once the pointer is more than 5 units from the press on either axis. For
        // example, a press at (100,100) and a move to (103,106) starts one because Y moved 6.
        // DragStarted carries the press point, not the current one.
        if (!_dragging &&
            (Math.Abs(at.X - _press.X) > 5 || Math.Abs(at.Y - _press.Y) > 5))
        {
            _dragging = true;
            DragStarted?.Invoke(this, _press);
        }
        if (_dragging)
            DragMoved?.Invoke(this, at);
    }

    private void OnHeaderReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_pressed)
            return;

        // The flags are cleared before DragEnded runs, so a handler that moves the panel to
        // another host finds it idle. The old state is copied first.
        var dragged = _dragging;
        _pressed = false;
        _dragging = false;
        // Releasing capture raises PointerCaptureLost. Because _pressed is already false,
        // OnHeaderCaptureLost returns early and DragEnded fires only once per drag.
        e.Pointer.Capture(null);

        if (dragged)
            DragEnded?.Invoke(this, e.GetPosition(_host));
    }

    protected override void OnAttachedToVisualTree(
        Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // The event is static. Subscribing only while attached lets a panel that is off-screen
        // drop out of it. Re-applying on attach picks up any change made while it was detached.
        AppAppearance.PanelThemeChanged += OnPanelThemeChanged;
        ApplyPanelTheme();
    }

    protected override void OnDetachedFromVisualTree(
        Avalonia.VisualTreeAttachmentEventArgs e)
    {
        AppAppearance.PanelThemeChanged -= OnPanelThemeChanged;
        base.OnDetachedFromVisualTree(e);
    }

    private void OnPanelThemeChanged(string panel)
    {
        if (panel == PanelId) ApplyPanelTheme();
    }

    private void ApplyPanelTheme()
    {
        // With no per-panel choice, Default lets the panel follow the theme around it.
        var variant = AppAppearance.PanelVariant(PanelId)
            ?? ThemeVariant.Default;
        // Skips invalidating every descendant when the variant has not changed.
        if (_scope.RequestedThemeVariant == variant)
            return;
        _scope.RequestedThemeVariant = variant;
        foreach (var visual in _scope.GetVisualDescendants())
            visual.InvalidateVisual();
    }

    private void ShowThemeMenu(Control anchor)
    {
        var current = AppAppearance.PanelTheme(PanelId);
        var items = new System.Collections.Generic.List<MenuItem>(ThemeNames.Length);
        foreach (var name in ThemeNames)
        {
            var item = new MenuItem
            {
                Header = Loc.T("panel.theme." + name),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = name == current
            };
            var captured = name;
            var panel = PanelId;
            item.Click += (_, _) =>
                AppAppearance.SetPanelTheme(panel, captured);
            items.Add(item);
        }
        var flyout = new MenuFlyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            ItemsSource = items
        };
        flyout.ShowAt(anchor);
    }

    /// <summary>Ended by something other than the pointer coming up, such as the window losing capture.</summary>
    private void OnHeaderCaptureLost(
       object? sender,
       Avalonia.Input.PointerCaptureLostEventArgs e)
    {
        if (!_pressed) return;
        var dragged = _dragging;
        _pressed = false;
        _dragging = false;
        // _lastPoint is set by the same move that turned _dragging on, so it always belongs to
        // this press when it is used here.
        if (dragged)
            DragEnded?.Invoke(this, _lastPoint);
    }

    private void OnGripPressed(
       object? sender,
       Avalonia.Input.PointerPressedEventArgs e)
    {
        _gripLast = e.GetPosition(_host);
        e.Pointer.Capture(_grip);
        // Marked handled so the press stops bubbling to the containers above.
        e.Handled = true;
    }

    private void OnGripMoved(
       object? sender,
       Avalonia.Input.PointerEventArgs e)
    {
        // Moves only count while the grip holds capture, so hovering over it does nothing.
        if (!ReferenceEquals(e.Pointer.Captured, _grip))
            return;
        var at = e.GetPosition(_host);
        // The delta is measured from the previous move, not from the press. For example, Y going
        // 200, 204, 201 reports +4 and then -3.
        Resized?.Invoke(this, (Vector)(at - _gripLast));
        _gripLast = at;
    }

    private void OnGripReleased(
       object? sender,
       Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (!ReferenceEquals(e.Pointer.Captured, _grip))
            return;
        e.Pointer.Capture(null);
        ResizeEnded?.Invoke(this);
    }

    private void OnCollapseClick(object? sender, RoutedEventArgs e) => CollapseClicked?.Invoke(this);

    private void OnDetachClick(object? sender, RoutedEventArgs e) => DetachClicked?.Invoke(this);

    private void OnCloseClick(object? sender, RoutedEventArgs e) => CloseClicked?.Invoke(this);

    private void OnCardPressed(object? sender, PointerPressedEventArgs e) => Activated?.Invoke(this);
}
