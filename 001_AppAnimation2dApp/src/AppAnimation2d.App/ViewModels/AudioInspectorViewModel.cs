using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>The Inspector while <b>audio</b> is the subject — a track, or the
/// one clip on it. Built over <see cref="MainViewModel.AudioSelection"/> and its
/// handlers, so the workspace does not learn what an Inspector is.
///
/// A clip is edited where it is, and every change goes through
/// <see cref="AudioTimeline.ReplaceClip"/>: the timeline is the one true state,
/// and the source file is never written. Clips are immutable, so the Inspector
/// keeps no copy of its own.</summary>
public sealed partial class AudioInspectorViewModel : ObservableObject
{
    // ---- wiring ---------------------------------------------------------

    public AudioInspectorViewModel(MainViewModel main)
    {
        Main = main;
        // Starts empty; SyncLips fills this once a clip is selected.
        lipText = "";
        beatText = "";
    }

    private MainViewModel Main { get; }
    private AudioTimeline Timeline => Main.Project.Audio;
    private AudioSelection? Selection => Main.AudioSelection;
    private AudioTrack? Track => Selection?.Track;
    private AudioClip? Clip => Selection?.Clip;
    private int Fps => Main.Project.AuthorFps;

    public bool IsActive => Selection is not null;
    public bool IsClip => Clip is not null;
    /// <summary>
    /// True only for a track selected without a clip on it.
    /// </summary>
    public bool IsTrack => Track is not null && Clip is null;
    public bool IsMaster => Selection?.IsMaster == true;

    /// <summary>The swatch's colour — the master is neutral, a track its own.</summary>
    public IBrush KindBrush => Track is { } t ? AudioTrackRowViewModel.BrushFor(t.Kind) : MasterBrush;
    private static IBrush MasterBrush => TimelineBrushes.TextMajor;

    public string Title => IsMaster ? Loc.T("audio.master.title")
        : Clip is { } c ? Timeline.FindAsset(c.AssetId)?.Name ?? "" : Track?.Name ?? "";

    public string Subtitle => IsMaster ? Loc.F("audio.master.sub", Timeline.Tracks.Count)
        : Clip is not null ? Loc.F("audio.clip.sub", Track!.Name)
        : Track is { } t ? Loc.F("audio.track.sub", Loc.T("audio.kind." + t.Kind.ToString().ToLowerInvariant()),
                                 t.Clips.Count) : "";

    /// <summary>
    /// Clip positions are in samples at a fixed 48000 per second. At 24 fps one frame is 2000
    /// samples, so 12000 samples show as 6 frames.
    /// </summary>
    private double ToFrames(long samples) => samples * (double)Fps / 48000.0;
    /// <summary>
    /// Rounds to the nearest whole sample, so frames typed in the Inspector round-trip to within
    /// one sample. For example, 6 frames at 24 fps gives 12000.
    /// </summary>
    private long ToSamples(double frames) => (long)Math.Round(frames * 48000.0 / Fps);

    // ---- the placed clip ------------------------------------------------

    public string ClipPlace => Clip is { } c ? Loc.F("audio.clip.place",
        AudioTime.SampleToFrame(c.Start, Fps) + 1,
        ToFrames(c.Length).ToString("0.#"),
        AudioTime.ToSeconds(c.Length).ToString("0.00")) : "";

    public double ClipGainDb
    {
        get => Clip?.GainDb ?? 0;
        set => ChangeClip(c => c with { GainDb = (float)Math.Round(value, 1) });
    }

    /// <summary>Fades are edited in frames, as the rest of the editor works.</summary>
    public double FadeInFrames
    {
        get => Clip is { } c ? ToFrames(c.FadeIn) : 0;
        set => ChangeClip(c => c with { FadeIn = ToSamples(value) });
    }

    public double FadeOutFrames
    {
        get => Clip is { } c ? ToFrames(c.FadeOut) : 0;
        set => ChangeClip(c => c with { FadeOut = ToSamples(value) });
    }

