using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Loc = AppAnimation2d.App.Localization.Loc;

namespace AppAnimation2d.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private static readonly TimeSpan AutosaveTick = TimeSpan.FromSeconds(5);

    private static readonly string[] CanvasViewIds =
        ["view.fit", "view.zoom.in", "view.zoom.out", "view.zoom.reset", "view.zoom.selection"];

    /// <summary>Icon path data for each shape tool.</summary>
    private static readonly Dictionary<ToolKind, string> ShapeIcons = new()
    {
        [ToolKind.Line] = "M4,20 L20,4",
        [ToolKind.Rectangle] = "M4,6 H20 V18 H4 Z",
        [ToolKind.Ellipse] = "M3,12 A9,7 0 1,0 21,12 A9,7 0 1,0 3,12 Z",
        [ToolKind.Triangle] = "M12,4 L21,20 H3 Z",
        [ToolKind.Polygon] = "M12,3 L20,8 V16 L12,21 L4,16 V8 Z",
        [ToolKind.Star] = "M12,3 L14.6,9 L21,9.6 L16.2,13.9 L17.6,20.3 L12,17 L6.4,20.3 L7.8,13.9 L3,9.6 L9.4,9 Z",
        [ToolKind.Polyline] = "M3,18 L9,8 L14,15 L21,5",
        [ToolKind.Curve] = "M4,18 Q12,0 20,18",
    };

    /// <summary>
    /// Shared event-args instances, so raising these notifications allocates nothing each time.
    /// </summary>
    private static readonly PropertyChangedEventArgs HasCameraChanged = new("HasCamera");
    private static readonly PropertyChangedEventArgs FileNameChanged = new("FileName");
    private static readonly PropertyChangedEventArgs FileTipChanged = new("FileTip");

    /// <summary>Playback speed multipliers the speed button cycles through.</summary>
    private static readonly double[] Speeds = [0.25, 0.5, 1, 2];

    /// <summary>
    /// The rig-related property names, held as one array so they can be raised together.
    /// </summary>
    private static readonly PropertyChangedEventArgs[] RigChanged =
    [
        new("HasRig"),
        new("HasRigKeyHere"),
        new("ShowDeformers"),
    ];

    // ProfileOrder: the built copy is in src/App/AppAnimation2d.App/ViewModels/MainViewModel.cs (every StrokeProfile; Round/Flat/Linear/Taper/Calligraphic are not StrokeProfile members).

    /// <summary>Dash and gap lengths per dash style; (0, 0) is solid.</summary>
    private static readonly (float Dash, float Gap)[] DashPatterns =
        [(0f, 0f), (3f, 2f), (0.01f, 2f), (8f, 3f)];

    /// <summary>
    /// Kept in step with DashPatterns: entry i labels pattern i, so both arrays must keep the same
    /// order and length.
    /// </summary>
    private static readonly string[] DashKeys =
        ["stroke.dash.solid", "stroke.dash.dashed", "stroke.dash.dotted", "stroke.dash.long"];

    private static readonly string[] ChipProperties =
        ["FrameShort", "CursorShort", "AuthorFpsShort", "OutputFpsShort", "DurationText"];

    private static readonly string[] LookProperties =
        ["FrameWidthSlider", "RowHeightSlider", "MajorEvery", "CelStyleIndex", "UseLayerColors", "ShowDrawingNumbers"];

    // CelColors: the built copy is in src/AppAnimation2d.App/ViewModels/MainViewModel.TimelineLayout.cs.

    private static readonly double[] SizeSteps = [2, 5, 10, 20, 40];

    // BasicSwatches: the built copy is in src/AppAnimation2d.App/ViewModels/MainViewModel.TimelineLayout.cs.

    /// <summary>
    /// One preset card in the brush gallery — wraps the <see cref="BrushPreset"/> value with its
    /// lazily rendered stroke preview and its localized name.
    /// </summary>
    public sealed partial class PresetCard : ObservableObject
    {
        private Bitmap? _preview;

        public PresetCard(BrushPreset preset) => Preset = preset;

        public BrushPreset Preset { get; }

        /// <summary>
        /// Rendered on first read and then kept; since Preset is fixed at construction, the cached
        /// bitmap never goes stale for this card.
        /// </summary>
        public Bitmap Preview => _preview ??= BrushPreviews.Render(Preset);

        public string Name => Loc.T("brush.preset." + Preset.Key);

        /// <summary>Re-read the label after a language switch.</summary>
        public void Refresh()
        {
            // Name is rebuilt from Loc on every read, so raising the change is enough for bindings
            // to show the new language.
            OnPropertyChanged(nameof(Name));
        }

        /// <summary>
        /// The toolkit's generator turns this field into an IsActive property that raises
        /// PropertyChanged when its value changes.
        /// </summary>
        [ObservableProperty]
        private bool isActive;
    }
}
