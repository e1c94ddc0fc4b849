/*
 * Keeps the timeline's ruler and horizontal scrollbar aligned with the scrolling cell area, and
 * lets the user resize the track-name column. The cells scroller holds the offset: its scroll
 * changes are copied to the ruler and bar, while bar drags and wheel events over the ruler write
 * back to it. InitScroll wires these handlers and applies the saved name width. Dragging the
 * splitter resizes live and saves only on release or on a double-tap reset.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class TimelinePanel : UserControl
{
    private void InitScroll()
    {
        CellsScroll.ScrollChanged += (_, _) => SyncFromCells();
        HBar.Scroll += (_, _) => ScrollCellsTo(HBar.Value);

        // Molette au-dessus de l'en-tête → défilement horizontal de la piste.
        RulerScroll.PointerWheelChanged += (_, e) => ForwardWheel(e);

        NameSplitter.PointerPressed += OnSplitterPressed;
        NameSplitter.PointerMoved += OnSplitterMoved;
        NameSplitter.PointerReleased += OnSplitterReleased;
        NameSplitter.DoubleTapped += (_, _) => SetNameWidth(268, persist: true);
        SetNameWidth(AppAnimation2d.App.Services.SettingsService.Current.TimelineNameWidth, persist: false);
    }

    /// <summary>Cale la règle et la barre horizontale sur le défilement des cellules.</summary>
    private void SyncFromCells()
    {
        // The flag stops nested calls while the ruler and bar are being updated from the cells.
        if (_syncingScroll) return;
        _syncingScroll = true;
        double x = CellsScroll.Offset.X;
        RulerScroll.Offset = new Vector(x, 0);
        // The bar's range is the hidden width, e.g. extent 2000 and viewport 800 give 1200;
        // content that fits gives 0.
        HBar.Maximum = Math.Max(0, CellsScroll.Extent.Width - CellsScroll.Viewport.Width);
        HBar.ViewportSize = CellsScroll.Viewport.Width;
        HBar.LargeChange = CellsScroll.Viewport.Width * 0.9;
        HBar.SmallChange = CellWidth;
        HBar.Value = x;
        _syncingScroll = false;
    }

    private void ScrollCellsTo(double x)
    {
        CellsScroll.Offset = new Vector(x, CellsScroll.Offset.Y);
    }

    /// <summary>Molette au-dessus de la règle : défilement horizontal des cellules.</summary>
    private void ForwardWheel(PointerWheelEventArgs e)
    {
        // A positive delta (wheel up) scrolls left, three cells per notch: a delta of 1 with
        // CellWidth 20 moves 60 px. The left edge is clamped at 0.
        ScrollCellsTo(Math.Max(0, CellsScroll.Offset.X - (e.Delta.Y + e.Delta.X) * CellWidth * 3));
        e.Handled = true;
    }

    /// <summary>Redimensionnement du panneau des pistes : poignée entre les noms et les cellules, largeur persistée.</summary>
    private void OnSplitterPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(NameSplitter).Properties.IsLeftButtonPressed) return;
        _resizingNames = true;
        e.Pointer.Capture(NameSplitter);
        e.Handled = true;
    }

    private void OnSplitterMoved(object? sender, PointerEventArgs e)
    {
        // The pointer's X inside TrackArea is used directly as the new name width, and
        // SetNameWidth clamps it.
        if (_resizingNames) SetNameWidth(e.GetPosition(TrackArea).X, persist: false);
    }

    private void OnSplitterReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_resizingNames) return;
        _resizingNames = false;
        e.Pointer.Capture(null);
        // Saves the width last applied while dragging, which is already clamped, not the raw
        // release position.
        SetNameWidth(HeaderRow.ColumnDefinitions[0].Width.Value, persist: true);
    }

    private void SetNameWidth(double width, bool persist)
    {
        width = Math.Clamp(width, 150, 520);
        HeaderRow.ColumnDefinitions[0].Width = new GridLength(width);
        RowsGrid.ColumnDefinitions[0].Width = new GridLength(width);
        HBar.Margin = new Avalonia.Thickness(width, 0, 0, 0);
        // Places the grip 3 px left of the column edge, so it sits on the boundary.
        NameSplitter.Margin = new Avalonia.Thickness(width - 3, 0, 0, 0);
        // Only release and reset persist, so moves during a drag do not write settings.
        if (persist)
            AppAnimation2d.App.Services.SettingsService.UpdateAsync(s => s with { TimelineNameWidth = width });
    }

    /// <summary>« Ajuster » : règle la largeur des cadres pour que le projet entier tienne dans la zone visible, puis revient au début.</summary>
    private void OnFitTimelineClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null || _vm.Project.FrameCount == 0) return;
        // The zero check above avoids dividing by zero. For example, 960 px over 48 frames gives
        // 20 px per frame; the 10–64 clamp means very long projects can still overflow the view.
        _vm.FrameWidthSlider = Math.Clamp(CellsScroll.Viewport.Width / _vm.Project.FrameCount, 10, 64);
        ScrollCellsTo(0);
    }
}