    /// <summary>The clip's length in animation frames, as the range goes from.</summary>
    public double ClipFrames => Clip is { } c ? Math.Max(1, ToFrames(c.Length)) : 1;

    public string FadeInText => Loc.F("audio.frames", FadeInFrames.ToString("0.#"));
    public string FadeOutText => Loc.F("audio.frames", FadeOutFrames.ToString("0.#"));

    /// <summary>How many corners the volume's shape has — the clip keeps the
    /// constant gain when there are none, so it is also whether there is one.</summary>
    public int EnvelopePoints => Clip?.Envelope?.Points.Count ?? 0;
    public bool HasEnvelope => EnvelopePoints > 0;
    public string EnvelopeText => HasEnvelope ? Loc.F("audio.envelope.points", EnvelopePoints)
                                              : Loc.T("audio.envelope.none");

    private void ChangeClip(Func<AudioClip, AudioClip> change)
    {
        // Silently does nothing on a locked track. ReplaceClip hands back a new clip, and that one
        // is reselected, because the old instance is no longer on the track.
        if (Track is not { } t || Clip is not { } clip || t.Mix.Locked) return;
        Main.SelectAudioClip(t, Timeline.ReplaceClip(t, clip, change(clip)));
    }

    /// <summary>Back to the clip's own level — used when the shape is taken off.</summary>
    [RelayCommand] private void ClearEnvelope() => ChangeClip(c => c with { Envelope = null });

    /// <summary>Back to no fades.</summary>
    [RelayCommand] private void ClearFades() => ChangeClip(c => c with { FadeIn = 0, FadeOut = 0 });

    /// <summary>Reads how loud the clip is and sets its gain from its peak.</summary>
    [RelayCommand] private async Task Normalize()
    {
        // The clip is captured before the await. After it, the Inspector may show another clip or
        // a replaced one.
        if (Clip is not { } clip || Main.Projects.SourceFor(clip.AssetId) is not { } source) return;

        IsBusy = true;
        var peak = await Task.Run(() => AudioAnalysis.ClipPeak(source, clip));
        IsBusy = false;

        // The gain is applied only if the same instance is still selected and NormalizeGain
        // returned a value. Otherwise the result is dropped.
        if (AudioAnalysis.NormalizeGain(peak) is { } gain && ReferenceEquals(Clip, clip))
            ChangeClip(c => c with { GainDb = gain });
    }

    /// <summary>Cuts the clip in two at the playhead and selects the right half.</summary>
    [RelayCommand]
    private void SplitClip()
    {
        if (Track is not { } t || Clip is not { } clip || t.Mix.Locked) return;
        // The playhead is converted to a sample position, the unit clips are cut in.
        var frame = AudioTime.FrameToSample(Main.CurrentFrame, Fps);
        // No pair back means no split happened. The selection stays on the original clip.
        if (Timeline.SplitClip(t, clip, frame) is not var (_, right)) return;
        Main.SelectAudioClip(t, right);
    }

    /// <summary>Removes the clip, leaving the track — a sound can be tried out and
    /// dropped without taking its track with it.</summary>
    [RelayCommand]
    private void RemoveClip()
    {
        if (Track is not { } t || Clip is not { } clip || t.Mix.Locked) return;
        Timeline.RemoveClip(t, clip);
        Main.SelectAudioTrack(t);
    }

    /// <summary>The Inspector moves up to the clip's track — the thing its mixer
    /// controls edit.</summary>
    [RelayCommand] private void ShowTrack() { if (Track is { } t) Main.SelectAudioTrack(t); }

    /// <summary>A track that is no longer on the timeline clears the selection; a
    /// clip that is no longer there (removed, or replaced by a split or a slip) is
    /// swapped for the one now at its start, or the Inspector turns back to the track.</summary>
    public void Refresh()
    {
        // Clips are replaced on every edit, so a held clip can be stale. Stale clips are recovered
        // by their start position.
        if (Selection is { Track: { } track } sel)
        {
            if (!Timeline.Tracks.Contains(track))
                Main.ClearAudioSelection();
            else if (sel.Clip is { } clip && !track.Owns(clip))
                Main.AudioSelection = track.ClipAt(clip.Start) is { } now ? sel with { Clip = now } : sel with { Clip = null };
        }

        // These run before the broadcast so the slider and lip state it reports are already
        // current.
        SyncLips();
        SyncTools();
        // An empty name raises change for every property at once.
        OnPropertyChanged(string.Empty);
    }

