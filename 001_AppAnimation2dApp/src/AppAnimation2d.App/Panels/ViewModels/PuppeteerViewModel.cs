using System.Collections.ObjectModel;
using System.Numerics;
using Avalonia;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;

namespace AppAnimation2d.App.ViewModels;

/// <summary>The puppet workshop: pose-pad rigs beside the puppet panels.</summary>
public sealed partial class PuppeteerViewModel(MainViewModel main) : ObservableObject
{
    private readonly MainViewModel _main = main;
    private bool _dragging;

    private AnimationProject Project => _main.Project;

    private static readonly (int Columns, int Rows)[] GridSizes =
        [(3, 2), (3, 3), (5, 3), (5, 5)];

    // Slider sizes are point counts: a slider is a single row.
    private static readonly int[] SliderSizes = [2, 3];
    private static readonly int[] TurnSizes = [4, 6, 8, 12, 16];    // views around the turn

    /// <summary>
    /// This is an index into TurnSizes, not a view count: 2 selects 8 views.
    /// </summary>
    private const int DefaultTurnSize = 2;

    public IReadOnlyList<string> KindNames =>
        [Loc.T("pad.kind.gaze"), Loc.T("pad.kind.blink"), Loc.T("pad.kind.free"), Loc.T("pad.kind.turn")];

    public IReadOnlyList<string> SizeNames => NewKind == 1
        ? SliderSizes.Select(n => Loc.F("pad.size.points", n)).ToArray()
        // A turnaround's size is how many of this layer's views it reads across, not a grid.
        : NewKind == 3
            ? TurnSizes.Select(n => Loc.F("pad.size.views", n)).ToArray()
            : GridSizes.Select(s => $"{s.Columns}×{s.Rows}").ToArray();

    /// <summary>Whether the selected pad is a slider.</summary>
    public bool IsSlider => Selected?.Pad.IsSlider == true;

    private const double GridHeight = 210, SliderHeight = 48;

    [RelayCommand]
    private void BlinkHere()
    {
        if (Selected is not { } item) return;
        // Posing lets go of the pad first, as with keying.
        if (IsPosingMode) IsPosingMode = false;
        if (!Project.BlinkAt(item.Id, _main.CurrentFrame))
            _main.ShowNote(Loc.T("pad.note.blinkend"));
    }

    /// <summary>The blink shortcut. Blinks the selected slider — or, with another kind selected,
    /// picks the first slider pad, so the shortcut always does something.</summary>
    public void BlinkFromShortcut()
    {
        // A cyclic slider is passed over here. The fallback searches by kind and takes the first
        // Slider pad in list order.
        if (Selected is not { Pad.IsSlider: true, Pad.IsCyclic: false })
        {
            var blink = Pads.FirstOrDefault(p => p.Pad.Kind == PadKind.Slider);
            if (blink is null)
            {
                _main.ShowNote(Loc.T("pad.note.noblink"));
                return;
            }
            Selected = blink;
        }
        BlinkHere();
    }

    [RelayCommand]
    private void AutoBlink()
    {
        if (Selected is not { } item) return;
        if (IsPosingMode) IsPosingMode = false;

        // The project's playback range is the natural hand for this: its blinks
        // belong to that stretch. Unset, the whole work counts.
        var range = _main.Range;
        // With no range set, blinks cover frames 0 to FrameCount − 1.
        var (first, last) = range.IsSet ? (range.Start, range.End) : (0, Project.FrameCount - 1);

        // The percent controls go in as fractions, so 40 becomes 0.4.
        var options = new BlinkOptions(
            (float)BlinkEvery, (float)BlinkVariation / 100, (float)BlinkDouble / 100, (int)BlinkSeed);
        var added = Project.AutoBlink(item.Id, first, last, options);
        _main.ShowNote(Loc.F("pad.note.autoblink", added));
    }

    // ---- Auto-blink controls ---------------------------------------------
    // Decimal values for the spin-buttons; the commands run straight off them.

