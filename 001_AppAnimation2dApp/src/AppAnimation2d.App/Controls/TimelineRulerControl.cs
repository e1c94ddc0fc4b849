using System;
using System.Collections.Generic;
using System.Globalization;
using AppAnimation2d.Core;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Media = Avalonia.Media;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// The timeline's numbered ruler. It draws the frame headers as one row painted
/// over the frames the scroller can see, rather than as one control per column.
/// Each pass covers at most the visible columns, and the numbers are cached as
/// formatted texts.
/// </summary>
public sealed class TimelineRulerControl : Control {
    /// <summary>
    /// The foot border is drawn at y 25.5, the centre of the last pixel row of this 26-pixel
    /// height, so a one-pixel pen fills that row exactly.
    /// </summary>
    private const double RulerHeight = 26;
    // Texts are cached per frame number, weight and brush; the keys carry the
    // frame number, so the cache must not grow without bound.
    private const int MaxCachedTexts = 4096;

    /// <summary>
    /// Keyed by frame number, bold flag and foreground brush, so a number that changes colour or
    /// weight gets its own text.
    /// </summary>
    private readonly Dictionary<(int, bool, IBrush), FormattedText> _texts = [];
    private MainViewModel? _vm;
    private ScrollViewer? _scroll;
    /// <summary>
    /// The tooltip set on the control is read once, on the first pointer move. Marker names replace
    /// it, and it comes back when the pointer leaves a flag. The separate flag is needed because
    /// the stored tip may itself be null.
    /// </summary>
    private object? _defaultTip;
    private bool _defaultTipRead;
    private ISolidColorBrush? _onionBefore;
    private ISolidColorBrush? _onionAfter;

    private IBrush RangeFill => ThemePaint.Brush(this, "AppAccentBrush", 0.22);
    private IBrush RangeBar => ThemePaint.Brush(this, "AppAccentBrush");
    private IBrush RangeStartFill => ThemePaint.Brush(this, "AppSuccessBrush");
    private IBrush RangeEndFill => ThemePaint.Brush(this, "AppOrangeBrush");

    // The range's end caps are drawn as small triangles marking the start and
    // end of the range.
    private static readonly Geometry StartMark = Geometry.Parse("M0,0 L11,11 L0,11 Z");
    private static readonly Geometry EndMark = Geometry.Parse("M11,0 L0,11 L11,11 Z");
    // A comment flag hangs from the top edge.
    private static readonly Geometry MarkerFlag = Geometry.Parse("M0,0 L9,0 L9,6 L4,9 L0,6 Z");

    public TimelineRulerControl() {
        ClipToBounds = true;
        DataContextChanged += (_, _) => Attach(DataContext as MainViewModel);
    }

    /// <summary>
    /// The old view model is unhooked before the new one is hooked, so it can no longer remeasure
    /// or repaint this ruler. A null view model leaves the ruler empty.
    /// </summary>
    private void Attach(MainViewModel? vm) {
        if (_vm is not null) {
            _vm.CellsRefreshed -= Changed;
            _vm.PropertyChanged -= OnViewModelChanged;
        }
        _vm = vm;
        if (_vm is not null) {
            _vm.CellsRefreshed += Changed;
            _vm.PropertyChanged += OnViewModelChanged;
        }
        Changed();
    }