    // ---- effects --------------------------------------------------------

    private TrackEffects Effects => Track?.Effects ?? TrackEffects.None;

    private void ChangeEffects(Func<TrackEffects, TrackEffects> change)
    {
        if (Track is { } t && !t.Mix.Locked) Timeline.SetEffects(t, change(t.Effects));
    }

    // High-pass is in Hz, not dB — round to the nearest 5 Hz so the slider is usable.
    public double HighPassHz
    {
        get => Effects.HighPassHz;
        // Anything under 20 Hz is stored as 0, which turns the filter off. Otherwise the value
        // snaps to 5 Hz steps, so 137 becomes 135.
        set => ChangeEffects(e => e with { HighPassHz = value < 20 ? 0 : (float)(Math.Round(value / 5) * 5) });
    }

    public string HighPassText => Effects.HasHighPass
        ? Loc.F("fx.highpass.on", Effects.HighPassHz.ToString("0")) : Loc.T("fx.off");

    public double LowDb { get => Effects.LowDb; set => ChangeEffects(e => e with { LowDb = (float)Math.Round(value, 1) }); }
    public double MidDb { get => Effects.MidDb; set => ChangeEffects(e => e with { MidDb = (float)Math.Round(value, 1) }); }
    public double HighDb { get => Effects.HighDb; set => ChangeEffects(e => e with { HighDb = (float)Math.Round(value, 1) }); }

    public double ThresholdDb { get => Effects.ThresholdDb; set => ChangeEffects(e => e with { ThresholdDb = (float)Math.Round(value) }); }
    public double Ratio { get => Effects.Ratio; set => ChangeEffects(e => e with { Ratio = (float)Math.Round(value, 1) }); }

    public string CompressorText => Effects.HasCompressor
        ? Loc.F("fx.comp.on", Effects.ThresholdDb.ToString("0"), Effects.Ratio.ToString("0.#"))
        : Loc.T("fx.comp.off");

    /// <summary>
    /// Rounded to a whole percent before being stored as a fraction. For example, 33.6 becomes
    /// 0.34.
    /// </summary>
    public double ReverbPercent { get => Effects.ReverbMix * 100; set => ChangeEffects(e => e with { ReverbMix = (float)Math.Round(value) / 100f }); }
    public double RoomPercent { get => Effects.ReverbSize * 100; set => ChangeEffects(e => e with { ReverbSize = (float)Math.Round(value) / 100f }); }

    public string ReverbText => Effects.HasReverb
        ? Loc.F("fx.reverb.on", Math.Round(Effects.ReverbMix * 100),
                Loc.T(Effects.ReverbSize < 0.5f ? "fx.room.small" : "fx.room.large"))
        : Loc.T("fx.off");

    [RelayCommand] private void EffectsPreset(string? name) =>
        ChangeEffects(_ => name switch
        {
            "voice" => TrackEffects.CleanVoice,
            "room"  => TrackEffects.Room,
            "hall"  => TrackEffects.Hall,
            _       => TrackEffects.None,
        });

    // ---- lips -----------------------------------------------------------

    public string LipsSummary => Clip?.Lips is { } lips
        ? Loc.F("lips.summary", lips.Shapes.Count(s => s.Mouth != Mouth.Closed))
        : Loc.T("lips.none");

    /// <summary>The drawing layers that own more than one drawing — a mouth, to
    /// the best this editor can know. Only drawings have a shape to talk with.</summary>
    public IReadOnlyList<Layer> MouthLayers => Main.Project.Layers.Where(l => Main.Project.LayerDrawings(l.Node).Count >= 2).Reverse().ToArray();
    public IReadOnlyList<string> MouthLayerNames => MouthLayers.Select(l => l.Name).ToArray();
    public bool HasMouthLayers => MouthLayers.Count > 0;

