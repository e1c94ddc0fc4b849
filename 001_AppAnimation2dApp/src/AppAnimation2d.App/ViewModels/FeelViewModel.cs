/*
 * Drives a curve picker for whichever FeelTarget is bound, with preset cards, a weight slider,
 * saved swatches from an optional CurveLibrary, channel tabs and a clipboard shared by every
 * instance. Edits funnel through Apply, which writes to the target only when the curve differs and
 * then calls Refresh. Refresh reads the target back and recomputes selection, the preset match and
 * the weight. BeginDrag and EndDrag hold one scope from the supplied factory around a slider drag,
 * so its many applies fold into one step.
 */
using System.Collections.ObjectModel;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// The feel picker for an ease curve, re-targeted via
/// <see cref="FeelTarget"/>. Takes a grouping scope so a whole weight
/// drag folds into one undo step.
/// </summary>
public sealed partial class FeelViewModel : ObservableObject
{
    private readonly CurveLibrary? _library;
    /// <summary>
    /// Factory for a grouping scope; it is called at most once per drag in BeginDrag and disposed
    /// in EndDrag.
    /// </summary>
    private readonly Func<IDisposable> _beginGroup;
    private FeelTarget? _target;
    /// <summary>
    /// True while Refresh assigns Weight, so OnWeightChanged does not write the slider curve back
    /// to the target.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// The open scope while a drag is in progress; a non-null value also tells Refresh to leave
    /// Weight alone.
    /// </summary>
    private IDisposable? _group;

    /// <summary>The currently copied curve; shared across all pickers.</summary>
    private static EaseCurve? _clipboard;

    public ObservableCollection<CardItem> Cards { get; } = [];

    public ObservableCollection<SavedItem> SavedCards { get; } = [];

    /// <summary>Channel tabs — empty for channel-less elements.</summary>
    public ObservableCollection<ChannelItem> Channels { get; } = [];

    public FeelViewModel(Func<IDisposable> beginGroup, CurveLibrary? library = null)
    {
        _beginGroup = beginGroup;
        _library = library;
        LoadSaved();
        foreach (var preset in FeelPresets.All) Cards.Add(new CardItem(preset));
        // Card and channel names are looked up in Loc on each read, so raising change
        // notifications is enough to relabel them after a language switch.
        Loc.Instance.LanguageChanged += () =>
        {
            foreach (var card in Cards) card.Refresh();
            foreach (var ch in Channels) ch.Refresh();
            OnPropertyChanged(nameof(WeightText));
        };
    }

    [ObservableProperty] public partial bool HasTarget { get; set; }
    [ObservableProperty] public partial bool IsCustom { get; set; }
    [ObservableProperty] public partial double Weight { get; set; }

    /// <summary>The target's current curve — what gets copied
    /// or saved.</summary>
    [ObservableProperty] public partial EaseCurve? CurrentCurve { get; set; }

    public bool HasSaved => SavedCards.Count > 0;

    public bool CanPaste => HasTarget && _clipboard != null;

    /// <summary>
    /// Saving needs a library, a current curve not already among the swatches, and room below the
    /// cap of 24 saved cards.
    /// </summary>
    public bool CanSave =>
        _library != null
        && CurrentCurve is { } cur
        && !SavedCards.Any(s => s.Curve == cur)
        && SavedCards.Count < 24;

    private void LoadSaved()
    {
        SavedCards.Clear();
        if (_library == null) return;
        foreach (var saved in _library.List())
        {
            if (saved.Curve is not { } curve) continue;
            SavedCards.Add(new SavedItem(saved, curve));
        }
        OnPropertyChanged(nameof(HasSaved));
    }

    /// <summary>Channel tabs from the element's (nameKey, tipKey) pairs.</summary>
    public void SetChannels(string[] names)
    {
        // names holds (nameKey, tipKey) pairs, so 4 entries give 2 channels. Tabs are rebuilt only
        // when the count or a name key differs, which keeps the existing ChannelItem objects. A
        // trailing unpaired entry is dropped by the i + 1 bound.
        bool same = Channels.Count == names.Length / 2;
        for (int i = 0; same && i < Channels.Count; i++)
            same = Channels[i].NameKey == names[i * 2];
        if (!same)
        {
            Channels.Clear();
            for (int i = 0; i + 1 < names.Length; i += 2)
                Channels.Add(new ChannelItem(i / 2, names[i], names[i + 1]));
        }
        // HasChannels stays false for a single tab. Channel is reset to 0 when it points past the
        // new list.
        HasChannels = Channels.Count > 1;
        if (Channel >= Channels.Count) Channel = 0;
        foreach (var ch in Channels) ch.IsSelected = ch.Index == Channel;
    }

    public void SelectChannel(ChannelItem item) => Channel = item.Index;

    [ObservableProperty] public partial bool HasChannels { get; set; }
    [ObservableProperty] public partial int Channel { get; set; }

    public event Action? ChannelChanged;

    public string WeightText =>
        Loc.F("feel.weight.value", (Weight * 100).ToString("F0"));

