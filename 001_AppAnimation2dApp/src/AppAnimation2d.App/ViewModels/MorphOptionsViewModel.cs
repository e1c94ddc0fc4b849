using System;
using AppAnimation2d.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// Options for the Morph pane. A sequence Morph animates the relation between two
/// shapes, so the pane also exposes <c>ReplaceExisting</c> (default on: one result,
/// replacing both source shapes) and its own pairing / feel.
/// </summary>
public sealed partial class MorphOptionsViewModel : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Options), nameof(IsProximity), nameof(IsOrder))]
    private MorphPairing pairing = MorphPairing.Proximity;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Options))] private bool rotate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Options))] private Easing easing = Easing.Smooth;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Options))] private bool alignStart = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Options))] private bool allowReverse = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Options))] private bool blendColor = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Options))] private bool blendSize = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Options))] private bool keepUnpaired = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Options))] private bool replaceExisting = true;
    /// <summary>
    /// Step is a double from the ring and is read through StepInt. Math.Round rounds halves to
    /// even, so 2.5 gives 2, 3.5 gives 4, and 7 clamps to 4.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Options), nameof(StepInt), nameof(StepText))]
    private double step = 1;

    /// <summary>Shared easing-curve feel for Morph (nested graphs live in <see cref="FeelViewModel"/>).</summary>
    public FeelViewModel Feel { get; }

    public MorphOptionsViewModel()
    {
        Feel = new FeelViewModel(() => null, AppAnimation2d.App.Services.AppStore.Curves);
        // The feel reads and writes Curve through the property, so edits made in the feel still
        // pass through OnCurveChanged.
        Feel.SetTarget(new FeelTarget(() => Curve, c => Curve = c));
        // The caption is localized, so it is raised again whenever the language changes.
        AppAnimation2d.App.Localization.Loc.Instance.LanguageChanged += () => OnPropertyChanged(nameof(StepText));
    }

    /// <summary>Custom Bezier / piecewise shape of Morph's easing (Custom path).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Options))]
    private EaseCurve curve = EaseCurve.EaseInOut;

    /// <summary>Keeps the plain easing in line with the curve and refreshes the feel.</summary>
    partial void OnCurveChanged(EaseCurve value)
    {
        // Easing notifies Options too, so the curve and the easing it maps to come out in one
        // consistent snapshot. Refresh runs after, so the feel shows the new curve.
        Easing = value.NearestLegacy();
        Feel.Refresh();
    }

    /// <summary>The immutable options the feature takes — the easing travels as a curve.</summary>
    public MorphOptions Options => new(
        Pairing, Easing, AlignStart, AllowReverse, Rotate, BlendColor, BlendSize, KeepUnpaired, ReplaceExisting, StepInt, Curve);

    public bool IsProximity
    {
        get => Pairing == MorphPairing.Proximity;
        // Only a true value acts, so a radio button being unchecked never changes the pairing.
        set { if (value) Pairing = MorphPairing.Proximity; }
    }

    public bool IsOrder
    {
        get => Pairing == MorphPairing.Order;
        set { if (value) Pairing = MorphPairing.Order; }
    }

    /// <summary>The chosen step ring, clamped to the supported 1–4 range.</summary>
    public int StepInt => Math.Clamp((int)Math.Round(Step), 1, 4);

    /// <summary>The caption of the step ring's middle stop, with the live number ("3 steps").</summary>
    public string StepText => AppAnimation2d.App.Localization.Loc.F("morph.step", StepInt);
}