    public IReadOnlyList<MouthRow> MouthRows => _mouthRows;

    public bool CanApplyLips => Clip?.Lips is not null && MouthLayerIndex >= 0 && MouthLayerIndex < MouthLayers.Count;

    private Layer? MouthLayer => MouthLayerIndex >= 0 && MouthLayerIndex < MouthLayers.Count ? MouthLayers[MouthLayerIndex] : null;

    private (Guid, long)? _lipsFor;

    private void SyncLips()
    {
        var clip = Clip;
        // A clip is keyed by asset and start, not by reference. Every edit replaces the instance,
        // so a gain change must not wipe the lip text being typed.
        var key = clip is null ? ((Guid, long)?)null : (clip.AssetId, clip.Start);
        if (_lipsFor == key) return;
        _lipsFor = key;

        LipText = clip?.Lips?.Text ?? "";
        BeatText = "";
        // Setting the index fires OnMouthLayerIndexChanged, which rebuilds the rows itself. The
        // else branch avoids a second rebuild.
        if (MouthLayerIndex < 0 && HasMouthLayers) MouthLayerIndex = 0; else RebuildMouthRows();
    }

    /// <summary>Rebuilt whole, not patched: the mouth changes what every row can
    /// be, and a stale drawing name would silently send a sound nowhere.</summary>
    private void RebuildMouthRows()
    {
        var drawings = MouthLayer is { } layer ? Main.Project.LayerDrawings(layer.Node) : [];
        // Option 0 always means "closest". Drawing d sits at option d + 1.
        var options = new List<string> { Loc.T("lips.closest") };

        for (var d = 0; d < drawings.Count; d++)
            options.Add(DrawingLabel.WithFrame(drawings[d], d, "lips.drawing", "lips.unused"));

        var names = drawings.Select(d => d.Name).ToArray();
        var map = LipSyncApply.DefaultMap(names);

        _mouthRows = LipSyncApply.DefaultOrder
            .Select(m => new MouthRow(m, options, map.TryGetValue(m, out var i) ? i + 1 : 0)).ToArray();
        OnPropertyChanged(nameof(MouthRows));
    }

    private IReadOnlyList<MouthRow> _mouthRows = [];

    [RelayCommand] private async Task BuildLips()
    {
        if (Clip is not { } clip || Main.Projects.SourceFor(clip.AssetId) is not { } source) return;

        IsBusy = true;
        // Read on the UI thread before the work leaves it.
        var text = LipText;
        var lips = await Task.Run(() => LipSyncBuilder.Build(text, source, clip, Fps));
        IsBusy = false;

        // A result for a clip since edited, split or deselected is dropped rather than written
        // onto another clip.
        if (ReferenceEquals(Clip, clip)) ChangeClip(c => c with { Lips = lips });
    }

    [RelayCommand]
    private void ApplyLips()
    {
        if (Clip is not { } clip || MouthLayer is not { } layer) return;

        var choices = new Dictionary<Mouth, int>();
        foreach (var row in _mouthRows)
            if (row.SelectedIndex > 0) choices[row.Mouth] = row.SelectedIndex - 1;

        var frames = LipSyncApply.Apply(Main.Project, layer, clip, choices);
        Main.ShowNote(Loc.F("lips.applied", frames, layer.Name));
    }

    [RelayCommand] private void ClearLips() => ChangeClip(c => c with { Lips = null });

    // ---- beats ----------------------------------------------------------

    [RelayCommand]
    private async Task MarkBeats()
    {
        if (Clip is not { } clip || Main.Projects.SourceFor(clip.AssetId) is not { } source) return;

        IsBusy = true;
        var beats = await Task.Run(() => BeatDetector.Detect(source, clip));
        IsBusy = false;

        Timeline.AddMarkers(beats, Loc.T("marker.beat"), BeatColor);

        var tempo = BeatDetector.Tempo(beats);
        BeatText = tempo > 0 ? Loc.F("beats.found.tempo", beats.Count, tempo)
                             : Loc.F("beats.found", beats.Count);
    }