    [ObservableProperty]
    private decimal _blinkEvery = 4;        // mean interval between blinks

    [ObservableProperty]
    private decimal _blinkVariation = 40;   // percent jitter around that mean

    [ObservableProperty]
    private decimal _blinkDouble = 15;      // percent chance of a double blink

    [ObservableProperty]
    private decimal _blinkSeed = 1;         // "Again" just steps this and re-rolls

    [RelayCommand]
    private void AutoBlinkAgain()
    {
        // The seed advances, so pressing this again lays a fresh pattern —
        // same tuning, same range, different roll.
        BlinkSeed += 1;
        // The seed already advanced above, so this roll differs from the last one.
        AutoBlink();
    }

    /// <summary>Whether the selected pad swaps any drawings.</summary>
    public bool HasDrawingTargets
    {
        get
        {
            if (Selected is null) return false;
            foreach (var target in Selected.Pad.Targets)
                if (target.Kind == PadTargetKind.Drawing) return true;
            return false;
        }
    }

    public double ThresholdPercent
    {
        // With no pad selected, the threshold shows 50.
        get => (Selected?.Pad.DrawingThreshold ?? 0.5f) * 100;
        set
        {
            if (Selected is { } item) Project.SetPadDrawingThreshold(item.Id, (float)(value / 100));
        }
    }

    /// <summary>A sprite is its own stretch of art — there are no alternates to swap to, and
    /// the explanation is the thing to say, not a list to offer.</summary>
    public bool CanPickDrawing => IsPosingMode && !_main.ActiveLayer.IsRaster
        && Project.PadAlternatesOf(_main.ActiveLayer).Count > 1;
    public string DrawingLayerLabel => Loc.F("pad.drawing.layer", _main.ActiveLayer.Name);

    private IReadOnlyList<string> _drawingChoices = [];
    public IReadOnlyList<string> DrawingChoices => _drawingChoices;

    private List<string> BuildDrawingChoices()
    {
        var list = new List<string> { Loc.T("pad.drawing.none") };
        // "None" is always entry 0, even when no drawing can be picked.
        if (!CanPickDrawing) return list;
        var alternates = Project.PadAlternatesOf(_main.ActiveLayer);
        for (int i = 0; i < alternates.Count; i++)
            list.Add(DrawingLabel.WithFrame(alternates[i], i,
                "pad.drawing.choice", "pad.drawing.unused"));
        return list;
    }

    public int DrawingChoice
    {
        get
        {
            // Entry 0 of the list is "none", so the cell's drawing index is shifted by one: -1
            // reads as 0, alternate 0 reads as 1.
            if (_swapping) return -1;
            if (Selected is not { } item || !IsPosingMode) return 0;
            return Project.PadCellDrawing(item.Id, Project.PosingCell, _main.ActiveLayer) + 1;
        }
        set
        {
            // -1 arrives while a list is being swapped and is ignored. A value equal to the
            // current pick is also ignored, so re-announcing it writes nothing.
            if (Selected is not { } item || !IsPosingMode || value < 0 || value == DrawingChoice) return;
            // The layer becomes a drawing target before the cell's drawing is set.
            Project.AddPadDrawingTarget(item.Id, _main.ActiveLayer.Node);
            // value − 1 turns "none" back into -1.
            Project.SetPadCellDrawing(item.Id, Project.PosingCell, _main.ActiveLayer.Node, value - 1);
        }
    }

    private void NotifyDrawing()
    {
        // NotifyTurn runs first, so the depth list is swapped before the drawing list.
        NotifyTurn();
        OnPropertyChanged(nameof(IsSlider));
        OnPropertyChanged(nameof(HasDrawingTargets));
        OnPropertyChanged(nameof(ThresholdPercent));
        OnPropertyChanged(nameof(CanPickDrawing));
        OnPropertyChanged(nameof(DrawingLayerLabel));
        // The drawings to swap to, and the current cell's pick among them.
        Swap(ref _drawingChoices, BuildDrawingChoices(), nameof(DrawingChoices), nameof(DrawingChoice));
    }