    // Changes to the headers remeasure the ruler; changes that only recolour it
    // (current frame, onion, playback) just repaint.
    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        switch (e.PropertyName) {
            case nameof(MainViewModel.FrameHeaders):
            case nameof(MainViewModel.MarkerChips):
            case nameof(MainViewModel.Look):
                Changed();
                break;
            case nameof(MainViewModel.CurrentFrame):
            case nameof(MainViewModel.Onion):
            case nameof(MainViewModel.OnionSkin):
            case nameof(MainViewModel.IsPlaying):
                InvalidateVisual();
                break;
        }
    }

    private void Changed() {
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        _scroll = this.FindAncestorOfType<ScrollViewer>();
        if (_scroll is not null) {
            // Scrolling changes only which columns are painted, not the ruler's size, so a repaint
            // is enough.
            _scroll.ScrollChanged += (_, _) => InvalidateVisual();
        }
    }

    /// <summary>
    /// The full timeline width is reported even though only the visible columns are drawn, so the
    /// scroller can reach every frame. For example, 240 frames at 16 px give 3840 px.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(_vm is null ? 0 : _vm.FrameHeaders.Count * _vm.CellWidth, RulerHeight);

    // The first and last frame that can carry pixels: the scroll viewport, with
    // one column either side.
    private (int First, int Last) VisibleFrames(double width, int count) {
        // With no scroller, or before its viewport has a width, the ruler's own width stands in
        // for the viewport.
        double left = _scroll?.Offset.X ?? 0;
        double viewport = _scroll?.Viewport.Width is > 0 and double w ? w : Bounds.Width;
        // Example: offset 100, cell 16, viewport 320 gives first = max(0, 6 - 1) = 5 and last =
        // min(count - 1, 26 + 1) = 27. Both ends are clamped to valid frame indices.
        return (Math.Max(0, (int)(left / width) - 1), Math.Min(count - 1, (int)((left + viewport) / width) + 1));
    }

    public override void Render(DrawingContext context) {
        MainViewModel? vm = _vm;
        // The early return also keeps VisibleFrames from running with an empty header list.
        if (vm is null || vm.FrameHeaders.Count == 0) {
            return;
        }
        var headers = vm.FrameHeaders;
        double width = vm.CellWidth;
        var (first, last) = VisibleFrames(width, headers.Count);
        var border = new Pen(FindBrush("AppBorderFaintBrush"));
        context.DrawLine(border, new Point(first * width, 25.5), new Point((last + 1) * width, 25.5));

        for (int i = first; i <= last; i++) {
            FrameHeaderViewModel header = headers[i];
            var cell = new Rect(i * width, 0, width, RulerHeight);
            // The header's own background, when it has a visible one, goes
            // under everything else in the cell.
            if (header.Background is ISolidColorBrush background && background.Color.A > 0) {
                context.FillRectangle(background, cell);
            }
            DrawRange(context, header, cell);
            if (header.HasMarker) {
                // The flag is anchored at the cell's left edge.
                using (context.PushTransform(Matrix.CreateTranslation(cell.X + 1, 1))) {
                    context.DrawGeometry(header.MarkerBrush, null, MarkerFlag);
                }
            }

            // The separator sits half a pixel inside the right edge so a one-pixel pen stays
            // within the cell.
            context.DrawLine(border, new Point(cell.Right - 0.5, 0), new Point(cell.Right - 0.5, RulerHeight));
            if (header.ShowNumber) {
                DrawNumber(context, header, cell);
            }
        }
        // The onion strip is drawn after every cell, so backgrounds and range bars never cover it.
        DrawOnionMarks(context, vm, width, first, last);
    }

    // The onion band: a coloured strip along the ruler's foot marks the frames
    // shown as onion skins before and after the current one, in the onion colours.
    private void DrawOnionMarks(DrawingContext context, MainViewModel vm, double width, int first, int last) {
        // The onion band is hidden while playing, matching the repaint on IsPlaying.
        if (!vm.OnionSkin || vm.IsPlaying) {
            return;
        }
        OnionLook look = vm.Onion;
        // Brushes are reused while their colour is unchanged, so a repaint allocates nothing. The
        // 0.9 opacity is kept apart from Color, so the comparison still holds.
        _onionBefore = OnionBrush(_onionBefore, look.PreviousColor);
        _onionAfter = OnionBrush(_onionAfter, look.NextColor);
        for (int off = 1; off <= look.Before; off++) {
            OnionMark(context, vm.CurrentFrame - off, width, first, last, _onionBefore);
        }
        for (int off = 1; off <= look.After; off++) {
            OnionMark(context, vm.CurrentFrame + off, width, first, last, _onionAfter);
        }
    }

    private static void OnionMark(DrawingContext context, int frame, double width, int first, int last, IBrush brush) {
        // Only visible frames are marked. Offsets before frame 0 or past the last frame always
        // fall outside first..last and are skipped.
        if (frame >= first && frame <= last) {
            // The strip fills rows 22 to 24 and is inset 2 px on each side. A 16 px cell gets a 12
            // px strip.
            context.FillRectangle(brush, new Rect(frame * width + 2, 22, width - 4, 3));
        }
    }

    private static ISolidColorBrush OnionBrush(ISolidColorBrush? cached, uint argb) {
        if (cached is not null && cached.Color.ToUInt32() == argb) {
            return cached;
        }
        return new SolidColorBrush(Media.Color.FromUInt32(argb), 0.9);
    }

    private void DrawRange(DrawingContext context, FrameHeaderViewModel header, Rect cell) {
        if (!header.InRange) {
            return;
        }
        // The whole span reads as a selection: the accent ground under a bar
        // along its foot, with the two ends named by their own colours.
        context.FillRectangle(RangeFill, cell);
        context.FillRectangle(RangeBar, new Rect(cell.X, cell.Bottom - 3, cell.Width, 3));
        if (header.IsRangeStart) {
            // The 11×11 triangles sit in the bottom corners: y = 26 - 11 = 15.
            using var _ = context.PushTransform(Matrix.CreateTranslation(cell.X, cell.Bottom - 11));
            context.DrawGeometry(RangeStartFill, null, StartMark);
        }
        if (header.IsRangeEnd) {
            using var _ = context.PushTransform(Matrix.CreateTranslation(cell.Right - 11, cell.Bottom - 11));
            context.DrawGeometry(RangeEndFill, null, EndMark);
        }
    }

    private void DrawNumber(DrawingContext context, FrameHeaderViewModel header, Rect cell) {
        // All weights collapse to two, bold or normal, which keeps the cache key small.
        bool bold = header.Weight >= FontWeight.Bold;
        var key = (header.Number, bold, header.Foreground);
        if (!_texts.TryGetValue(key, out FormattedText? text)) {
            // Once over the cap, the cache is dropped whole and rebuilt on demand.
            if (_texts.Count > MaxCachedTexts) {
                _texts.Clear();
            }
            var typeface = new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal, FontStretch.Normal);
            _texts[key] = text = new FormattedText(
                header.Number.ToString(CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                typeface,
                11,
                header.Foreground);
        }
        // The number is centred in the cell. A 10 px wide number in a 16 px cell starts 3 px in.
        context.DrawText(text, new Point(cell.X + (cell.Width - text.Width) / 2, (cell.Height - text.Height) / 2));
    }

    /// <summary>
    /// A missing theme resource falls back to gray instead of failing the render.
    /// </summary>
    private IBrush FindBrush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out object? value) && value is IBrush brush
            ? brush
            : Brushes.Gray;

    protected override void OnPointerMoved(PointerEventArgs e) {
        base.OnPointerMoved(e);
        MainViewModel? vm = _vm;
        if (vm is null) {
            return;
        }
        if (!_defaultTipRead) {
            _defaultTip = ToolTip.GetTip(this);
            _defaultTipRead = true;
        }
        Point p = e.GetPosition(this);
        // Positions past the last frame are rejected by the range check below.
        int frame = (int)(p.X / vm.CellWidth);
        // The flag's tip shows in the top part of its cell.
        string? marker = frame >= 0 && frame < vm.FrameHeaders.Count && p.Y < 12
            ? vm.FrameHeaders[frame].MarkerName
            : null;
        ToolTip.SetTip(this, marker ?? _defaultTip);
    }
}