    private const uint BeatColor = 0xFF5AB0FF;

    // ---- markers --------------------------------------------------------

    /// <summary>A reused row per marker, not fresh ones each change: the panel
    /// that lists them should not be rebuilt under the user's feet when one moves.</summary>
    private List<MarkerRow> _markerRows = [];

    public IReadOnlyList<MarkerRow> MarkerRows
    {
        get
        {
            var all = Timeline.Markers;

            // Rows are rebuilt only when the set or order of marker ids differs. Otherwise each
            // row is pointed at its marker's current instance.
            if (_markerRows.Count != all.Count || !_markerRows.Select(r => r.Marker.Id).SequenceEqual(all.Select(m => m.Id)))
            {
                _markerRows = all.Select(m => new MarkerRow(this, m)).ToList();
            }
            else for (var i = 0; i < all.Count; i++) _markerRows[i].Update(all[i]);

            return _markerRows;
        }
    }

    public bool HasMarkers => Timeline.Markers.Count > 0;

    [RelayCommand] private void AddMarker() => Main.AddMarkerCommand.Execute(null);

    // ---- loudness -------------------------------------------------------

    public double MasterDb
    {
        get => Timeline.MasterDb;
        set => Timeline.SetMasterDb((float)Math.Round(value, 1));
    }

    /// <summary>The measured level, or why it is not known — the one property
    /// here not written in the timeline, as it is read rather than edited.</summary>
    public string LoudnessText => _measured is null ? Loc.T("audio.loudness.unknown")
        : double.IsNegativeInfinity(_measured.Value) ? Loc.T("audio.loudness.silent")
        : Loc.F("audio.loudness.value", _measured.Value.ToString("0.0"));

    private double? _measured;

    /// <summary>
    /// Built once and kept. The targets list does not change while the view model lives.
    /// </summary>
    public IReadOnlyList<LoudnessTarget> Targets => _targets ??=
        AudioAnalysis.Targets.Select(t => new LoudnessTarget(this, t.Name, t.Target)).ToArray();

    [RelayCommand]
    private async Task MeasureLoudness()
    {
        IsBusy = true;
        _measured = await Main.MeasureLoudnessAsync();
        IsBusy = false;
        OnPropertyChanged(nameof(LoudnessText));
    }

    private async Task ApplyTarget(double lufs)
    {
        // A missing or infinite reading (silence) cannot anchor an offset, so measure first.
        if (_measured is null or double.NegativeInfinity or double.PositiveInfinity)
            await MeasureLoudness();

        // Still unknown or silent after measuring: the master is left alone.
        if (_measured is not { } current || double.IsInfinity(current)) return;
        // Moves the master by the gap between target and measured level. With the master at 0 dB,
        // a reading of -20 and a target of -14, it becomes 6 dB. It is measured again afterwards
        // so the text shows the real result.
        Timeline.SetMasterDb((float)Math.Round(Timeline.MasterDb + lufs - current, 1));
        await MeasureLoudness();
    }

    /// <summary>The level in dB against the clipping point, 0..1. Taken from the
    /// timeline's own audio callback — the meter says what a listener will hear,
    /// not what the numbers say the mix adds up to.</summary>
    public void ShowLevel(float peak)
    {
        // Maps -60..0 dB of peak onto 0..1. A peak of 0.1 is -20 dB, giving 40/60, about 0.67.
        // Zero or negative peaks give 0, which keeps Log10 away from zero.
        double level = peak <= 0 ? 0 : Math.Clamp((20 * Math.Log10(peak) + 60) / 60, 0, 1);
        // The meter rises at once but falls by at most 0.04 per call, so short peaks stay visible.
        MeterLevel = Math.Max(level, MeterLevel - 0.04);
        MeterClipping = peak >= 0.966f;
    }

    [RelayCommand] private void ExportAudio() => Main.ExportAudioCommand.Execute(null);
    [RelayCommand] private void ExportStems() => Main.ExportStemsCommand.Execute(null);