    // What the next pad points at.
    private IReadOnlyList<NodeId> NewTargets()
    {
        var picked = _main.Inspector.Node;
        // A picked controller or rigged layer is the root; otherwise the active
        // layer's pad root is.
        var of = !picked.IsNone && (Project.IsController(picked)
            || Project.FindLayer(picked) is { HasRig: true })
            ? picked
            : Project.PadRootFor(_main.ActiveLayer);
        return of.IsNone ? [] : Project.PadTargetsUnder(of);
    }

    /// <summary>The inspector's pick changed, so what CreatePad would point at did too.</summary>
    public void NotifySelection() => OnPropertyChanged(nameof(TargetSummary));

    public string TargetSummary
    {
        get
        {
            var nodes = NewTargets();
            return nodes.Count == 0
                ? Loc.T("pad.targets.none")
                : Loc.F("pad.targets.some", NodeNames.Of(Project, nodes[0]), nodes.Count);
        }
    }

    [RelayCommand]
    private void CreatePad()
    {
        var targets = NewTargets();
        if (targets.Count == 0)
        {
            _main.ShowNote(Loc.T("pad.targets.none"));
            return;
        }

        // NewKind indexes KindNames, SizeNames and this switch in the same order: 0 gaze, 1
        // slider, 2 free, 3 turn.
        var kind = NewKind switch { 1 => PadKind.Slider, 2 => PadKind.Free, 3 => PadKind.Turn, _ => PadKind.Gaze };
        var (columns, rows) = kind switch
        {
            PadKind.Slider => (SliderSizes[Clamp(NewSize, SliderSizes.Length)], 1),
            PadKind.Turn => (TurnSizes[Clamp(NewSize, TurnSizes.Length)], 1),
            _ => GridSizes[Clamp(NewSize, GridSizes.Length)]
        };
        // The number counts pads of the same kind already in the project. With two sliders
        // present, the new one is numbered 3.
        var name = $"{KindNames[NewKind]} {Project.Pads.Count(p => p.Kind == kind) + 1}";
        var pad = Project.AddPad(name, kind, columns, rows, targets);
        Refresh();
        SelectPad(pad.Id);
        _main.ShowNote(Loc.F("pad.note.created", name, targets.Count));
    }

    /// <summary>
    /// Any index outside 0..count−1, including -1 from a cleared box, falls to the last size rather
    /// than the nearest. For example, -1 on GridSizes gives 5×5.
    /// </summary>
    private static int Clamp(int index, int count) => index < 0 || index >= count ? count - 1 : index;

    [ObservableProperty]
    private int _newKind;

    [ObservableProperty]
    private int _newSize = 1;

    // The Size list follows the chosen kind, so its pick resets to that kind's default
    // (after the new list is announced: a new list clears the box's pick).
    partial void OnNewKindChanged(int value)
    {
        OnPropertyChanged(nameof(SizeNames));
        // The defaults are: slider index 1 → 3 points, turn index 2 → 8 views, other kinds index 1
        // → 3×3.
        NewSize = value switch
        {
            1 => SliderSizes.Length - 1,
            3 => DefaultTurnSize,
            _ => 1
        };
    }

