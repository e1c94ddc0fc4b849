/*
 * Declares the view model's bindable state as partial properties whose bodies are generated by the
 * CommunityToolkit.Mvvm source generator. Each assignment that changes a value raises
 * PropertyChanging and PropertyChanged through ObservableObject. Other parts of this partial class
 * can read and set these values and can react through the generated On...Changing and On...Changed
 * partial hooks. Properties without an initializer start at their type's default value.
 */
using System;
using System.Collections.Generic;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Story;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppAnimation2d.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    public partial double ImageScale { get; set; }

    [ObservableProperty]
    public partial double ImageRotation { get; set; }

    [ObservableProperty]
    public partial double ImageX { get; set; }

    [ObservableProperty]
    public partial double ImageY { get; set; }

    [ObservableProperty]
    public partial bool ExportImage { get; set; }

    [ObservableProperty]
    public partial bool LayerLocked { get; set; }

    [ObservableProperty]
    public partial bool EditImage { get; set; }

    [ObservableProperty]
    public partial string? StatusNote { get; set; }

    [ObservableProperty]
    public partial string LengthText { get; set; }

    [ObservableProperty]
    public partial int LengthUnitIndex { get; set; }

    /// <summary>
    /// The generated setter compares values with the default equality comparer, which for a list is
    /// reference equality. Changing the contents of the current list and assigning the same
    /// instance again raises nothing, so a new list instance must be assigned for bindings to
    /// update.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<MarkerChip> MarkerChips { get; set; }

    [ObservableProperty]
    public partial OnionLook Onion { get; set; }

    /// <summary>
    /// An initializer assigns the backing storage directly rather than going through the setter, so
    /// this starting value of 1.0 raises no change notification.
    /// </summary>
    [ObservableProperty]
    public partial double PlaySpeed { get; set; } = 1.0;

    [ObservableProperty]
    public partial double InterfaceScale { get; set; } = 1.0;

    [ObservableProperty]
    public partial int RangeStart { get; set; }

    [ObservableProperty]
    public partial int RangeEnd { get; set; }

    [ObservableProperty]
    public partial bool LoopRange { get; set; }

    [ObservableProperty]
    public partial bool IsRecording { get; set; }

    [ObservableProperty]
    public partial double InputLevel { get; set; }

    [ObservableProperty]
    public partial string RecordText { get; set; }

    /// <summary>
    /// Each NotifyPropertyChangedFor makes the generated setter also raise PropertyChanged for the
    /// named property whenever ShadeMode changes. That lets bindings to IsShadeShadow, IsShadeLight
    /// and IsShadeNormal read them again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShadeShadow))]
    [NotifyPropertyChangedFor(nameof(IsShadeLight))]
    [NotifyPropertyChangedFor(nameof(IsShadeNormal))]
    public partial ShadeMode ShadeMode { get; set; } = ShadeMode.Normal;

    [ObservableProperty]
    public partial bool ShadeOneColor { get; set; } = true;

    [ObservableProperty]
    public partial bool ShadeCut { get; set; }

    /// <summary>
    /// ShowShadeOptions is re-notified whenever RasterShading changes, so its bindings update
    /// together with this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowShadeOptions))]
    public partial bool RasterShading { get; set; }

    [ObservableProperty]
    public partial Guid? EditingPanel { get; set; }

    [ObservableProperty]
    public partial bool StoryGhost { get; set; }

    [ObservableProperty]
    public partial StoryGhostLook StoryGhostLook { get; set; }

    [ObservableProperty]
    public partial bool MoveAnimationWithShots { get; set; }

    [ObservableProperty]
    public partial int SelectionEnd { get; set; }

    [ObservableProperty]
    public partial bool ThroughCamera { get; set; }

    [ObservableProperty]
    public partial BlurMode FocusMode { get; set; } = BlurMode.Focus;

    [ObservableProperty]
    public partial KnifeMode KnifeMode { get; set; } = KnifeMode.None;

    [ObservableProperty]
    public partial bool KnifeSharpen { get; set; } = true;

    [ObservableProperty]
    public partial double LayerOpacity { get; set; } = 1.0;

    [ObservableProperty]
    public partial StrokeCap BrushStartCap { get; set; } = StrokeCap.Round;
}
