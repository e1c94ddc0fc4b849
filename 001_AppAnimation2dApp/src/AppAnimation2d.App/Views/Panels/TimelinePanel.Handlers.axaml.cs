using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.App.Views.Panels;

/// <summary>
/// The timeline's own part: the view model it acts on, the templates the code builds for the name column,
/// the layer menu handlers and the pointer and key handling of the cell grid and the ruler.
/// </summary>
public sealed partial class TimelinePanel : UserControl
{
    private MainViewModel? _vm;
    private bool _syncingScroll;
    private bool _resizingNames;

    /// <summary>The width of one frame column, as the view model lays it out.</summary>
    private double CellWidth => _vm?.CellWidth ?? 24;

    /// <summary>A key being dragged along its row: the row, whether it is the rig key, the frame it left.</summary>
    private (LayerRowViewModel Row, bool Rig, int From)? _keyDrag;

    /// <summary>A range selection being drawn across the cells.</summary>
    private bool _selecting;

    /// <summary>A range marker being dragged on the ruler (true = its start), or the play head scrubbed (null).</summary>
    private bool? _rangeDrag;
    private bool _scrubbing;

    /// <summary>Hooks what the XAML cannot reach: the code-built row templates, the scroll sync and the view model.</summary>
    private void InitTimeline()
    {
        NamesList.ItemTemplate = new FuncDataTemplate<LayerRowViewModel>((_, _) => BuildLayerNameRow());
        AudioNames.ItemTemplate = new FuncDataTemplate<AudioTrackRowViewModel>((_, _) => BuildAudioTrackHeader());
        CelColorsList.ItemTemplate = new FuncDataTemplate<uint>((argb, _) => BuildCelColorChip(argb));
        InitScroll();
        // The names follow the cells up and down; the cells own the vertical scroll.
        CellsScroll.ScrollChanged += (_, _) => NamesScroll.Offset = new Vector(0, CellsScroll.Offset.Y);
        // Taken on the way down, before the names' own scroller moves them alone.
        NamesScroll.AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            // A wheel turn over the names scrolls the cells instead, 40 px per unit of delta, and
            // never above 0. For example, offset 100 with Delta.Y 1 gives 60. ScrollChanged then
            // brings the names along.
            CellsScroll.Offset = new Vector(CellsScroll.Offset.X, Math.Max(0, CellsScroll.Offset.Y - e.Delta.Y * 40));
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        DataContextChanged += (_, _) => _vm = DataContext as MainViewModel;
        // Also read now, because DataContext may already be set before the handler above is
        // attached.
        _vm = DataContext as MainViewModel;
    }

    /// <summary>
    /// Null for anything whose DataContext is not a layer row, so the handlers return early.
    /// </summary>
    private static LayerRowViewModel? RowOf(object? sender) =>
        (sender as StyledElement)?.DataContext as LayerRowViewModel;

    // ---- layer name column --------------------------------------------------------------------

