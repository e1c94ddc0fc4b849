/*
 * Wraps one audio track of the project's audio timeline for the track header view, and defines the
 * selection record the Audio panel binds to. Setters never change the track directly: each builds
 * new info or a new mix and passes it to the timeline, and getters read straight from the track.
 * The only state the row keeps is the meter level. The track list isn't observable, so Refresh
 * tells every binding to re-read and fires Changed.
 */
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core.Audio;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

public sealed partial class AudioTrackRowViewModel(MainViewModel owner, AudioTrack track)
    : ObservableObject
{
    public const double RowHeight = 44;

    public MainViewModel Owner { get; } = owner;
    public AudioTrack Track   { get; } = track;
    private AudioTimeline Timeline => Owner.Project.Audio;

    // The views rebuild from this — the track list isn't observable.
    public event Action? Changed;

    public static IBrush BrushFor(AudioTrackKind kind) =>
        Services.TimelineBrushes.AudioKind((int)kind);

    public IBrush KindBrush => BrushFor(Track.Kind);
    public string KindName  => Loc.T("audio.kind." + Track.Kind.ToString().ToLowerInvariant());

    // ---------------------------------------------------------------- header

    public string Name
    {
        get => Track.Name;
        set => Timeline.SetInfo(Track, value, Track.Kind);
    }

    /// Index into AudioTrackKind.
    public int KindIndex
    {
        get => (int)Track.Kind;
        set
        {
            // An integer outside the enum is ignored, so a bad index leaves the kind unchanged.
            if (Enum.IsDefined(typeof(AudioTrackKind), value))
                Timeline.SetInfo(Track, Track.Name,
                    (AudioTrackKind)value);
        }
    }

    public bool IsMuted
    {
        get => Track.Mix.Muted;
        // The with-expression copies the current mix with one field changed, so SetMix keeps every
        // other setting.
        set { var mix = Track.Mix with { Muted = value }; Timeline.SetMix(Track, mix); }
    }

    public bool IsSolo
    {
        get => Track.Mix.Solo;
        set { var mix = Track.Mix with { Solo = value }; Timeline.SetMix(Track, mix); }
    }

    public bool IsLocked
    {
        get => Track.Mix.Locked;
        set { var mix = Track.Mix with { Locked = value }; Timeline.SetMix(Track, mix); }
    }

    public double VolumeDb
    {
        get => Track.Mix.VolumeDb;
        // Rounded to one decimal, so 3.14159 is stored as 3.1.
        set { var mix = Track.Mix with { VolumeDb = (float)Math.Round(value, 1) }; Timeline.SetMix(Track, mix); }
    }

    /// -100…100, stored -1…1.
    public double PanPercent
    {
        get => Track.Mix.Pan * 100;
        // A slider value of -50 stores a pan of -0.5.
        set { var mix = Track.Mix with { Pan = (float)(value / 100d) }; Timeline.SetMix(Track, mix); }
    }

    /// <summary>
    /// The format writes 3.1 as "+3.1", -2 as "-2.0" and zero as "0".
    /// </summary>
    public string VolumeText => Loc.F("audio.track.volume", Track.Mix.VolumeDb.ToString("+0.0;-0.0;0"));

    // ---------------------------------------------------------------- meter

    [ObservableProperty] private double meterLevel;

    /// Peak-hold with a slow release.
    public void ShowLevel(float peak)
    {
        // Maps the linear peak onto a 60 dB range. A peak of 1 is 0 dB and gives 1. A peak of 0.1
        // is -20 dB and gives 0.667. A peak of 0.001 or less gives 0. Non-positive peaks skip
        // Log10, which cannot take them.
        var level = peak <= 0 ? 0 : Math.Clamp((20 * Math.Log10(peak) + 60) / 60, 0, 1);
        // A louder level shows at once. Otherwise the bar drops 0.04 per call, so a full bar
        // empties after 25 calls.
        MeterLevel = Math.Max(level, MeterLevel - 0.04);
    }

    // ---------------------------------------------------------------- header state

    public bool IsSelected =>
        Owner.AudioSelection is { Clip: null } track && ReferenceEquals(track.Track, Track);

    public IBrush HeaderBrush => IsSelected ? SelectedHeader : Brushes.Transparent;

    private static IBrush SelectedHeader => Services.TimelineBrushes.CellRange;

    // ---------------------------------------------------------------- commands

    [RelayCommand] private void Select() => Owner.SelectAudioTrack(Track);

    [RelayCommand] private void Remove() => Timeline.RemoveTrack(Track);

    [RelayCommand] private void FitAnimation() => Owner.FitAnimationTo(Track.End);

    /// Repaint after a clip moved or changed.
    public void Refresh()
    {
        // An empty property name marks every property as changed.
        OnPropertyChanged(string.Empty);
        Changed?.Invoke();
    }
}

/// What the Audio panel binds: the master, a track, or one clip.
public sealed record AudioSelection(AudioTrack? Track, AudioClip? Clip, bool IsMaster = false)
{
    public static AudioSelection Master { get; } = new(null, null, true);

    /// Nothing picked: no track, no clip, not the master.
    public static AudioSelection None { get; } = new(null, null);
}