    // ---- speed and pitch ------------------------------------------------

    private AudioAsset? ClipAsset => Clip is { } c ? Timeline.FindAsset(c.AssetId) : null;

    /// <summary>
    /// For a variant whose origin is still on the timeline, the origin. Otherwise the clip's own
    /// asset.
    /// </summary>
    private AudioAsset? Origin => ClipAsset is { Variant: { } v } a && Timeline.FindAsset(v.Origin) is { } o ? o : ClipAsset;
    /// <summary>
    /// Null when the clip plays an unaltered asset, or when its origin cannot be found.
    /// </summary>
    private AudioVariant? CurrentVariant => ClipAsset is { Variant: { } v } && !ReferenceEquals(ClipAsset, Origin) ? v : null;

    public string SpeedText => Loc.F("audio.speed.value", Math.Round(SpeedPercent));
    public string SemitonesText => Loc.F("audio.pitch.value", Semitones.ToString("+0.#;-0.#;0"));

    /// <summary>What the change will do, without doing it: the clip keeps its place
    /// on the timeline, so a 20% faster take ends 20% sooner.</summary>
    public string StretchPreview => Clip is { } c
        ? Loc.F("audio.speed.preview", ToFrames((long)(c.Length * AudioStretch.Factor(CurrentVariant, (float)(SpeedPercent / 100)))).ToString("0.#"))
        : "";

    public bool CanApplyStretch => Clip is not null && !IsBusy && !SameAsNow;
    /// <summary>
    /// With no variant, "same" means 100% and 0 semitones. Otherwise it means matching the variant
    /// within small tolerances, so slider float noise does not enable Apply.
    /// </summary>
    private bool SameAsNow => CurrentVariant is null
        ? Math.Abs(SpeedPercent - 100) < 0.1 && Math.Abs(Semitones) < 0.01
        : Math.Abs((CurrentVariant?.Speed ?? 1) - SpeedPercent / 100) < 0.001
          && Math.Abs((CurrentVariant?.Semitones ?? 0) - Semitones) < 0.01;

    private void StretchChanged()
    {
        OnPropertyChanged(nameof(SpeedText));
        OnPropertyChanged(nameof(SemitonesText));
        OnPropertyChanged(nameof(StretchPreview));
        OnPropertyChanged(nameof(CanApplyStretch));
    }

    /// <summary>Settles back to the selected clip's own settings when another clip
    /// is selected — the sliders are a pending choice until "Apply" turns it into
    /// a variant, not a live preview of what the clip is doing right now.</summary>
    private (Guid, long)? _toolsFor;

    private void SyncTools()
    {
        var clip = Clip;
        var key = clip is null ? ((Guid, long)?)null : (clip.AssetId, clip.Start);
        if (_toolsFor == key) return;
        _toolsFor = key;

        // Speed 1 means unchanged, so a plain clip shows 100%.
        SpeedPercent = Math.Round((CurrentVariant?.Speed ?? 1) * 100, 0);
        Semitones = CurrentVariant?.Semitones ?? 0;
    }

    [RelayCommand] private void ResetStretch() { SpeedPercent = 100; Semitones = 0; }

    [RelayCommand]
    private async Task ApplyStretch()
    {
        if (Track is not { } track || Clip is not { } clip || Origin is not { } origin || track.Mix.Locked) return;

        var speed = AudioStretch.ClampSpeed((float)(SpeedPercent / 100));
        var semitones = AudioStretch.ClampSemitones((float)Math.Round(Semitones, 1));
        // Computed against the current variant before anything changes, so the rescale is from the
        // clip's present speed.
        var factor = AudioStretch.Factor(CurrentVariant, speed);

        IsBusy = true;
        // A speed and pitch that do nothing go back to the origin asset instead of making a
        // variant. An existing variant is reused before a new one is created.
        var target = AudioStretch.IsIdentity(speed, semitones)
            ? origin
            : Timeline.FindVariant(new AudioVariant(origin.Id, speed, semitones))
              ?? await Main.Projects.CreateVariantAsync(origin, speed, semitones);
        // Decoded before the swap, so the clip never points at audio that is not ready.
        if (target is not null) await Main.Projects.DecodeAudioAsync(target);
        IsBusy = false;

        // Creation can fail, and the selection can move during the awaits. Either way nothing is
        // swapped.
        if (target is null || !ReferenceEquals(Clip, clip)) return;
        Timeline.AddAsset(target);
        // Forces SyncTools to re-read the sliders from the new asset on the next refresh.
        _toolsFor = null;
        Main.SelectAudioClip(track, Timeline.SwapClipAsset(track, clip, clip.Rescaled(target.Id, factor)));
        Main.ShowNote(Loc.F("audio.speed.done", Math.Round(speed * 100)));
    }