    public ObservableCollection<PuppeteerPadItem> Pads { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection),
        nameof(Columns), nameof(Rows), nameof(PadHeight), nameof(SelectedName), nameof(IsSmooth),
        nameof(IsOnCanvas), nameof(CanvasPadWidth), nameof(CanvasPadHeight))]
    private PuppeteerPadItem? _selected;

    [ObservableProperty] private Point _value;
    [ObservableProperty] private bool[]? _posed;
    [ObservableProperty] private bool _hasKey;
    [ObservableProperty] private bool _keyOnRelease = true;

    /// <summary>Whether the pose puppet appears on the canvas to be dragged.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOnCanvas))]
    private bool _showOnCanvas = true;

    private const double CanvasPadSide = 132;
    private const double CanvasSliderWidth = 168;

    public bool IsOnCanvas => ShowOnCanvas && HasSelection;

    /// <summary>Sliders keep their ribbon proportions; grids stay square.</summary>
    public double CanvasPadWidth => Selected?.Pad is { IsSlider: true } slider && !slider.IsCyclic
        ? CanvasSliderWidth
        : CanvasPadSide;

    /// <summary>
    /// A cyclic slider is drawn square, like a grid.
    /// </summary>
    public double CanvasPadHeight => Selected?.Pad is { IsSlider: true } slider && !slider.IsCyclic
        ? SliderHeight
        : CanvasPadSide;

    public bool HasPads => Pads.Count > 0;
    public bool HasSelection => Selected is not null;
    public int Columns => Selected?.Pad.Columns ?? 3;
    public int Rows => Selected?.Pad.Rows ?? 3;
    public double PadHeight => Selected?.Pad is { IsSlider: true } slider && !slider.IsCyclic ? SliderHeight : GridHeight;
    public string SelectedName { get => Selected?.Name ?? ""; set => RenameSelected(value); }

    /// <summary>Smooth interpolation between keys; off, the pad steps from key to key.</summary>
    public bool IsSmooth
    {
        // True when nothing is selected, since only an explicit Step turns it off.
        get => Selected is not { Pad.Interpolation: PadInterpolation.Step };
        set
        {
            if (Selected is not { } item) return;
            Project.SetPadInterpolation(item.Id, value ? PadInterpolation.Smooth : PadInterpolation.Step);
        }
    }

    /// <summary>Re-read the pads (after the project is replaced by Undo or load).</summary>
    public void Refresh()
    {
        // The selection is kept by id because the items are rebuilt. If its pad is gone, the first
        // pad is taken, or none when the list is empty.
        var keep = Selected?.Id;
        Pads.Clear();
        foreach (var pad in Project.Pads) Pads.Add(new PuppeteerPadItem(pad));
        Selected = Pads.FirstOrDefault(p => p.Id == keep) ?? Pads.FirstOrDefault();
        OnPropertyChanged(nameof(HasPads));
        Sync();
    }

    public void SelectPad(int id)
    {
        var item = Pads.FirstOrDefault(p => p.Id == id);
        if (item is not null) Selected = item;
    }

    /// <summary>Pull the puppet toward the current frame and refresh the knob's display.</summary>
    public void Sync()
    {
        // The Contains check skips a selection whose pad no longer belongs to the project. That
        // happens after the project is replaced and before Refresh rebuilds the items.
        if (_main.Project is null || Selected is not { Pad: { } pad } || !Project.Pads.Contains(pad)) return;

        // While dragging, the knob stays where the pointer put it. Writing it from the track would
        // snap it back mid-drag.
        if (!_dragging) Value = ToPoint(pad.ValueAt(_main.CurrentFrame));

        var posed = new bool[pad.CellCount];
        for (int i = 0; i < posed.Length; i++) posed[i] = pad.IsPosed(i);
        Posed = posed;

        // HasKey is true only on a frame that holds a key, not on frames between keys.
        HasKey = pad.Track.KeyAt(_main.CurrentFrame) is not null;
        Selected.Refresh();
        OnPropertyChanged(nameof(IsSmooth));
        OnPropertyChanged(nameof(FollowsCamera));
        NotifyPosing();
    }

    /// <summary>Drop any scrub that was left hanging, then follow the frame.</summary>
    public void OnFrameChanged()
    {
        // While dragging, the scrub being made is left alone. Otherwise every pad's preview except
        // the posed pad's is dropped, so a scrub left from an interrupted drag stops overriding
        // the track.
        if (_dragging || _main.Project is null) return;
        foreach (var pad in Project.Pads)
            if (pad.Preview is not null && pad.Id != Project.PosingPadId)
                Project.SetPadPreview(pad.Id, null);
        Sync();
    }

    public void BeginDrag() => _dragging = true;

    /// <summary>The user moved the knob: scrub the puppet now, record on release.</summary>
    public void Drag(Point value)
    {
        if (Selected is not { } item) return;
        Project.SetPadPreview(item.Id, ToVector(value));
    }

    public void EndDrag()
    {
        // Cleared before keying, so later syncs may write the knob from the track again.
        _dragging = false;
        if (KeyOnRelease) Key();
        else Sync();
    }

    [RelayCommand]
    private void Key()
    {
        if (Selected is not { } item) return;
        if (IsPosingMode) IsPosingMode = false;
        Project.SetPadKey(item.Id, _main.CurrentFrame, ToVector(Value), nearestTurn: true);
        // The preview is cleared only after the key is written, so the pad then shows the keyed
        // value rather than the scrub.
        Project.SetPadPreview(item.Id, null);
    }

    [RelayCommand]
    private void RemoveKey()
    {
        if (Selected is not { } item) return;
        Project.RemovePadKey(item.Id, _main.CurrentFrame);
    }

    [RelayCommand]
    private void ClearKeys()
    {
        if (Selected is not { } item) return;
        Project.ClearPadKeys(item.Id);
    }

    [RelayCommand]
    private void DeletePad()
    {
        if (Selected is not { } item) return;
        Project.RemovePad(item.Id);
    }

    private static Point ToPoint(Vector2 v) => new(v.X, v.Y);
    private static Vector2 ToVector(Point p) => new((float)p.X, (float)p.Y);

    // ---- Posing a cell ---------------------------------------------------

    public bool IsPosingMode
    {
        get => Selected is { } item && Project.IsPosing && Project.PosingPadId == item.Id;
        set
        {
            if (Selected is not { } item || value == IsPosingMode) return;
            // Posing starts on the cell nearest the knob.
            if (value) Project.BeginPosing(item.Id, NearestCell(item));
            else Project.EndPosing();
            NotifyPosing();
        }
    }

    /// <summary>
    /// This is -1 when not posing. Cells count row by row, so with 5 columns, cell 7 shows in the
    /// banner as column 3, row 2.
    /// </summary>
    public int PosingCell => IsPosingMode ? Project.PosingCell : -1;

    /// <summary>What the canvas's banner says while a cell is posed: the view of a turn, else its column and row.</summary>
    public string PosingBanner => !IsPosingMode || Selected?.Pad is not { } pad ? ""
        : pad.IsCyclic ? Loc.F("pad.posing.view", pad.Name, TurnViewNames.Of(PosingCell, pad.Columns))
        : Loc.F("pad.posing.banner", pad.Name, PosingCell % pad.Columns + 1, PosingCell / pad.Columns + 1);

    // ---- Cell copy -------------------------------------------------------

    private int _copiedCell = -1;
    /// <summary>
    /// Pasting onto the cell it came from is not offered.
    /// </summary>
    public bool CanPaste => IsPosingMode && _copiedCell >= 0 && _copiedCell != Project.PosingCell;

    /// <summary>The grid was clicked: make that cell the one being posed.</summary>
    public void PickCell(int cell)
    {
        if (Selected is { } item && Project.BeginPosing(item.Id, cell)) NotifyPosing();
    }

    private void NotifyPosing()
    {
        OnPropertyChanged(nameof(IsPosingMode));
        OnPropertyChanged(nameof(PosingCell));
        OnPropertyChanged(nameof(PosingBanner));
        OnPropertyChanged(nameof(CanPaste));
        NotifyDrawing(); // the pick follows the cell
    }

    private int NearestCell(PuppeteerPadItem item)
    {
        var pad = item.Pad;
        // A turnaround reads only X, as a position around the wheel.
        if (pad.IsCyclic)
            return TurnViewNames.Nearest(Value.X, pad.Columns);
        // The knob's 0–1 span is spread over column indexes 0..Columns−1 and rounded. With 5
        // columns, X = 0.6 gives 2.4, so column 2. Clamping keeps a knob past the edge on the
        // grid.
        var column = (int)Math.Round(Value.X * (pad.Columns - 1));
        var row = (int)Math.Round(Value.Y * (pad.Rows - 1));
        return pad.CellAt(Math.Clamp(column, 0, pad.Columns - 1), Math.Clamp(row, 0, pad.Rows - 1));
    }

    // ---- Cell editing ----------------------------------------------------

    [RelayCommand]
    private void MirrorLeftToRight() => Mirror(true);
    [RelayCommand]
    private void MirrorRightToLeft() => Mirror(false);

    private void Mirror(bool leftToRight)
    {
        if (Selected is not { } item) return;
        if (Project.MirrorPad(item.Id, leftToRight)) _main.ShowNote(Loc.T("pad.note.mirrored"));
    }

    [RelayCommand]
    private void FillPoints()
    {
        if (Selected is not { } item) return;
        var filled = Project.FillPad(item.Id);
        _main.ShowNote(filled > 0 ? Loc.F("pad.note.filled", filled) : Loc.T("pad.note.nofill"));
    }

    [RelayCommand]
    private void CopyCell()
    {
        if (!IsPosingMode) return;
        _copiedCell = Project.PosingCell;
        // _copiedCell is not observable, so CanPaste is announced by hand.
        OnPropertyChanged(nameof(CanPaste));
    }

    [RelayCommand]
    private void PasteCell()
    {
        if (!CanPaste) return;
        if (Selected is { } item) Project.CopyPadCell(item.Id, _copiedCell, Project.PosingCell);
    }

    [RelayCommand]
    private void ResetCell()
    {
        if (!IsPosingMode) return;
        if (Selected is { } item) Project.ResetPadCell(item.Id, Project.PosingCell);
    }

    // ---- Turning ---------------------------------------------------------

    public bool IsCyclic => Selected?.Pad.IsCyclic ?? false;

    /// <summary>Whether the selected turnaround follows the camera.</summary>
    public bool FollowsCamera
    {
        get => Selected?.Pad.FollowsCamera ?? false;
        set { if (Selected is { } item) Project.SetPadFollowsCamera(item.Pad.Id, value); }
    }

    /// <summary>A straight pad: grid or slider, not a turnaround.</summary>
    public bool IsFlat => HasSelection && !IsCyclic;

    /// <summary>A straight slider only, not a turnaround.</summary>
    public bool IsBlinkSlider => IsSlider && !IsCyclic;

    public string MirrorForwardLabel => Loc.T(IsCyclic ? "turn.mirror.right" : "pad.mirror.ltr");
    public string MirrorBackLabel => Loc.T(IsCyclic ? "turn.mirror.left" : "pad.mirror.rtl");
    public string MirrorForwardTip => Loc.T(IsCyclic ? "tip.turn.mirror.right" : "tip.pad.mirror.ltr");
    public string MirrorBackTip => Loc.T(IsCyclic ? "tip.turn.mirror.left" : "tip.pad.mirror.rtl");

    public IReadOnlyList<string> TurnDirections =>
        [Loc.T("turn.direction.right"), Loc.T("turn.direction.left")];

    [ObservableProperty]
    private decimal _turnSeconds = 2;

    [ObservableProperty]
    private int _turnDirection; // 0 = right, 1 = left

    /// <summary>Lay a whole turn down as keys from the current frame, over TurnSeconds.</summary>
    [RelayCommand]
    private void TurnAround()
    {
        // As with keying, posing lets go of the pad first.
        if (Selected is not { } item) return;
        if (IsPosingMode) IsPosingMode = false;

        // At least one frame is used. 2 seconds at 24 fps gives 48 frames, and 0 seconds still
        // gives 1.
        var frames = Math.Max(1, (int)Math.Round((double)TurnSeconds * Project.AuthorFps));
        if (!Project.TurnAround(item.Id, _main.CurrentFrame, frames, TurnDirection == 0))
            _main.ShowNote(Loc.T("turn.note.nofit"));
    }

    /// <summary>Ease the steps of the turn already keyed.</summary>
    [RelayCommand]
    private void SmoothTurn()
    {
        if (Selected is not { } item) return;
        if (IsPosingMode) IsPosingMode = false;

        var eased = Project.SmoothTurn(item.Id);
        _main.ShowNote(eased > 0 ? Loc.F("turn.note.smoothed", eased) : Loc.T("turn.note.nosmooth"));
        Sync(); // the knob learns where the head stands now
    }

    // ---- Cell look -------------------------------------------------------

    /// <summary>The active layer's opacity in the posed cell; full when not posing.</summary>
    public double CellOpacityPercent
    {
        get => Selected is { } item && IsPosingMode
            ? Project.PadCellOpacity(item.Id, Project.PosingCell, _main.ActiveLayer.Node) * 100
            : 100;
        set
        {
            if (Selected is { } item && IsPosingMode)
                Project.SetPadCellOpacity(item.Id, Project.PosingCell, _main.ActiveLayer.Node,
                    (float)(value / 100));
        }
    }

    public string LookLayerLabel => Loc.F("turn.look.layer", _main.ActiveLayer.Name);

    /// <summary>While a box's list is swapped its pick reads -1: a new list clears the box, and its binding would not
    /// send the same pick again, so it is let go first and announced after.</summary>
    private bool _swapping;

    private IReadOnlyList<string> _depthChoices = [];
    public IReadOnlyList<string> DepthChoices => _depthChoices;

    private List<string> BuildDepthChoices()
    {
        var list = new List<string> { Loc.T("turn.depth.none") };
        // The overlays, by name: "in front of Arms" reads where "forward" never did.
        foreach (var layer in Project.Layers)
            if (layer != _main.ActiveLayer)
            {
                list.Add(Loc.F("turn.depth.front", layer.Name));
                list.Add(Loc.F("turn.depth.behind", layer.Name));
            }
        return list;
    }

    public int DepthChoice
    {
        get
        {
            if (_swapping) return -1;
            if (!IsPosingMode || Selected is not { } item) return 0;
            return ChoiceForDepth(Project.PadCellDepth(item.Id, Project.PosingCell, _main.ActiveLayer.Node));
        }
        set
        {
            if (!IsPosingMode || Selected is not { } item || value < 0 || value == DepthChoice) return;
            Project.SetPadCellDepth(item.Id, Project.PosingCell, _main.ActiveLayer.Node, DepthForChoice(value));
        }
    }

    // Choice 0 writes 0. Otherwise the overlay's own layer index steps 0.5 ahead
    // or behind, taken relative to the active layer.
    private float DepthForChoice(int choice)
    {
        // Choices come in pairs, one pair for each other layer: the odd choice is in front, the
        // even one behind. With layers A, B, C and B active (index 1), the others are [0, 2].
        // Choice 1 gives 0 + 0.5 − 1 = −0.5, choice 2 gives −1.5, choice 3 gives 1.5 and choice 4
        // gives 0.5.
        if (choice == 0) return 0f;
        var others = OtherLayerIndexes();
        var index = others[(choice - 1) / 2];
        var ahead = (choice - 1) % 2 == 0;
        // An overlay result is a whole number plus or minus 0.5, so it never equals 0 and never
        // collides with "none".
        return index + (ahead ? 0.5f : -0.5f) - IndexOfActive();
    }

    // What a cell's depth reads back as here: the first overlay choice whose
    // offset that is, or none when no choice matches.
    private int ChoiceForDepth(float depth)
    {
        // Depths are compared with a 0.001 tolerance so float rounding still finds the choice. The
        // offsets are recomputed from the present layer order on every read.
        if (depth == 0f) return 0;
        var others = OtherLayerIndexes();
        for (int i = 0; i < others.Count; i++)
        {
            if (MathF.Abs(DepthForChoice(1 + i * 2) - depth) < 0.001f) return 1 + i * 2;
            if (MathF.Abs(DepthForChoice(2 + i * 2) - depth) < 0.001f) return 2 + i * 2;
        }
        return 0;
    }

    private List<int> OtherLayerIndexes()
    {
        var indexes = new List<int>();
        for (int i = 0; i < Project.Layers.Count; i++)
            if (Project.Layers[i] != _main.ActiveLayer) indexes.Add(i);
        return indexes;
    }

    private int IndexOfActive()
    {
        for (int i = 0; i < Project.Layers.Count; i++)
            if (Project.Layers[i] == _main.ActiveLayer) return i;
        // When the active layer is not in the list, offsets are taken from index 0.
        return 0;
    }

    private void NotifyTurn()
    {
        OnPropertyChanged(nameof(IsCyclic));
        OnPropertyChanged(nameof(IsFlat));
        OnPropertyChanged(nameof(IsBlinkSlider));
        OnPropertyChanged(nameof(MirrorForwardLabel));
        OnPropertyChanged(nameof(MirrorBackLabel));
        OnPropertyChanged(nameof(MirrorForwardTip));
        OnPropertyChanged(nameof(MirrorBackTip));
        OnPropertyChanged(nameof(WheelLabel));
        OnPropertyChanged(nameof(CellOpacityPercent));
        OnPropertyChanged(nameof(LookLayerLabel));
        Swap(ref _depthChoices, BuildDepthChoices(), nameof(DepthChoices), nameof(DepthChoice));
    }

    /// <summary>Takes a box's new list when its words changed, then announces the box's pick.</summary>
    private void Swap(ref IReadOnlyList<string> list, List<string> choices, string listName, string pickName)
    {
        // The list is replaced only when its words differ. Otherwise only the pick is
        // re-announced, so an unchanged box keeps its selection.
        if (!list.SequenceEqual(choices))
        {
            // The order matters. The pick is first announced as -1 while the old list is still
            // bound. Then the list is replaced and announced. Finally _swapping drops and the real
            // pick is announced, which the binding now takes as a change. Without the -1 step, a
            // pick equal to the old one would not be sent again after the new list cleared the
            // box.
            _swapping = true;
            OnPropertyChanged(pickName);
            list = choices;
            OnPropertyChanged(listName);
            _swapping = false;
        }
        OnPropertyChanged(pickName);
    }

    /// <summary>Name of the cell the knob is on, for a turning pad.</summary>
    public string WheelLabel
    {
        get
        {
            if (Selected?.Pad is not { IsCyclic: true }) return "";
            // While posing, the posed cell names the view; otherwise the view nearest the knob
            // does.
            var view = PosingCell >= 0 ? PosingCell : TurnViewNames.Nearest(Value.X, Selected.Pad.Columns);
            return TurnViewNames.Of(view, Selected.Pad.Columns);
        }
    }

    partial void OnValueChanged(Point value) => OnPropertyChanged(nameof(WheelLabel));

    partial void OnSelectedChanged(PuppeteerPadItem? value)
    {
        // Posing belongs to one pad, so picking another pad ends the pose before syncing.
        if (Project.IsPosing && Project.PosingPadId != value?.Id) Project.EndPosing();
        Sync();
        _main.RefreshTimelineCells();
    }

    private void RenameSelected(string value)
    {
        // Blank names are ignored; others are stored trimmed.
        if (Selected is not { } item || string.IsNullOrWhiteSpace(value)) return;
        Project.RenamePad(item.Id, value.Trim());
        item.Refresh();
    }
}
