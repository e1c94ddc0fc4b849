/*
 * This is the main window's view model, and this part of it handles several jobs. It offers
 * updates to linked character templates and reports what each update changed. It toggles the
 * visibility of rig controls and the camera, and exposes the label texts and tool radio flags that
 * the UI binds to. The constructor wires these together in a fixed order: it sets the default
 * swatch, then the active layer from the project's first layer, then the palette and inspector,
 * event subscriptions, the play timer, saved preferences, autosave and finally the first timeline
 * build. When the language changes, NotifyTexts re-announces every computed label so the bindings
 * read it again.
 */
using System.Diagnostics;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core.Autosave;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Story;

namespace AppAnimation2d.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The check is posted at Background priority, so it runs after UI work already queued. It
    /// returns quietly if no linked character changed or if a busy operation is already running. It
    /// updates only after the user says yes.
    /// </summary>
    void OfferCharacterUpdates()
        => Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            // The changed set is computed when the posted callback runs, not when it was posted,
            // so it reflects the project at that moment.
            var changed = ChangedCharacters();
            if (changed.Length == 0 || IsBusy) return;
            // The question lists every changed group by name, separated by commas, so the user
            // answers once for all of them.
            var ask = string.Join(", ", changed.Select(GroupName));
            // The updates run through RunBusyAsync, so IsBusy stays set while they work and a
            // second offer in the meantime returns early.
            if (await _projects.AskCharacterUpdateAsync(ask))
                await RunBusyAsync(() => ApplyCharacterUpdatesAsync(changed));
        }, Avalonia.Threading.DispatcherPriority.Background);

    /// <summary>Vuelve a jalar de su cuenta las plantillas enlazadas elegidas y cuenta lo hecho.</summary>
    async Task ApplyCharacterUpdatesAsync(CharacterLink[] links)
    {
        // Notes from every link go into one list, so the user sees a single dialog at the end
        // rather than one per character.
        var report = new List<string>();
        foreach (var link in links)
        {
            var source = await _projects.ReadLinkedCharacterAsync(link);
            // A link whose source cannot be read is skipped. It adds no note and no update, and
            // the loop moves on to the next link.
            if (source is null) continue;
            var (character, origin) = source.Value;
            var name = GroupName(link);
            // UpdateCharacter returns the counts that CharacterUpdateNotes turns into lines:
            // touched, updated, added, removed, kept names, kept wiring and dropped rig keys.
            var applied = Project.UpdateCharacter(link, character, origin);
            report.AddRange(CharacterUpdateNotes(name, applied));
        }
        // The look is refreshed once, after every link has been handled, even if no source could
        // be read.
        RefreshLook();
        // The dialog appears only when at least one link produced notes. If every source was null,
        // the update ends silently.
        if (report.Count > 0)
            await _projects.ShowInfoAsync(Loc.T("character.update.title"), string.Join("\n\n", report));
    }

    /// <summary>Las cuentas que el trago reporta, una sola vez cada una.</summary>
    static IEnumerable<string> CharacterUpdateNotes(string name, CharacterUpdate update)
    {
        // Every update yields at least this one line. If Touched is above zero, the message
        // reports the counts; for example, Updated 2, Added 1, Removed 0 fills those three slots.
        // If nothing was touched, the message says the character is unchanged.
        yield return update.Touched > 0
            ? Loc.F("character.update.done", name, update.Updated, update.Added, update.Removed)
            : Loc.F("character.update.same", name);
        // Kept names are passed through Distinct, so a name reported twice, such as ["Arm", "Arm",
        // "Leg"], is listed as "Arm, Leg".
        if (update.Kept.Count > 0)
            yield return Loc.F("character.update.kept", string.Join(", ", update.Kept.Distinct()));
        // Kept wiring is a yes or no fact, so it adds a fixed line with no numbers.
        if (update.WiringKept) yield return Loc.T("character.update.wiring");
        // Dropped rig keys are mentioned only when at least one key was lost.
        if (update.RigKeysDropped > 0)
            yield return Loc.F("character.update.dropped", update.RigKeysDropped);
    }

    /// <summary>Lo que trajo la plantilla que importa, en palabras.</summary>
    List<string> CharacterNotes(CharacterImport result, AnimationProject character)
    {
        // Each warning flag is tested on its own, so several flags produce several notes, always
        // in this order. With no flags, the list comes back empty.
        var notes = new List<string>();
        var warn = result.Warnings;
        if (warn.HasFlag(CharacterWarnings.SheetFitted)) notes.Add(Loc.T("character.warn.sheet"));
        // The fps note gives the imported character's AuthorFps first and the current project's
        // second, for example 24 against 12.
        if (warn.HasFlag(CharacterWarnings.FpsDiffers))
            notes.Add(Loc.F("character.warn.fps", character.AuthorFps, Project.AuthorFps));
        // The length note compares frame counts in the same order: the character's count first,
        // then the scene's.
        if (warn.HasFlag(CharacterWarnings.LongerThanScene))
            notes.Add(Loc.F("character.warn.longer", character.FrameCount, Project.FrameCount));
        if (warn.HasFlag(CharacterWarnings.PaletteRenamed))
            notes.Add(Loc.T("character.warn.palette"));
        return notes;
    }

    /// <summary>Prende o apaga la edición de los nodos; encenderla también muestra los controles.</summary>
    [RelayCommand]
    void ToggleManipulator()
    {
        // Turning the manipulator on also forces the controls on. Turning it off leaves
        // ShowControls as it was.
        ShowManipulator = !ShowManipulator;
        if (ShowManipulator) ShowControls = true;
    }

    /// <summary>Hace visibles los nodos del dibujo activo y ofrece su pie.</summary>
    [RelayCommand]
    void ShowSelectedDeformers()
    {
        ShowControls = true;
        // All layer flags are changed inside one History.Group scope, so the change is grouped as
        // one step in the project's history. Afterwards, only layers equal to ActiveLayer show
        // deformers and every other layer is hidden.
        using (Project.History.Group())
            foreach (var layer in Project.Layers)
                layer.ShowDeformers = layer == ActiveLayer;
        // The rig is notified after the group has closed, once every layer flag is set.
        NotifyRig();
    }

    /// <summary>Un solo botón decide: muestra los controles del dibujo activo o pone los suyos.</summary>
    [RelayCommand]
    void ShowControl()
    {
        ShowControls = true;
        // If the active layer already shows its deformers or is locked, only ShowControls changes.
        // Otherwise its deformers are turned on as well.
        if (!ActiveLayer.ShowDeformers && !ActiveLayer.IsLocked) ShowDeformers = true;
    }

    /// <summary>Los esconde sin borrar uno sólo: voluntad del autor, no del zoom.</summary>
    [RelayCommand]
    void HideAllControls() { ShowControls = false; ShowManipulator = false; }

    /// <summary>El tono del nombre activo, el mismo que pinta bandas y piezas.</summary>
    static IBrush ActiveName => TimelineBrushes.ActiveName;

    public ProjectService Projects => _projects;
    public string ProjectName => Project.Name;
    /// <summary>The project's file name, or its name while it has no file yet.</summary>
    public string FileName => _projects.Session.Path is { } path ? System.IO.Path.GetFileName(path) : Project.Name;
    /// <summary>Where the project's file is, in full; its name while it has none.</summary>
    public string FileTip => _projects.Session.Path ?? Project.Name;
    /// <summary>
    /// The title comes from the session, which combines the project name and AppName.
    /// </summary>
    public string WindowTitle => _projects.Session.TitleFor(Project.Name, AppName);
    public PaletteViewModel Colors { get; }
    /// <summary>
    /// Zoom is a fraction, so a Zoom of 1.5 becomes "150" in the status text.
    /// </summary>
    public string ZoomText => Loc.F("status.zoom", (Zoom * 100).ToString("F0"));
    /// <summary>
    /// CurrentFrame is zero-based but shown one-based. Frame 0 of a 24-frame project reads as 1 of
    /// 24.
    /// </summary>
    public string FrameText => Loc.F("tl.frame", CurrentFrame + 1, Project.FrameCount);
    /// <summary>
    /// The cursor time is the frame divided by AuthorFps, formatted with at most two decimals. For
    /// example, frame 18 at 12 fps gives 1.5 and shows "1.5", and frame 12 gives "1".
    /// </summary>
    public string CursorSecondsText => Loc.F("tl.cursor", (CurrentFrame / (double)Project.AuthorFps).ToString("0.##"));
    public string PlayText => Loc.T(IsPlaying ? "anim.pause" : "anim.play");
    public string FpsText => Loc.F("tl.fps", OutputFps.ToString("F0"));

    /// <summary>
    /// This property adapts AuthorFps to a nullable decimal for a numeric box. If the box is
    /// cleared to null, the set is ignored and AuthorFps keeps its value.
    /// </summary>
    public decimal? AuthorFpsBox
    {
        get => (decimal)AuthorFps;
        set { if (value is decimal f) AuthorFps = (double)f; }
    }

    public string DurationText => Seconds(Project.DurationSeconds);
    public string SizeText     => Loc.F("size.title", BrushSize.ToString("F0"));
    public string SmoothText   => Loc.F("smooth.title", Smoothing.ToString("P0"));

    /// <summary>
    /// In each of these pairs, only setting true changes Tool. When a radio button is unchecked
    /// because another was picked, the false that arrives is ignored, so it cannot undo the new
    /// choice.
    /// </summary>
    public bool IsBrush  { get => Tool == ToolKind.Brush;  set { if (value) Tool = ToolKind.Brush; } }
    public bool IsPencil { get => Tool == ToolKind.Pencil; set { if (value) Tool = ToolKind.Pencil; } }
    public bool IsEraser { get => Tool == ToolKind.Eraser; set { if (value) Tool = ToolKind.Eraser; } }
    public bool IsPen    { get => Tool == ToolKind.Pen;    set { if (value) Tool = ToolKind.Pen; } }
    public bool IsPicker { get => Tool == ToolKind.Picker; set { if (value) Tool = ToolKind.Picker; } }
    public bool IsBucket { get => Tool == ToolKind.Bucket; set { if (value) Tool = ToolKind.Bucket; } }
    public bool IsAnchor { get => Tool == ToolKind.Anchor; set { if (value) Tool = ToolKind.Anchor; } }
    public bool IsSelect { get => Tool == ToolKind.Select; set { if (value) Tool = ToolKind.Select; } }
    public bool IsDeform { get => Tool == ToolKind.Deform; set { if (value) Tool = ToolKind.Deform; } }
    public bool IsKnife  { get => Tool == ToolKind.Knife;  set { if (value) Tool = ToolKind.Knife; } }
    public bool IsMorph  { get => Tool == ToolKind.Morph;  set { if (value) Tool = ToolKind.Morph; } }
    public bool IsMove  { get => Tool == ToolKind.Move;  set { if (value) Tool = ToolKind.Move; } }
    public bool IsPivot { get => Tool == ToolKind.Pivot; set { if (value) Tool = ToolKind.Pivot; } }
    public bool IsFocus { get => Tool == ToolKind.Focus; set { if (value) Tool = ToolKind.Focus; } }
    public bool IsWidth { get => Tool == ToolKind.Width; set { if (value) Tool = ToolKind.Width; } }
    public bool IsLine          { get => Tool == ToolKind.Line;      set { if (value) Tool = ToolKind.Line; } }
    public bool IsRectangle     { get => Tool == ToolKind.Rectangle; set { if (value) Tool = ToolKind.Rectangle; } }
    public bool IsEllipse       { get => Tool == ToolKind.Ellipse;   set { if (value) Tool = ToolKind.Ellipse; } }
    public bool IsTriangle      { get => Tool == ToolKind.Triangle;  set { if (value) Tool = ToolKind.Triangle; } }
    public bool IsPolygon       { get => Tool == ToolKind.Polygon;   set { if (value) Tool = ToolKind.Polygon; } }
    public bool IsStar          { get => Tool == ToolKind.Star;      set { if (value) Tool = ToolKind.Star; } }
    public bool IsPolyline      { get => Tool == ToolKind.Polyline;  set { if (value) Tool = ToolKind.Polyline; } }
    public bool IsArc           { get => Tool == ToolKind.Arc;       set { if (value) Tool = ToolKind.Arc; } }
    /// <summary>
    /// These read-only flags let a binding react to the tool without being able to change it.
    /// </summary>
    public bool IsSelectTool    => Tool == ToolKind.Select;

    /// <summary>Selector y Mover comparten UN botón: el segundo toque cambia de tarea.</summary>
    public bool SelectEdit
    {
        // SelectEdit is the inverse of SelectAnimate. Only a true value acts, clearing
        // SelectAnimate; a false is ignored, as with the tool flags.
        get => !SelectAnimate;
        set { if (value) SelectAnimate = false; }
    }
    /// <summary>Elige qué dibujo toca el selector, con nombre claro para el autor.</summary>
    public bool SelectActiveLayer
    {
        // The same radio rule applies here: checking this property clears SelectAllLayers, and
        // unchecking it does nothing.
        get => !SelectAllLayers;
        set { if (value) SelectAllLayers = false; }
    }
    public bool IsMoveTool      => Tool == ToolKind.Move;
    public bool IsMorphTool     => Tool == ToolKind.Morph;
    public bool IsDeformTool    => Tool == ToolKind.Deform;
    public bool HasMotion       => ActiveLayer.HasMotion;

    /// <summary>Retoma la última figura usada: el acceso queda en su sitio y espera.</summary>
    public void UseLastShape() => Tool = _lastShape;

    /// <summary>El acceso a las figuras muestra la figura en vigor y su nombre.</summary>
    public Geometry ShapeIcon => Geometry.Parse(ShapeIcons[_lastShape]);
    /// <summary>
    /// The key is built from the enum name in lowercase, so Rectangle looks up "tool.rectangle".
    /// </summary>
    public string ShapeName => Loc.T("tool." + _lastShape.ToString().ToLowerInvariant());

    /// <summary>Sólo las figuras pintan, así que sólo ellas tienen opacidad propia.</summary>
    public bool IsShapeTool => ShapeFactory.IsShape(Tool);

    /// <summary>Sólo el polígono y la estrella comparten un botón con número de puntas.</summary>
    public bool ShowSides => Tool is ToolKind.Polygon or ToolKind.Star;

    /// <summary>
    /// Math.Round rounds halves to even. A side count of 5.5 becomes 6, while 4.5 becomes 4.
    /// </summary>
    public int PolygonSidesInt => (int)Math.Round(PolygonSides);
    /// <summary>
    /// The star and the polygon share the count but use different label keys.
    /// </summary>
    public string SidesText => Loc.F(Tool is ToolKind.Star ? "sides.star" : "sides.polygon", PolygonSidesInt);

    /// <summary>
    /// La cosa se enseña haciéndola: la guía se contesta al dibujar, y aquí sólo
    /// se nombra en una línea lo que cada herramienta ofrece o pide.
    /// </summary>
    public string ToolHint => StatusNote ?? Loc.T(
        Tool == ToolKind.Select && SelectAnimate ? "hint.select.animate" :
        Tool == ToolKind.Eraser && EraserWholeStroke ? "hint.eraser.stroke" :
        Tool == ToolKind.Knife && KnifeMode != KnifeMode.Line ? "hint.knife.slash" :
        "hint." + Tool.ToString().ToLowerInvariant());

    /// <summary>
    /// The active language code is shown in uppercase, so "es" reads "ES".
    /// </summary>
    public string LanguageLabel => Loc.Instance.ActiveLanguage.ToUpperInvariant();
    /// <summary>
    /// These three flags test the stored preference, not the active language. With "auto", only
    /// IsLangAuto is true, even though some language is active.
    /// </summary>
    public bool IsLangAuto =>
        Loc.Instance.Preference == "auto";
    public bool IsLangEs   => Loc.Instance.Preference == "es";
    public bool IsLangEn   => Loc.Instance.Preference == "en";

    /// <summary>
    /// The cel is read at the current frame through PeekCel.
    /// </summary>
    DrawingDocument ActiveCel => ActiveLayer.PeekCel(CurrentFrame);

    /// <summary>La caja se monta una sola vez: lleva su propia memoria de elección.</summary>
    public InspectorViewModel Inspector { get; }
    public bool CameraSelected => Inspector.IsCamera;

    /// <summary>Es la cámara que manda, aunque el autor mire otra -el mando se busca en el árbol-.</summary>
    public bool HasCamera => Project.HasCamera;

    /// <summary>
    /// ThroughCamera can only become true when the project has a camera. Toggling it on without a
    /// camera leaves it false, while toggling it off always works.
    /// </summary>
    [RelayCommand]
    void ToggleThroughCamera() => ThroughCamera = !ThroughCamera && Project.HasCamera;

    [RelayCommand]
    void AddOrSelectCamera()
    {
        // An existing camera node is reused. A new camera is added only when the project has none.
        var camera = Project.HasCamera ? Project.CameraNode : Project.AddCamera();
        Inspector.Inspect(camera);
        // HasCamera is re-announced because AddCamera may have just changed it.
        OnPropertyChanged(nameof(HasCamera));
    }

    [RelayCommand]
    void AddAnotherCamera()
    {
        // Unlike AddOrSelectCamera, this always adds a new camera, even when one exists, and opens
        // it in the inspector.
        Inspector.Inspect(Project.AddCamera());
        OnPropertyChanged(nameof(HasCamera));
    }

    void NotifyCamera() => OnPropertyChanged(HasCameraChanged);

    /// <summary>
    /// This returns the inspected node only when the inspector holds a peg, and NodeId.None
    /// otherwise. ActiveAttach below follows the same rule for attachments.
    /// </summary>
    public NodeId ActiveController => Inspector.IsPeg ? Inspector.Node : NodeId.None;
    public NodeId ActiveAttach => Inspector.IsAttach ? Inspector.Node : NodeId.None;

    public AgentActivityViewModel Agent { get; } = new();

    [ObservableProperty] private bool animaticLoop = true;

    [ObservableProperty] private IReadOnlyList<AudioTrackRowViewModel> audioRows = [];
    readonly float[] _meterPeaks = new float[64];
    /// <summary>
    /// The autosave timer ticks every AutosaveTick and is started by StartAutosave in the
    /// constructor.
    /// </summary>
    readonly DispatcherTimer _autosaveTimer = new DispatcherTimer { Interval = AutosaveTick };
    readonly AutosavePolicy _autosavePolicy = new();
    /// <summary>
    /// The last-autosave time starts when this instance is built.
    /// </summary>
    DateTimeOffset _lastAutosave = DateTimeOffset.UtcNow;
    /// <summary>
    /// Each instance gets its own fresh document id.
    /// </summary>
    Guid _documentId = Guid.NewGuid();
    [ObservableProperty] private double brushOpacity = 1;

    readonly Dictionary<string, ICommand> _canvasViewCommands = new();
    [ObservableProperty] private bool showControls = true;
    /// <summary>
    /// The play timer's ticks call AdvancePlayback. Its interval is set from OutputFps in the
    /// constructor.
    /// </summary>
    readonly DispatcherTimer _playTimer = new DispatcherTimer();
    readonly Stopwatch _playClock = new Stopwatch();
    readonly ProjectService _projects = new ProjectService();

    /// <summary>
    /// The initial project names its layers through "layer.default" and takes its name and
    /// OutputFps from the localized text and the saved settings. The constructor reads Layers[0]
    /// from this project.
    /// </summary>
    [ObservableProperty] private AnimationProject project =
        new(n => Loc.F("layer.default", n)) { Name = Loc.T("project.default.name"), OutputFps = SettingsService.Current.OutputFps };

    /// <summary>
    /// The rows and frame headers start empty and are filled by RebuildTimeline at the end of the
    /// constructor.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<LayerRowViewModel> rows = Array.Empty<LayerRowViewModel>();

    [ObservableProperty]
    private IReadOnlyList<FrameHeaderViewModel> frameHeaders = Array.Empty<FrameHeaderViewModel>();

    [ObservableProperty] private double polygonSides = 5;

    [ObservableProperty] private double brushSize = 8;
    [ObservableProperty] private double smoothing = 0.4;
    [ObservableProperty] private double fidelity = 0.5;
    [ObservableProperty] private bool editByDrawing = true;
    [ObservableProperty] private double zoom = 1;

    [ObservableProperty] private bool onionSkin = true;
    [ObservableProperty] private double outputFps = 12;
    [ObservableProperty] private double authorFps = 12;
    public FillOptionsViewModel Fill { get; } = new();
    public PencilViewModel PencilTool { get; } = new();
    public MorphOptionsViewModel Morph { get; } = new();
    public DeformOptionsViewModel Deform { get; } = new();

    ToolKind _lastShape = ToolKind.Rectangle;

    readonly FileAssociationService _association = new();
    [ObservableProperty] private BlurMode focusMode = BlurMode.Off;
    readonly Dictionary<NodeId, NodeId> _shownParents = [];
    readonly List<(LayerRowViewModel Owner, bool Cel, int Frame)> _pickedKeys = [];
    [ObservableProperty] private bool knifeSharpen = true;
    [ObservableProperty] private double layerOpacity = 1;
    [ObservableProperty] private double imageScale = 1;
    readonly HashSet<Layer> _extraLayers = [];
    [ObservableProperty] private string lengthText = "";
    [ObservableProperty] private int lengthUnitIndex = 1; // cuadros

    [ObservableProperty] private IReadOnlyList<MarkerChip> markerChips = Array.Empty<MarkerChip>();
    /// <summary>
    /// The onion look comes from the saved settings, or a default look when none is saved.
    /// </summary>
    [ObservableProperty] private OnionLook onion = SettingsService.Current.Onion ?? new OnionLook();
    [ObservableProperty] private double playSpeed = 1;
    [ObservableProperty] private double interfaceScale = 1;
    public PuppetMarks PuppetMarks { get; } = new();
    [ObservableProperty] private int rangeStart = -1;
    [ObservableProperty] private int rangeEnd = -1;
    [ObservableProperty] private bool loopRange = true;
    [ObservableProperty] private string recordText = "";
    /// <summary>
    /// Any change to shadeMode also re-announces the three IsShade flags, so their radio buttons
    /// stay in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShadeShadow), nameof(IsShadeLight), nameof(IsShadeNormal))]
    private ShadeMode shadeMode = ShadeMode.Normal;

    [ObservableProperty] private bool shadeOneColor = true;

    private readonly Dictionary<string, ICommand> _toolCommands = new();

    readonly PlaybackClock _soundClock = new();

    /// <summary>
    /// The story ghost look follows the same rule: saved settings first, otherwise a default.
    /// </summary>
    [ObservableProperty] private StoryGhostLook storyGhostLook = SettingsService.Current.StoryGhost ?? new StoryGhostLook();
    double _frameBase = -1, _frameSeconds = -1, _shownPosition = double.NaN;

    /// <summary>
    /// The saved timeline look, or a new one, is passed through Normalized before use.
    /// </summary>
    [ObservableProperty] private TimelineLook look =
        (SettingsService.Current.Timeline ?? new TimelineLook()).Normalized();

    [ObservableProperty] private bool pressureSensitive = true;
    [ObservableProperty] private bool simplifyStrokes = true;
    [ObservableProperty] private bool snapToStrokes = true;
    [ObservableProperty] private double anchorTolerance = 2;

    [ObservableProperty] private bool shapeStroke = true;
    [ObservableProperty] private double rasterHardness = 0.85;
    [ObservableProperty] private double rasterOpacity = 1;

    [ObservableProperty] private bool tourButtonVisible = SettingsService.Current.TourButton;
    [ObservableProperty] private bool rigHoldPose = SettingsService.Current.RigHoldPose;

    private readonly Dictionary<string, ICommand> _workspaceCommands = new();

    public MainViewModel()
    {
        // The initial swatch is a near-black color at index 0.
        var black = Color.Parse("#111111");
        selectedSwatch = new Swatch(black,
            new SolidColorBrush(black),
            0);

        // The active layer is set before the palette and inspector are built, because both receive
        // this view model and the inspector first inspects that layer's node.
        activeLayer = Project.Layers[0];
        Colors = new PaletteViewModel(this);
        Inspector = new InspectorViewModel(this);
        Inspector.Inspect(activeLayer.Node);
        Inspector.Bind(); // its texts and colour roles follow the language and the theme
        // Any inspector change re-announces the three properties derived from what it inspects.
        Inspector.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(ActiveController));
            OnPropertyChanged(nameof(ActiveAttach));
            OnPropertyChanged(nameof(CameraSelected));
        };
        // From here on, the view model listens to the inspector, the language, the shortcuts and
        // the theme.
        Inspector.Inspected += RefreshCells;
        Loc.Instance.LanguageChanged += NotifyTexts;
        ShortcutService.Current.Changed += NotifyShortcutTexts;
        AppAppearance.ThemeChanged += OnThemeChanged;
        MarkSizeChips();
        // The project's events are subscribed before the first timeline build that comes later in
        // the constructor.
        Subscribe(Project);
        _playTimer.Tick += (_, _) => AdvancePlayback();
        // At the default 12 fps, the interval is about 83.3 ms.
        _playTimer.Interval = PlayInterval(OutputFps);
        // Saved preferences are applied before autosave starts and before the timeline is built,
        // so both see the restored values.
        ApplySavedPreferences();
        StartAutosave();
        RebuildTimeline();
        Colors.Refresh();
    }

    /// <summary>Contestar todo lo que el usuario ya vio.</summary>
    void NotifyTexts()
    {
        // Cada pastilla guarda su etiqueta para compararla: refrescarla obliga a re-anunciarla.
        foreach (var chip in SizeChips) chip.Refresh();
        // The preset cards and audio rows refresh their own texts for the same reason as the
        // chips.
        foreach (var card in PresetCards) card.Refresh();
        foreach (var row in AudioRows) row.Refresh();
        // The audio inspector is refreshed as well.
        AudioInspector.Refresh();
        // Los letreros llevan "Loc.T" y sólo se leen al pedirlos: se vuelve a anunciar cada uno.
        foreach (var name in new[]
        {
            nameof(ZoomText), nameof(FrameText), nameof(CursorSecondsText),
            nameof(PlayText), nameof(FpsText), nameof(DurationText),
            nameof(PerspectiveName), nameof(PerspectiveOwner), nameof(FrameShort),
            nameof(CursorShort), nameof(AuthorFpsShort), nameof(OutputFpsShort), nameof(LengthNow), nameof(LengthPreview), nameof(LengthWarning),
            nameof(SizeText), nameof(SmoothText), nameof(OpacityText), nameof(RotationText),
            nameof(ScaleText), nameof(ToolTitle), nameof(ShapeName),
            nameof(SidesText), nameof(ToolHint), nameof(LanguageLabel),
            nameof(IsLangAuto), nameof(IsLangEs), nameof(IsLangEn), nameof(ProfileNames), nameof(BrushProfileIndex),
            nameof(DashNames), nameof(BrushDashIndex),
            nameof(MasterRowText), nameof(PlaySpeedTip), nameof(StoryOverflowText), nameof(SketchLabel), nameof(FidelityText),
            nameof(FileName), nameof(FileTip),
        }) OnPropertyChanged(name);
        // The puppeteer may not exist yet, so it is notified only when present.
        _puppeteer?.NotifySelection();
    }

    [RelayCommand]
    private async Task SetLanguageAsync(string code)
    {
        // The language switches at once, and the settings record is then copied with only Language
        // changed and saved.
        Loc.Instance.SetPreference(code);
        await SettingsService.UpdateAsync(c => c with { Language = code });
    }

    /// <summary>Cuadros de arriba / abajo, sólo en los cuadros a la vista.</summary>
    [RelayCommand] void ToggleOnion() => OnionSkin = !OnionSkin;

    /// <summary>Reproducción y wiggle del dibujo bajo el marcador, sobre el lienzo.</summary>
    [RelayCommand] void ToggleMorphPreview() => MorphPreview = !MorphPreview;

    /// <summary>
    /// The rate is clamped to between 1 and 60. At 12 fps a frame lasts about 83.3 ms, 0 fps gives
    /// 1 s, and 120 fps is held to 1/60 s.
    /// </summary>
    static TimeSpan PlayInterval(double fps) =>
        TimeSpan.FromSeconds(1.0 / Math.Clamp(fps, 1, 60));
}