    /// <summary>Bind to a (possibly different) curve target; pass null
    /// to dim the control.</summary>
    public void SetTarget(FeelTarget? target)
    {
        _target = target;
        Refresh();
    }

    /// <summary>Re-read the target curve and sync the visuals.</summary>
    public void Refresh()
    {
        var curve = _target?.Read();
        HasTarget = curve != null;
        CurrentCurve = curve;
        // Swatch selection is set before the preset match so the custom check below can read it.
        foreach (var item in SavedCards) item.IsSelected = curve != null && item.Curve == curve;
        OnPropertyChanged(nameof(CanPaste));
        OnPropertyChanged(nameof(CanSave));
        // finally clears the flag even on the early return for a null curve.
        _syncing = true;
        try
        {
            foreach (var card in Cards) card.IsSelected = false;
            IsCustom = false;
            if (curve == null) return;

            // A curve equal to a preset selects its card, and one in the slider's family only
            // moves the weight. Any other curve counts as custom unless a saved swatch matches it.
            var preset = FeelPresets.Match(curve);
            if (preset != null)
            {
                Cards.First(c => c.Preset == preset).IsSelected = true;
                // The preset's own weight — except while dragging, when
                // the slider owns its position.
                if (_group == null) Weight = preset.Weight;
            }
            else if (FeelSlider.TryWeightOf(curve, out float w))
            {
                if (_group == null) Weight = w;
            }
            else
            {
                IsCustom = !SavedCards.Any(s => s.IsSelected);
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    partial void OnWeightChanged(double value)
    {
        OnPropertyChanged(nameof(WeightText));
        // For example, a slider value of 0.5 applies FeelSlider.CurveAt(0.5f) to the target. This
        // is skipped during Refresh or when no target is bound.
        if (!_syncing && _target != null) Apply(FeelSlider.CurveAt((float)value));
    }

    partial void OnChannelChanged(int value)
    {
        foreach (var ch in Channels) ch.IsSelected = ch.Index == value;
        ChannelChanged?.Invoke();
    }

    public void Pick(CardItem card) => Apply(card.Curve);

    /// <summary>Apply a curve picked outside the cards.</summary>
    public void EditCurve(EaseCurve curve) => Apply(curve);

    public void PickSaved(SavedItem item) => Apply(item.Curve);

    public void SaveCurrent()
    {
        if (_library == null || CurrentCurve is not { } curve) return;
        // A null result from Add means nothing was stored, so the lists are left untouched.
        if (_library.Add(curve) == null) return;
        LoadSaved();
        Refresh();
    }

    public void DeleteSaved(SavedItem item)
    {
        _library?.Remove(item.Saved.Key);
        LoadSaved();
        Refresh();
    }

    public void Copy()
    {
        if (CurrentCurve is not { } curve) return;
        // The field is static, so a curve copied in one picker can be pasted into any other.
        _clipboard = curve;
        OnPropertyChanged(nameof(CanPaste));
    }

    public void Paste()
    {
        if (_clipboard is { } curve) Apply(curve);
    }

    private void Apply(EaseCurve curve)
    {
        // Re-picking the curve the target already has writes nothing and skips Refresh.
        if (_target == null || _target.Read() == curve) return;
        _target.Apply(curve);
        Refresh();
    }

    /// <summary>Fold upcoming weight drags into one undo step.</summary>
    public void BeginDrag()
    {
        // ??= keeps a single scope if BeginDrag is called again before EndDrag.
        _group ??= _beginGroup();
    }

    /// <summary>Commit the accumulated drags as one step.</summary>
    public void EndDrag()
    {
        _group?.Dispose();
        _group = null;
        // Refresh runs after the scope closes so Weight resyncs to the final curve, which Refresh
        // left alone during the drag.
        Refresh();
    }

    /// <summary>A preset card's display model.</summary>
    public sealed class CardItem : ObservableObject
    {
        private bool _isSelected;

        public CardItem(FeelPreset preset) => Preset = preset;

        public FeelPreset Preset { get; }
        public EaseCurve Curve => Preset.Curve;
        public string Name => Loc.T(Preset.NameKey);
        public string Tip => Name + "\n" + Loc.T(Preset.NameKey + ".tip");

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public void Refresh()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Tip));
        }
    }

    /// <summary>A saved-curve swatch's display model.</summary>
    public sealed class SavedItem : ObservableObject
    {
        private bool _isSelected;

        public SavedItem(SavedCurve saved, EaseCurve curve)
        {
            Saved = saved;
            Curve = curve;
        }

        public SavedCurve Saved { get; }
        public EaseCurve Curve { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }

    /// <summary>A per-channel tab's display model.</summary>
    public sealed class ChannelItem : ObservableObject
    {
        private readonly string _tipKey;
        private bool _isSelected;

        public ChannelItem(int index, string nameKey, string tipKey)
        {
            _tipKey = tipKey;
            Index = index;
            NameKey = nameKey;
        }

        public int Index { get; }
        public string NameKey { get; }
        public string Name => Loc.T(NameKey);
        public string Tip => Loc.T(_tipKey);

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public void Refresh()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Tip));
        }
    }
}
