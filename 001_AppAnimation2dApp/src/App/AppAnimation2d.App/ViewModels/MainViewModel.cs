using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// メインウィンドウのビューモデル。
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    // animaticView, drawArt, hiddenArts, dimOtherArts: the built copies are in src/AppAnimation2d.App/ViewModels/MainViewModel.TimelineLayout.cs (drawArt = ArtLayer.Detail; ArtLayer has no Off).

    private const int MaxAudioPerImport = 20;
    private ExportQueueViewModel? _exportQueue;

    // audioSelection: the built copy is in src/AppAnimation2d.App/ViewModels/MainViewModel.TimelineLayout.cs.

    private AudioInspectorViewModel? _audioInspector;
    // AutosaveTick: the built copy, with its value, is in src/AppAnimation2d/App/ViewModels/MainViewModel.cs.
    private string? _lastSnapshot;
    private int _autosaveGeneration;
    private bool _isAutosaving;

    /// <summary>
    /// The toolkit generates a public BrushKind property from this field, and only setting that
    /// property raises PropertyChanged. Assigning the field directly leaves bindings stale. The
    /// same holds for every [ObservableProperty] field here.
    /// </summary>
    [ObservableProperty]
    private BrushKind brushKind;

    private IReadOnlyList<PresetCard>? _presetCards;
    private const double RotationStep = 15;

    [ObservableProperty] private double canvasRotation;

    // CanvasViewIds: the built copy is in src/AppAnimation2d/App/ViewModels/MainViewModel.cs (the view.* ids CanvasViewCommandFor is asked for).

    [ObservableProperty]
    private bool canvasMirrored;

    private LayerRowViewModel? _cursorRow;

    [ObservableProperty]
    private bool showManipulator;

    private double _playPosition;
    private double _playLast;
    private const string AppName = "Motloop";

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private WorkspaceViewModel workspaces = null!;

    [ObservableProperty]
    private Thickness playheadColumn;

    [ObservableProperty]
    private Thickness playheadLine;

    [ObservableProperty]
    private Swatch? selectedSwatch;

    [ObservableProperty]
    private ToolKind tool;

    [ObservableProperty]
    private bool shapeFilled;

    [ObservableProperty]
    private bool selectAnimate;

    [ObservableProperty]
    private bool selectAllLayers;

    [ObservableProperty] private bool penCurvature;

    [ObservableProperty] private bool pencilSmooth;

    [ObservableProperty]
    private Layer? activeLayer;

    [ObservableProperty]
    private int currentFrame;

    [ObservableProperty]
    private bool morphPreview;

    [ObservableProperty]
    private bool isPlaying;

    [ObservableProperty]
    private bool interpolateDrawings;

    [ObservableProperty]
    private double currentSubFrame;

    // ShapeIcons: the built copy is in src/AppAnimation2d/App/ViewModels/MainViewModel.cs (path data, read by Geometry.Parse in ShapeIcon).

    [ObservableProperty]
    private int selectionStart;

    [ObservableProperty]
    private int selectionEnd;

    private int _selectionAnchor;
    private CelBlock? _clipboard;

    [ObservableProperty]
    private bool throughCamera;

    // HasCameraChanged: the built copy, with its value, is in src/AppAnimation2d/App/ViewModels/MainViewModel.cs.
    private bool _structureRebuildQueued;
    private int _cellsFrame;
    private (int, int)? _onlyFrames;
    private DepthPanelViewModel? _depthPanel;
    private DrawingsViewModel? _drawings;
    // FileNameChanged, FileTipChanged: the built copies, with their values, are in src/AppAnimation2d/App/ViewModels/MainViewModel.cs.
    private List<(MotionKey[], RigKey[])>? _keyClipboard;

    [ObservableProperty]
    private KnifeMode knifeMode;

    private bool _syncingLook;

    [ObservableProperty]
    private double imageRotation;

    [ObservableProperty]
    private double imageX;

    [ObservableProperty]
    private double imageY;

    [ObservableProperty]
    private bool exportImage;

    [ObservableProperty]
    private bool layerLocked;

    [ObservableProperty]
    private bool editImage;

    private DispatcherTimer? _noteTimer;

    [ObservableProperty]
    private string? statusNote;

    /// <summary>How long a note stays in the status line before the tool hint comes back.</summary>
    private static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(4);

    /// <summary>Shows a short note in the status line; a newer note replaces it and restarts its time.</summary>
    public void ShowNote(string text)
    {
        // The text is set before the timer restarts, so it shows at once even while an earlier
        // note is still up.
        StatusNote = text;
        if (_noteTimer is null)
        {
            // The timer is made once and reused, so later notes share it and no second timer can
            // clear a newer note early.
            _noteTimer = new DispatcherTimer { Interval = NoteTime };
            // The timer stops itself, so each note is cleared once after NoteTime. A later
            // ShowNote starts it again.
            _noteTimer.Tick += (_, _) => { _noteTimer.Stop(); StatusNote = null; };
        }
        // Stopping then starting resets the countdown, so a note shown 3 s into an earlier one
        // still gets the full 4 s rather than the 1 s left.
        _noteTimer.Stop();
        _noteTimer.Start();
    }

    /// <summary>True (and says so in the status line) when the layer — the active one unless
    /// given — is locked, so the edit that asked is skipped.</summary>
    public bool IsLayerLocked(Layer? layer = null)
    {
        // With no layer given, the active layer is the one checked.
        layer ??= ActiveLayer;
        // No layer at all counts as unlocked, so the caller goes ahead and no note is shown.
        if (layer is null || !layer.IsLocked) return false;
        // This note is the only sign that the edit was skipped, because callers just return on
        // true.
        ShowNote(Loc.T("layer.locked.note"));
        return true;
    }

    private const int MaxImagesPerImport = 20;
    private PerspectivePanelViewModel? _perspectivePanel;
    // Speeds: the built copy, with its values, is in src/AppAnimation2d/App/ViewModels/MainViewModel.cs.
    private PuppetAssistantViewModel? _puppet;
    private ImagePuppetAssistantViewModel? _imagePuppet;
    private PuppeteerViewModel? _puppeteer;
    private const double MinTakeSeconds = 0.2;

    [ObservableProperty]
    private bool isRecording;

    [ObservableProperty]
    private double inputLevel;

    private CaptureTake? _take;
    private AudioLoop _takeLoop;
    private string? _takePath;
    private Task? _takeWriter;
    private CancellationTokenSource? _takeStop;
    private DispatcherTimer? _takeTimer;
    private bool _finishing;
    // RigChanged: the built copy, with its values, is in src/AppAnimation2d/App/ViewModels/MainViewModel.cs.
    private const uint SoftShadow = 0xFFC4BCD6u;
    private const uint DeepShadow = 0xFF8C82A8u;
    private const uint WarmLight = 0xFF6B5A3Cu;

    [ObservableProperty]
    private bool shadeCut;

    /// <summary>
    /// Changing rasterShading also raises ShowShadeOptions, so views bound to ShowShadeOptions
    /// refresh without a separate notification.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ShowShadeOptions))]
    [ObservableProperty]
    private bool rasterShading;

    private const double SoundWaitSeconds = 0.5;
    private AudioLoop _soundLoop;
    private int _soundId;
    private bool _soundDriven;
    private bool _soundSeen;
    private bool _hasStoryPanels;
    private StoryboardViewModel? _story;

    [ObservableProperty]
    private Guid? editingPanel;

    [ObservableProperty]
    private bool storyGhost;

    [ObservableProperty]
    private bool moveAnimationWithShots;

    /// <summary>
    /// GetValues lists members in order of their underlying values, and brushProfileIndex picks a
    /// profile by position in this array. Reordering or renumbering StrokeProfile changes which
    /// profile a given index selects.
    /// </summary>
    private static readonly StrokeProfile[] ProfileOrder =
        System.Enum.GetValues<StrokeProfile>();

    [ObservableProperty]
    private StrokeCap brushStartCap;

    [ObservableProperty]
    private StrokeCap brushEndCap;

    [ObservableProperty] private int brushProfileIndex;

    [ObservableProperty] private bool autoTaperStrokes;

    // DashPatterns: the built copy is in src/AppAnimation2d/App/ViewModels/MainViewModel.cs (solid first, in step with DashKeys).

    // DashKeys: the built copy, with its values, is in src/AppAnimation2d/App/ViewModels/MainViewModel.cs.

    [ObservableProperty]
    private StrokeJoin brushJoin;

    [ObservableProperty]
    private int brushDashIndex;

    [ObservableProperty]
    private bool blobBrush;

    private const double SnapFrames = 1.5;
    private const double Pull = 0.08;
    private bool _frameTicking;
    private double _tickElapsed;
    // ChipProperties: the built copy is in src/AppAnimation2d/App/ViewModels/MainViewModel.cs (the chip properties RefreshChips raises).
    private LayerRowViewModel? _rowAnchor;
    // LookProperties, SizeSteps: the built copies, with their values, are in src/AppAnimation2d/App/ViewModels/MainViewModel.cs.
    private IReadOnlyList<SizeChip>? _sizeChips;

    [ObservableProperty]
    private double stabilizerLength;

    /// <summary>
    /// Starts on PressureCurves.Normal, so pressure follows a curve before the user picks one.
    /// </summary>
    [ObservableProperty] private EaseCurve pressureCurve = PressureCurves.Normal;
    [ObservableProperty] private bool polylineSmooth;

    [ObservableProperty] private bool eraserWholeStroke;

    [ObservableProperty] private Swatch? strokeSwatch;
    [ObservableProperty] private Swatch? fillSwatch;

    private Import360ViewModel? _import360;
}
