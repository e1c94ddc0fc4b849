using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// The Pencil's character - which stroke-generation recipe it uses.
///
/// It renders nothing itself; the stroke engine reads <see cref="Options"/> for
/// every segment the Pencil draws, so changing a value here changes the next
/// stroke made and nothing already made.
/// </summary>
public sealed partial class PencilViewModel : ObservableObject
{
    /// <summary>
    /// Set while Apply writes all seven values, so they are saved and matched against the presets
    /// once, as a whole, and not once per property with a half-applied mix.
    /// </summary>
    private bool _syncing;

    /// <summary>One-line recipes, each a different thing to draw with.</summary>
    public IReadOnlyList<PresetItem> Presets { get; }

    /// <summary>Stroke width in pixels.</summary>
    [ObservableProperty]
    private double size;

    /// <summary>Width at the thinnest, as a share of the full width.</summary>
    [ObservableProperty]
    private double minPressure;

    /// <summary>How much the drawing settles - 0 draws the drag exactly as it was made, higher values smooth it more.</summary>
    [ObservableProperty]
    private double smoothing;

    /// <summary>The shape of each end of a stroke.</summary>
    [ObservableProperty]
    private StrokeCap tip;

    /// <summary>Rough texture along the stroke.</summary>
    [ObservableProperty]
    private bool grain;

    /// <summary>Whether the ends of a stroke are joined.</summary>
    [ObservableProperty]
    private bool joinEnds;

    /// <summary>Whether drawn shapes are closed.</summary>
    [ObservableProperty]
    private bool closeShapes;

    /// <summary>The whole thing as the tool reads it.</summary>
    public PencilOptions Options => new(Size, MinPressure, Smoothing, Tip, Grain, JoinEnds, CloseShapes);

    /// <summary>Rounded stroke ends.</summary>
    public bool TipRound
    {
        get => Tip == StrokeCap.Round;
        // False is ignored: unchecking one tip option must not change Tip. The option being
        // checked sets it instead.
        set { if (value) Tip = StrokeCap.Round; }
    }

    /// <summary>Stroke ends tapering to a point.</summary>
    public bool TipTaper
    {
        get => Tip == StrokeCap.Taper;
        set { if (value) Tip = StrokeCap.Taper; }
    }

    /// <summary>Flat stroke ends.</summary>
    public bool TipFlat
    {
        get => Tip == StrokeCap.Flat;
        set { if (value) Tip = StrokeCap.Flat; }
    }

    /// <summary>The stroke size readout.</summary>
    public string SizeText => $"{Size:0.#} px";

    /// <summary>The minimum-width readout.</summary>
    public string PressureText => $"{MinPressure:P0}";

    /// <summary>The smoothing readout.</summary>
    public string SmoothingText => $"{Smoothing:P0}";

    /// <summary>Fills this in from the saved pencil.</summary>
    public PencilViewModel()
    {
        Presets = PencilPresets.All.Select((_, i) => new PresetItem(i, Pick)).ToList();

        // Loading is not an edit, so nothing is written back. With no saved pencil, the first
        // preset is used.
        Apply(SettingsService.Current.Pencil ?? PencilPresets.All[0].Options, save: false);

        Loc.Instance.LanguageChanged += () =>
        {
            foreach (var item in Presets) item.Refresh();
        };
    }

    // ---- presets ---------------------------------------------------------
    // Four pictures of lines, and a picture is legible in any language.

    private static readonly string[] Icons =
    [
        // Pencil.        Pen.            Marker.         Calligraphy.
        "M4,17 C7,9 11,7 13,11 C15,15 18,14 20,7",
        "M3,15 C6,11 8,13 10,10 M6,17 C9,12 12,14 14,10 M11,16 C14,11 17,13 21,8",
        "M4,18 C8,6 14,6 20,10",
        "M4,18 L10,8 L15,14 L20,6",
    ];

    /// <summary>One tool recipe.</summary>
    public sealed class PresetItem : ObservableObject
    {
        private readonly Action<PresetItem> _picked;

        /// <summary>Remembers what this is a recipe for.</summary>
        public PresetItem(int index, Action<PresetItem> picked)
        {
            _picked = picked;
            Index = index;
            // Icons is indexed in step with PencilPresets.All, so it needs an entry for every
            // preset, or this throws.
            Shape = Geometry.Parse(Icons[index]);
        }

        /// <summary>Which recipe this is - pencil, pen, marker or calligraphy.</summary>
        public int Index { get; }

        /// <summary>The recipe itself.</summary>
        public PencilPreset Preset => PencilPresets.All[Index];

        /// <summary>The icon drawn for this recipe.</summary>
        public Geometry Shape { get; }

        /// <summary>How heavy its own stroke is at the preview's scale.</summary>
        public double Thickness => Math.Clamp(Preset.Options.Size * 0.6, 1.2, 3.2);

        /// <summary>Written in the interface's own language.</summary>
        public string Tip => Loc.T(Preset.Key) + "\n" + Loc.T(Preset.Key + ".tip");

        private bool _isSelected;

        /// <summary>Whether this one is in use.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            // SetProperty is true only on an actual change, and only selecting calls back.
            // Clearing a selection applies nothing.
            set { if (SetProperty(ref _isSelected, value) && value) _picked(this); }
        }

        /// <summary>Freshens the written description in the chosen language.</summary>
        public void Refresh() => OnPropertyChanged(nameof(Tip));

        /// <summary>Marks it chosen, without it counting as a choice being made.</summary>
        public void Mark(bool selected)
        {
            // Bypasses IsSelected so that marking never calls Pick. That would re-apply the preset
            // and Refresh would mark again.
            _isSelected = selected;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    private void Pick(PresetItem item) => Apply(item.Preset.Options, save: true);

    // ---- everything else reads the property that just changed ------------

    partial void OnSizeChanged(double value) => Edited(nameof(SizeText));

    partial void OnMinPressureChanged(double value) => Edited(nameof(PressureText));

    partial void OnSmoothingChanged(double value) => Edited(nameof(SmoothingText));

    partial void OnTipChanged(StrokeCap value) => Edited(nameof(TipRound), nameof(TipTaper), nameof(TipFlat));

    partial void OnGrainChanged(bool value) => Edited();

    partial void OnJoinEndsChanged(bool value) => Edited();

    partial void OnCloseShapesChanged(bool value) => Edited();

    private void Edited(params string[] also)
    {
        // The readouts are raised even while syncing, so the controls show each applied value.
        foreach (var p in also) OnPropertyChanged(p);

        if (_syncing) return;
        Refresh(save: true);
    }

    // ---- in and out ------------------------------------------------------

    private void Apply(PencilOptions options, bool save)
    {
        _syncing = true;

        (Size, MinPressure, Smoothing, Tip) = (options.Size, options.MinPressure, options.Smoothing, options.Tip);
        (Grain, JoinEnds, CloseShapes) = (options.Grain, options.JoinEnds, options.CloseShapes);

        _syncing = false;
        // Runs once after all seven values are in place, with the flag already cleared.
        Refresh(save);
    }

    private void Refresh(bool save)
    {
        // Options is built fresh on each read, so nothing else announces that it changed.
        OnPropertyChanged(nameof(Options));

        // Marks the preset the current values match, if any.
        var match = PencilPresets.Match(Options);
        // Every item is set, so a stale selection is cleared when the values no longer match the
        // preset it belonged to.
        foreach (var item in Presets) item.Mark(item.Index == match);

        if (!save) return;

        // The settings are updated before the save starts, so the save carries these values.
        SettingsService.Set(c => c with { Pencil = Options });
        SettingsService.SaveAsync();
    }
}