    /// <summary>Trims leading and trailing silence off the selected clip — see
    /// <see cref="SilenceTrim"/> for what is and is not considered silence.</summary>
    [RelayCommand]
    private async Task TrimSilence()
    {
        if (Track is not { } track || Clip is not { } clip || track.Mix.Locked
            || Main.Projects.SourceFor(clip.AssetId) is not { } source) return;

        IsBusy = true;
        var trimmed = await Task.Run(() => SilenceTrim.Trim(clip, source));
        IsBusy = false;

        if (!ReferenceEquals(Clip, clip)) return;
        if (trimmed is null) Main.ShowNote(Loc.T("audio.trim.nothing"));
        else ChangeClip(_ => trimmed);
    }

    // ---- the song's mixer -------------------------------------------------

    /// <summary>What every edit passes through: a track's own mix.</summary>
    private void ChangeMix(Func<AudioMix, AudioMix> change)
    {
        // There is no lock check here, unlike the clip and effect edits. Mix edits still reach a
        // locked track, and that is how Locked itself is turned back off.
        if (Track is { } t) Timeline.SetMix(t, change(t.Mix));
    }

    public string TrackName
    {
        get => Track?.Name ?? "";
        set { if (Track is { } t) Timeline.SetInfo(t, value, t.Kind); }
    }

    public int KindIndex
    {
        get => (int)(Track?.Kind ?? 0);
        // The combo can pass any int. Values outside the enum are ignored.
        set { if (Track is { } t && Enum.IsDefined((AudioTrackKind)value)) Timeline.SetInfo(t, t.Name, (AudioTrackKind)value); }
    }

    public double TrackVolumeDb
    {
        get => Track?.Mix.VolumeDb ?? 0;
        set => ChangeMix(m => m with { VolumeDb = (float)Math.Round(value, 1) });
    }

    /// <summary>Shown as a percentage either side of center — never the raw -1..1.</summary>
    public double PanPercent
    {
        get => (Track?.Mix.Pan ?? 0) * 100;
        // The slider's -100..100 is stored as -1..1, rounded to a whole percent: 37.4 becomes
        // 0.37.
        set => ChangeMix(m => m with { Pan = (float)Math.Round(value) / 100f });
    }

    public string PanText => (Track?.Mix.Pan is { } pan && pan != 0)
        ? (pan < 0 ? Loc.F("audio.pan.left", Math.Round(-pan * 100)) : Loc.F("audio.pan.right", Math.Round(pan * 100)))
        : Loc.T("audio.pan.center");

    public bool Muted
    {
        get => Track?.Mix.Muted == true;
        set => ChangeMix(m => m with { Muted = value });
    }

    public bool Solo
    {
        get => Track?.Mix.Solo == true;
        set => ChangeMix(m => m with { Solo = value });
    }

    public bool Locked
    {
        get => Track?.Mix.Locked == true;
        set => ChangeMix(m => m with { Locked = value });
    }

    /// <summary>Only a track other than the dialogue can be ducked — ducking
    /// dialogue under itself is what makes it disappear when someone speaks.</summary>
    public bool CanDuck => Track is { } t && t.Kind != AudioTrackKind.Dialogue;
    public bool IsDialogue => Track is { Kind: AudioTrackKind.Dialogue };