    /// <summary>The name row is built in code: its press picks the layer (Ctrl toggles, Shift extends), a double
    /// click renames it. Loaded runs again when the row is recycled, so the handlers are taken off first.</summary>
    private void OnLayerNameLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control row) return;
        row.PointerPressed -= OnLayerNamePressed;
        row.PointerPressed += OnLayerNamePressed;
        row.DoubleTapped -= OnLayerNameDoubleTapped;
        row.DoubleTapped += OnLayerNameDoubleTapped;
    }

    private void OnLayerNamePressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || RowOf(sender) is not { } row) return;
        // Only the left button selects.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var mods = e.KeyModifiers;
        if ((mods & KeyModifiers.Control) != 0) _vm.ToggleLayerSelection(row);
        else if ((mods & KeyModifiers.Shift) != 0) _vm.UpdateSelect(_vm.CurrentFrame, row);
        else _vm.BeginSelect(row, _vm.CurrentFrame, extend: false);
        // Focus moves to the cells so the arrow keys in OnCellsKeyDown act next.
        CellsScroll.Focus();
    }

    private void OnLayerNameDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (RowOf(sender) is not { IsLayerRow: true } row) return;
        row.IsEditingName = true;
        e.Handled = true;
    }

    private void OnNameEditKeyDown(object? sender, KeyEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        // Both keys end editing and hand focus back to the cells.
        if (e.Key is Key.Enter or Key.Escape)
        {
            row.IsEditingName = false;
            CellsScroll.Focus();
            e.Handled = true;
        }
    }

    private void OnNameEditLostFocus(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) row.IsEditingName = false;
    }

    /// <summary>The edit box takes the focus, text selected, as soon as it shows.</summary>
    private void OnNameEditShown(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Visual.IsVisibleProperty || sender is not TextBox box || !box.IsVisible) return;
        // Deferred to the dispatcher so Focus and SelectAll run after the visibility change has
        // finished, not inside it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            box.Focus();
            box.SelectAll();
        });
    }

    private void OnLayerOptionsClick(object? sender, RoutedEventArgs e)
    {
        // The options flyout is attached to the name border, an ancestor of the button.
        for (var c = sender as Control; c is not null; c = c.Parent as Control)
            if (FlyoutBase.GetAttachedFlyout(c) is not null)
            {
                FlyoutBase.ShowAttachedFlyout(c);
                break;
            }
    }

    private void OnFolderClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || RowOf(sender) is not { } row) return;
        var graph = _vm.Project.Graph;
        // A row can still point at a node that is no longer alive; such a node is left alone.
        if (!graph.IsAlive(row.Node)) return;
        _vm.Project.SetNodeFlag(row.Node, NodeFlags.Folded, !graph.HasFlag(row.Node, NodeFlags.Folded));
    }

    private void OnLayerDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || RowOf(sender) is not { IsLayerRow: true } row) return;
        // The command takes no argument, so this row is made the selection first for the command
        // to act on.
        _vm.BeginSelect(row, _vm.CurrentFrame, extend: false);
        if (_vm.RemoveLayerCommand.CanExecute(null)) _vm.RemoveLayerCommand.Execute(null);
    }

    private void OnDrawingsClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null && RowOf(sender) is { IsLayerRow: true } row) _vm.OpenDrawings(row.Layer);
    }

    private void OnPaletteFromImageClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || RowOf(sender) is not { IsLayerRow: true } row) return;
        // As with delete, the row is selected first so the command without an argument acts on it.
        _vm.BeginSelect(row, _vm.CurrentFrame, extend: false);
        _vm.ExtractLayerPaletteCommand.Execute(null);
    }

    private void OnJoinClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null && RowOf(sender) is { IsLayerRow: true } row)
            _vm.SetLayerJoined(row.Layer, !row.IsJoined);
    }

    // ---- masks ----------------------------------------------------------------------------------

    private void OnMaskBelowClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null && RowOf(sender) is { IsLayerRow: true } row) _vm.MaskWithBelow(row.Layer);
    }

    private void OnMaskInvertClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null && RowOf(sender) is { IsMasked: true } row)
            _vm.SetLayerMaskInverted(row.Layer, !row.MaskInverted);
    }

    private void OnMaskShapeClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null && RowOf(sender) is { IsMasked: true } row)
            _vm.SetLayerMaskShapeShown(row.Layer, !row.MaskShapeShown);
    }

    private void OnUnmaskClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null && RowOf(sender) is { IsLayerRow: true } row) _vm.UnmaskLayer(row.Layer);
    }

    private void OnUnmaskGroupClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null && RowOf(sender) is { IsGroupRow: true } row) _vm.UnmaskGroup(row.Node);
    }

    /// <summary>"Mask with": one entry per other layer of the stack, filled when the submenu opens.</summary>
    private void OnMaskWithOpened(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || sender is not MenuItem menu || RowOf(menu) is not { IsLayerRow: true } row) return;
        FillShapeMenu(menu, row.Layer, shape => _vm.MaskLayerWith(row.Layer, shape));
    }

    private void OnMaskGroupOpened(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || sender is not MenuItem menu || RowOf(menu) is not { IsGroupRow: true } row) return;
        FillShapeMenu(menu, null, shape => _vm.MaskGroupWith(row.Node, shape));
    }

    private void FillShapeMenu(MenuItem menu, Layer? except, Action<Layer> pick)
    {
        if (_vm is null) return;
        menu.Items.Clear();
        // The topmost layer comes first because Layers is reversed. A layer menu leaves out the
        // row's own layer; a group menu leaves none out.
        foreach (var layer in Enumerable.Reverse(_vm.Project.Layers).Where(l => !ReferenceEquals(l, except)))
        {
            var item = new MenuItem { Header = layer.Name };
            item.Click += (_, _) => pick(layer);
            menu.Items.Add(item);
        }
        // With no candidates, the submenu still shows one disabled dash rather than opening empty.
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "—", IsEnabled = false });
    }

    // ---- tag chips in the options flyout ----------------------------------------------------------

    private static Panel BuildTagChipsPanel() => new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };

    private static Control BuildTagChip(LayerRowViewModel.TagChip chip)
    {
        var button = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
            Background = chip.Brush,
            Command = chip.ApplyCommand,
        };
        button.Bind(Button.BorderBrushProperty, button.GetResourceObservable("AppBorderStrongBrush"));
        if (chip.IsNone)
        {
            var cross = new Avalonia.Controls.Shapes.Path
            {
                StrokeThickness = 1.5,
                Stretch = Stretch.Uniform,
                Width = 9,
                Height = 9,
                Data = Geometry.Parse("M3,3 L21,21 M21,3 L3,21"),
            };
            cross.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, cross.GetResourceObservable("AppTextMutedBrush"));
            button.Content = cross;
        }
        return button;
    }

    // ---- audio headers --------------------------------------------------------------------------

    private void OnAudioHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || (sender as StyledElement)?.DataContext is not AudioTrackRowViewModel track) return;
        _vm.SelectAudioTrack(track.Track);
    }

    // ---- look and length flyouts -----------------------------------------------------------------

    /// <summary>The length box starts from the project's length in the chosen unit.</summary>
    private void OnLengthOpening(object? sender, EventArgs e) => _vm?.PrepareLength();

    /// <summary>One cel colour of the look flyout: a swatch that makes it the cel colour (SetCelColor takes hex).</summary>
    private Control BuildCelColorChip(uint argb)
    {
        var chip = new Button
        {
            Width = 20,
            Height = 20,
            MinHeight = 0,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromUInt32(argb)),
        };
        // Eight uppercase hex digits in invariant culture, e.g. 0xFF336699 → "FF336699".
        chip.Click += (_, _) => _vm?.SetCelColorCommand.Execute(argb.ToString("X8", System.Globalization.CultureInfo.InvariantCulture));
        return chip;
    }

    // ---- cell grid ------------------------------------------------------------------------------

    private int FrameAt(Visual relativeTo, PointerEventArgs e) =>
        (int)Math.Floor(e.GetPosition(relativeTo).X / Math.Max(1, CellWidth));

    /// <summary>Press on a cell: Ctrl toggles the layer into the selection, Shift extends the range to it,
    /// a plain press starts a fresh range there, or takes up its key to drag it along the row.</summary>
    private void OnCellsPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || (e.Source as StyledElement)?.DataContext is not CellViewModel cell) return;
        if (!e.GetCurrentPoint(CellsHost).Properties.IsLeftButtonPressed) return;
        CellsScroll.Focus();
        var mods = e.KeyModifiers;
        if ((mods & KeyModifiers.Control) != 0)
        {
            _vm.ToggleLayerSelection(cell.Row);
            e.Handled = true;
            return;
        }
        if ((mods & KeyModifiers.Shift) != 0) _vm.UpdateSelect(cell.Frame, cell.Row);
        else
        {
            _vm.BeginSelect(cell.Row, cell.Frame, extend: false);
            if (cell.HasKey || cell.HasRigKey || cell.DeformerKey)
                _keyDrag = (cell.Row, !cell.HasKey, cell.Frame);
        }
        // A press either drags a key or draws a range, never both.
        _selecting = _keyDrag is null;
        // Captured so moves and the release still reach these handlers when the pointer leaves the
        // cells.
        e.Pointer.Capture(CellsHost);
        e.Handled = true;
    }

    private void OnCellsMoved(object? sender, PointerEventArgs e)
    {
        if (_vm is null) return;
        int frame = FrameAt(CellsHost, e);
        // During a key drag only the play head follows the pointer; the key itself moves on
        // release.
        if (_keyDrag is not null) _vm.SetFrame(frame);
        else if (_selecting) _vm.UpdateSelect(frame);
    }

    private void OnCellsReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_vm is not null && _keyDrag is { } drag)
        {
            // Clamped to the project. For example, FrameCount 48 allows 0..47; FrameCount 0 allows
            // only 0.
            int to = Math.Clamp(FrameAt(CellsHost, e), 0, Math.Max(0, _vm.Project.FrameCount - 1));
            // Dropping a key back on its own frame changes nothing.
            if (to != drag.From) _vm.MoveKeyFrame(drag.Row, drag.Rig, drag.From, to);
        }
        _keyDrag = null;
        _selecting = false;
        e.Pointer.Capture(null);
    }

    /// <summary>Ctrl+wheel zooms the grid: columns, or rows with Shift as well.</summary>
    private void OnCellsWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_vm is null || (e.KeyModifiers & KeyModifiers.Control) == 0) return;
        // Horizontal and vertical deltas are summed, so a sideways wheel zooms too.
        _vm.ZoomTimeline(e.Delta.Y + e.Delta.X, vertical: (e.KeyModifiers & KeyModifiers.Shift) != 0);
        e.Handled = true;
    }

    /// <summary>Arrows walk the cells (Shift widens the selection), Alt+arrows move the selected cels,
    /// Ctrl+Shift+Up/Down grow or shrink the layer selection.</summary>
    private void OnCellsKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        var mods = e.KeyModifiers;
        bool shift = (mods & KeyModifiers.Shift) != 0;
        bool alt = (mods & KeyModifiers.Alt) != 0;
        bool ctrl = (mods & KeyModifiers.Control) != 0;
        int dx = e.Key switch { Key.Left => -1, Key.Right => 1, _ => 0 };
        int dy = e.Key switch { Key.Up => -1, Key.Down => 1, _ => 0 };
        if (dx == 0 && dy == 0) return;
        // Checked in order: Alt with Left/Right, then Ctrl+Shift with Up/Down, then arrows with
        // neither Ctrl nor Alt. Any other combination is left unhandled and passes on.
        if (alt && dx != 0) _vm.MoveSelection(dx);
        else if (ctrl && shift && dy != 0) _vm.ExtendLayerSelection(-dy);
        else if (!ctrl && !alt) _vm.NavigateCell(dx, dy, shift);
        else return;
        e.Handled = true;
    }

    // ---- ruler ----------------------------------------------------------------------------------

    /// <summary>Press on the ruler: on a range marker it drags that end of the range, elsewhere it moves the play head.</summary>
    private void OnRulerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || !e.GetCurrentPoint(RulerHost).Properties.IsLeftButtonPressed) return;
        int frame = FrameAt(RulerHost, e);
        // Range markers are checked before scrubbing; a header that is both start and end drags
        // the start.
        if ((e.Source as StyledElement)?.DataContext is FrameHeaderViewModel { IsRangeStart: true } ) _rangeDrag = true;
        else if ((e.Source as StyledElement)?.DataContext is FrameHeaderViewModel { IsRangeEnd: true }) _rangeDrag = false;
        else
        {
            _scrubbing = true;
            // The play head jumps at the press as well, not only on move.
            _vm.SetFrame(frame);
        }
        e.Pointer.Capture(RulerHost);
        e.Handled = true;
    }

    private void OnRulerMoved(object? sender, PointerEventArgs e)
    {
        if (_vm is null) return;
        int frame = FrameAt(RulerHost, e);
        // A marker drag takes precedence over scrubbing; only one of them is active per press.
        if (_rangeDrag is { } isStart) _vm.MoveRangeMarker(isStart, frame);
        else if (_scrubbing) _vm.SetFrame(frame);
    }

    private void OnRulerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Release always clears both states, whichever one was active.
        _rangeDrag = null;
        _scrubbing = false;
        e.Pointer.Capture(null);
    }
}
