/*
 * Holds the display state of one timeline header column. The constructor sets plain defaults, and
 * Update later works out the range flags, brushes and font weight from the current frame, the
 * playback range and the major-tick interval.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.ViewModels;

/// <summary>One numbered column of the timeline, in the current view scale.</summary>
public sealed partial class FrameHeaderViewModel : ObservableObject
{
    public FrameHeaderViewModel(int frame)
    {
        Frame = frame;
        width = 24;
        showNumber = true;
        background = Normal;
        foreground = TimelineBrushes.TextNormal;
        weight = FontWeight.Normal;
        markerBrush = Brushes.Transparent;
    }

    private static readonly IBrush Normal = Brushes.Transparent;
    /// <summary>
    /// Read through a property on each use, so a brush replaced by TimelineBrushes.Refresh is
    /// picked up on the next Update.
    /// </summary>
    private static IBrush Current => TimelineBrushes.HeaderCurrent;

    public int Frame { get; }
    /// <summary>
    /// One-based label: Frame 0 shows as 1.
    /// </summary>
    public int Number => Frame + 1;
    [ObservableProperty] private double width;
    [ObservableProperty] private bool showNumber;
    [ObservableProperty] private IBrush background;
    [ObservableProperty] private IBrush foreground;
    [ObservableProperty] private FontWeight weight;
    [ObservableProperty] private bool inRange;
    [ObservableProperty] private bool isRangeStart;
    [ObservableProperty] private bool isRangeEnd;
    [ObservableProperty] private string? markerName;
    [ObservableProperty] private IBrush markerBrush;
    public bool HasMarker => MarkerName != null;

    /// <summary>
    /// HasMarker is computed, so its change has to be raised by hand.
    /// </summary>
    partial void OnMarkerNameChanged(string? value) => OnPropertyChanged(nameof(HasMarker));

    /// <summary>Re-derives the highlight from the current frame and the playback range.</summary>
    public void Update(bool isCurrent, PlaybackRange range, int major)
    {
        // When the range is not set, all three range flags are false.
        InRange = range.IsSet && Frame >= range.Start && Frame <= range.End;
        IsRangeStart = range.IsSet && Frame == range.Start;
        IsRangeEnd = range.IsSet && Frame == range.End;
        Background = isCurrent ? Current : Normal;
        // With major 5, frames numbered 1, 5 and 10 get the major text brush. The current frame
        // always uses OnAccent.
        Foreground = isCurrent ? TimelineBrushes.OnAccent
            : Number % major == 0 || Number == 1 ? TimelineBrushes.TextMajor : TimelineBrushes.TextNormal;
        // Number 1 gets the major color but stays normal weight unless it is current or a multiple
        // of major.
        Weight = isCurrent || Number % major == 0 ? FontWeight.Bold : FontWeight.Normal;
    }
}