    public double DuckDb
    {
        get => Track?.Mix.DuckDb ?? 0;
        set => ChangeMix(m => m with { DuckDb = (float)Math.Round(value) });
    }

    /// <summary>
    /// Zero or less means ducking is off.
    /// </summary>
    public string DuckText => DuckDb <= 0 ? Loc.T("audio.duck.off") : Loc.F("audio.duck.on", DuckDb.ToString("0"));

    /// <summary>The one action that is not the track's own state: where it ends is
    /// the animation's last frame, and the animation is the workspace's.</summary>
    [RelayCommand] private void FitAnimation() { if (Track is { } t) Main.FitAnimationTo(t.End); }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanApplyStretch))] private bool isBusy;

    /// <summary>Removes the track and clears the audio selection.</summary>
    [RelayCommand]
    private void RemoveTrack()
    {
        if (Track is not { } track) return;
        Timeline.RemoveTrack(track);
        Main.ClearAudioSelection();
    }

    /// <summary>One drawing offered for a mouth shape.</summary>
    public sealed partial class MouthRow : ObservableObject
    {
        public MouthRow(Mouth mouth, IReadOnlyList<string> options, int selected)
        {
            selectedIndex = selected;
            Mouth = mouth;
            Options = options;
        }

        public Mouth Mouth { get; }
        public string Label => Loc.T("mouth." + Mouth.ToString().ToLowerInvariant());
        public IReadOnlyList<string> Options { get; }

        [ObservableProperty] private int selectedIndex;
    }

    [ObservableProperty] private string lipText;
    [ObservableProperty] private int mouthLayerIndex = -1;
    [ObservableProperty] private string beatText;

    /// <summary>
    /// A new mouth layer rebuilds every row, so earlier per-mouth choices are reset to the
    /// defaults.
    /// </summary>
    partial void OnMouthLayerIndexChanged(int value) { RebuildMouthRows(); OnPropertyChanged(nameof(CanApplyLips)); }

    /// <summary>A row that knows which marker it stands on, without holding an
    /// identity the timeline has replaced — <see cref="Update"/> keeps it level.</summary>
    public sealed partial class MarkerRow : ObservableObject
    {
        private readonly AudioInspectorViewModel _owner;

        public MarkerRow(AudioInspectorViewModel owner, AudioMarker marker)
        {
            _owner = owner;
            Marker = marker;
        }

        public AudioMarker Marker { get; private set; }

        public string Name
        {
            get => Marker.Name;
            // The timeline replaces the marker. The row keeps the returned instance so later edits
            // and Update compare against it.
            set => Marker = _owner.Timeline.ReplaceMarker(Marker, Marker with { Name = value });
        }

        public string FrameText => Loc.F("marker.frame", AudioTime.SampleToFrame(Marker.Sample, _owner.Fps) + 1);

        public void Update(AudioMarker current)
        {
            // Nothing to do when the timeline still holds this instance.
            if (ReferenceEquals(current, Marker)) return;
            var named = Marker.Name != current.Name;
            Marker = current;
            OnPropertyChanged(nameof(FrameText));
            // Name is raised only when it actually differs. FrameText is raised on every update.
            if (named) OnPropertyChanged(nameof(Name));
        }

        [RelayCommand] private void Go() => _owner.Main.GoTo(Marker);
        [RelayCommand] private void Remove() => _owner.Timeline.RemoveMarker(Marker);
    }

    /// <summary>One target loudness the button can aim at.</summary>
    public sealed partial class LoudnessTarget(AudioInspectorViewModel owner, string key, double lufs)
    {
        public string Label => Loc.F("audio.target." + key, lufs.ToString("0"));
        [RelayCommand] private Task Apply() => owner.ApplyTarget(lufs);
    }

    [ObservableProperty] private double meterLevel;
    [ObservableProperty] private bool meterClipping;

    private LoudnessTarget[]? _targets;

    [ObservableProperty] private double speedPercent = 100;
    partial void OnSpeedPercentChanged(double value) => StretchChanged();

    [ObservableProperty] private double semitones;
    partial void OnSemitonesChanged(double value) => StretchChanged();
}
