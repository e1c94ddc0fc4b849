using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Import;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>Shell view model: document state, the active tool and editing commands.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>Output frame rate picked from the menu, as a whole number of frames per second.</summary>
    [RelayCommand]
    private void SetOutputFps(string fps)
    {
        // NumberStyles.None accepts digits only, so "-12" and " 24" are rejected. Unparsable text
        // leaves OutputFps unchanged.
        if (int.TryParse(fps, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            OutputFps = value;
        }
    }

    // ---- timeline layout and selection -------------------------------------

    /// <summary>Raised when the timeline cells changed; the code-behind subscribes to it
    /// to lay them out again.</summary>
    public event Action? CellsRefreshed;

    /// <summary>One frame column's width: the user's setting, never clamped.</summary>
    public double CellWidth => Look.FrameWidth;

    /// <summary>One layer row's height: the user's setting, never clamped.</summary>
    public double RowHeight => Look.RowHeight;

    /// <summary>Height of the header strip above the rows: fixed, so vertical zoom only
    /// ever changes the row height and the geometry stays self-consistent.</summary>
    public double HeaderHeight => 26;

    private void ApplyLookToRows()
    {
        foreach (var row in Rows)
        {
            // Rows take the height from Look. Nothing here limits it.
            row.Height = RowHeight;
        }

        // Narrow columns cannot keep a number each without overlapping, so numbering adapts
        // through the same major-frame interval the ruler uses.
        var showEvery = CellWidth >= 20 ? 1 : CellWidth >= 14 ? 2 : Look.MajorEvery;
        foreach (var header in FrameHeaders)
        {
            header.Width = CellWidth;
            // Frame number 1 is always labelled, so the ruler opens with a number. With showEvery
            // 2 the labels read 1, 2, 4, 6 and so on.
            header.ShowNumber = header.Number == 1 || header.Number % showEvery == 0;
        }
    }

    /// <summary>Place the playhead column and its centre line at the current frame.</summary>
    private void PlacePlayhead()
    {
        PlayheadColumn = new Thickness(CurrentFrame * CellWidth, 0, 0, 0);
        // The line sits one pixel left of the column centre. Example: frame 3 with 20 px columns
        // puts it at 60 + 10 - 1 = 69.
        PlayheadLine = new Thickness((CurrentFrame * CellWidth) + (CellWidth / 2) - 1, 0, 0, 0);
    }

    /// <summary>The frame column width as the slider sees it: the committed look, no clamp,
    /// so a value typed from elsewhere still shows. Whole pixels, because an animated column
    /// is a sub-pixel wide rectangle that anti-aliasing smears into grey.</summary>
    public double FrameWidthSlider
    {
        get => Look.FrameWidth;
        // Rounding happens before Normalized. Example: 13.6 becomes 14.
        set => Look = (Look with { FrameWidth = Math.Round(value) }).Normalized();
    }

    /// <summary>The row height as the slider sees it: the committed look, no clamp.</summary>
    public double RowHeightSlider
    {
        get => Look.RowHeight;
        set => Look = (Look with { RowHeight = Math.Round(value) }).Normalized();
    }

    /// <summary>Frames between ruler marks (the division selector).</summary>
    public int MajorEvery
    {
        get => Look.MajorEvery;
        set => Look = (Look with { MajorEvery = value }).Normalized();
    }

    /// <summary>Cel rendering index: Square or Mark.</summary>
    public int CelStyleIndex
    {
        get => (int)Look.Style;
        set => Look = (Look with { Style = (TimelineCelStyle)value }).Normalized();
    }

    /// <summary>Drawing cels take their layer's hue. Off paints the single cel colour.</summary>
    public bool UseLayerColors
    {
        get => Look.LayerColors;
        set => Look = Look with { LayerColors = value };
    }

    /// <summary>Number each distinct drawing on its cel.</summary>
    public bool ShowDrawingNumbers
    {
        get => Look.DrawingNumbers;
        set => Look = Look with { DrawingNumbers = value };
    }

    /// <summary>The palette shown by the command. Fixed, so no layer can clash with the cel
    /// colours next to it.</summary>
    public static IReadOnlyList<uint> CelColors { get; } =
    [
        0xFF3FCBCB, 0xFF5BC0F8, 0xFF5B86E5, 0xFF7C6CF6, 0xFFB06CF6, 0xFFE078C0,
        0xFFE66772, 0xFFF6955B, 0xFFF6C35B, 0xFFA7C957, 0xFF6FBF73, 0xFF2FA98B,
    ];

    [RelayCommand]
    private void SetCelColor(string argb)
    {
        // HexNumber takes bare digits such as "FF3FCBCB"; a "0x" prefix fails. A failed parse
        // leaves the look unchanged.
        if (uint.TryParse(argb, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
        {
            Look = (Look with { CelColor = value }).Normalized();
        }
    }

    /// <summary>Back to the default timeline look.</summary>
    [RelayCommand]
    private void ResetTimelineLook()
    {
        Look = new TimelineLook();
    }

    /// <summary>Ctrl+wheel zoom: a column for horizontal, a row for vertical, two px a notch.</summary>
    public void ZoomTimeline(double steps, bool vertical)
    {
        if (vertical)
        {
            // Each notch is 2 px, so three notches up add 6 px and negative steps shrink. The
            // result goes through the slider setter, which rounds and normalises.
            RowHeightSlider = RowHeight + (steps * 2);
        }
        else
        {
            FrameWidthSlider = CellWidth + (steps * 2);
        }
    }

    // ---- selection ----------------------------------------------------------

    /// <summary>Extend the toggle selection to every row between the last plain click
    /// and the clicked row (structure rows take no part in it). An empty anchor behaves
    /// like a plain click.</summary>
    public void UpdateSelect(int frame, LayerRowViewModel? row)
    {
        // The row range is only extended when both ends are layer-kind rows. With no anchor, only
        // the frame range moves.
        if (row is not null && _rowAnchor is { } anchor
            && !anchor.IsStructureRow && !row.IsStructureRow)
        {
            SelectRowsBetween(anchor, row);
        }

        UpdateSelect(frame);
    }

    private void SelectRowsBetween(LayerRowViewModel anchor, LayerRowViewModel row)
    {
        var rows = Rows.ToList();
        var from = Math.Min(rows.IndexOf(anchor), rows.IndexOf(row));
        var to = Math.Max(rows.IndexOf(anchor), rows.IndexOf(row));
        // IndexOf returns -1 for a row no longer in Rows, which makes from negative and leaves the
        // layer selection as it was.
        if (from < 0)
        {
            return; // the anchored row is gone (layer deleted): plain selection
        }

        // The extras are rebuilt from scratch each move, so dragging back shrinks the set. The
        // active layer is left out of the extras.
        _extraLayers.Clear();
        for (var i = from; i <= to; i++)
        {
            if (Rows[i] is { IsStructureRow: false } candidate && candidate.Layer != ActiveLayer)
            {
                _extraLayers.Add(candidate.Layer!);
            }
        }

        NotifyLayerSelection();
    }

    /// <summary>Make the given layers the selection, the first one active.</summary>
    private void SelectLayers(IReadOnlyList<Layer> layers)
    {
        // An empty list leaves the selection as it was.
        if (layers.Count == 0)
        {
            return;
        }

        ActiveLayer = layers[0];
        _extraLayers.Clear();
        foreach (var layer in layers.Skip(1))
        {
            _extraLayers.Add(layer);
        }

        NotifyLayerSelection();
    }

    /// <summary>Whether the cell of the given row at the given frame lies in the selection.</summary>
    public bool IsCellSelected(LayerRowViewModel row, int frame) =>
        !row.IsStructureRow
        && frame >= SelectionStart && frame <= SelectionEnd
        && (row.Layer == ActiveLayer || IsExtraSelected(row.Layer))
        && (row.IsLayerRow || Inspector.Node == row.Node);

    // ---- frame range edits ---------------------------------------------------------------

    /// <summary>The layers a paste lands on: from the topmost selected layer downwards in
    /// row order, as many as the block needs, clamped at the stack's end.</summary>
    private List<Layer> PasteTargets(int count)
    {
        var order = Rows.Where(r => r.IsLayerRow).Select(r => r.Layer!).ToList();
        var first = SelectedLayers()
            .Select(l => order.IndexOf(l)).Where(i => i >= 0)
            .DefaultIfEmpty(order.IndexOf(ActiveLayer)).Min();
        // At least one row is always returned, and the block stops at the last row. Example: five
        // rows, the top selection at index 2 and count 4 gives only rows 2 to 4.
        return order.Skip(Math.Max(0, first)).Take(Math.Max(1, count)).ToList();
    }

    /// <summary>Shift the selected cels of the editable layers by the given number of frames;
    /// the selection and the current frame follow the move.</summary>
    public void MoveSelection(int delta)
    {
        // A zero move, or no editable target, does nothing.
        if (delta != 0 && EditableTargets() is { Count: > 0 } targets)
        {
            var start = SelectionStart;
            var end = SelectionEnd;
            // If the move would leave the timeline, nothing moves and the selection stays.
            if (!TimelineEdit.Move(Project, OrderedForTimeline(targets), start, end, delta))
            {
                ShowNote(Loc.T("cels.note.edge"));
                return;
            }

            _selectionAnchor = start + delta;
            SetSelection(start + delta, end + delta);
            // The head moves with the cels but is kept within the frames.
            CurrentFrame = Math.Clamp(CurrentFrame + delta, 0, Project.FrameCount - 1);
        }
    }

    /// <summary>The given layers in their timeline row order.</summary>
    private List<Layer> OrderedForTimeline(IEnumerable<Layer> layers)
    {
        var order = Rows.Where(r => r.IsLayerRow).Select(r => r.Layer!).ToList();
        // A layer with no row has index -1 and sorts first.
        return layers.OrderBy(order.IndexOf).ToList();
    }

    /// <summary>Whether any selected layer has a drawing in the selected frame range.</summary>
    public bool SelectionHasDrawing()
    {
        if (RangeHasDrawing(ActiveLayer))
        {
            return true;
        }

        foreach (var layer in _extraLayers)
        {
            if (RangeHasDrawing(layer))
            {
                return true;
            }
        }

        return false;
    }

    private bool RangeHasDrawing(Layer layer)
    {
        // Both selection ends count.
        for (var frame = SelectionStart; frame <= SelectionEnd; frame++)
        {
            if (layer.HasDrawing(frame))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Tell the code-behind the cells changed.</summary>
    private void NotifyCellsRefreshed() => CellsRefreshed?.Invoke();

    /// <summary>Hand the keyboard to the canvas (after a canvas menu action, so the
    /// shortcuts keep working without a click back on the drawing).</summary>
    public event Action? CanvasFocusRequested;

    /// <summary>Ask the view to give the keyboard to the canvas.</summary>
    public void FocusCanvas() => CanvasFocusRequested?.Invoke();

    /// <summary>The fixed basic colour row.</summary>
    public static IReadOnlyList<Swatch> BasicSwatches { get; } =
    [
        new Swatch(Avalonia.Media.Colors.White, new SolidColorBrush(Avalonia.Media.Colors.White), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Silver, new SolidColorBrush(Avalonia.Media.Colors.Silver), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Gray, new SolidColorBrush(Avalonia.Media.Colors.Gray), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Black, new SolidColorBrush(Avalonia.Media.Colors.Black), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Brown, new SolidColorBrush(Avalonia.Media.Colors.Brown), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Maroon, new SolidColorBrush(Avalonia.Media.Colors.Maroon), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.OrangeRed, new SolidColorBrush(Avalonia.Media.Colors.OrangeRed), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Orange, new SolidColorBrush(Avalonia.Media.Colors.Orange), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Gold, new SolidColorBrush(Avalonia.Media.Colors.Gold), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.YellowGreen, new SolidColorBrush(Avalonia.Media.Colors.YellowGreen), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Green, new SolidColorBrush(Avalonia.Media.Colors.Green), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.DarkSlateGray, new SolidColorBrush(Avalonia.Media.Colors.DarkSlateGray), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Cyan, new SolidColorBrush(Avalonia.Media.Colors.Cyan), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.DodgerBlue, new SolidColorBrush(Avalonia.Media.Colors.DodgerBlue), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Blue, new SolidColorBrush(Avalonia.Media.Colors.Blue), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.DarkBlue, new SolidColorBrush(Avalonia.Media.Colors.DarkBlue), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Purple, new SolidColorBrush(Avalonia.Media.Colors.Purple), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Violet, new SolidColorBrush(Avalonia.Media.Colors.Violet), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Magenta, new SolidColorBrush(Avalonia.Media.Colors.Magenta), SwatchSource.BasicPalette),
        new Swatch(Avalonia.Media.Colors.Crimson, new SolidColorBrush(Avalonia.Media.Colors.Crimson), SwatchSource.BasicPalette),
    ];

    /// <summary>A loose swatch for any colour outside the fixed rows. Loose swatches carry
    /// no palette id.</summary>
    public static Swatch LooseSwatch(uint argb)
    {
        var color = Color.FromUInt32(argb);
        return new Swatch(color, new SolidColorBrush(color), 0);
    }

    /// <summary>The swatch the line side follows; empty before any pick.</summary>
    public Color? StrokeOverride => StrokeSwatch?.Color;

    public Color? FillOverride => FillSwatch?.Color;

    public IBrush StrokeBrush => StrokeSwatch?.Brush ?? SelectedSwatch.Brush;

    public IBrush FillBrush => FillSwatch?.Brush ?? SelectedSwatch.Brush;

    public void PickStrokeColor(Swatch swatch)
    {
        StrokeSwatch = swatch;
    }

    public void PickFillColor(Swatch swatch)
    {
        FillSwatch = swatch;
    }

    /// <summary>The chosen side's swatch id, for the preset capture; 0 before any choice.</summary>
    public int StrokeSwatchId => StrokeSwatch?.Id ?? 0;

    public int FillSwatchId => FillSwatch?.Id ?? 0;

    /// <summary>The fixed brush-size chips; picking one sets the brush size.</summary>
    public IReadOnlyList<SizeChip> SizeChips =>
        _sizeChips ??= SizeSteps.Select(s => new SizeChip(s, c => BrushSize = c.Size)).ToList();

    /// <summary>Title of the active tool, shown in the tool options.</summary>
    public string ToolTitle => Loc.T("tool." + Tool.ToString().ToLowerInvariant());

    /// <summary>True while a drawing tool (colour and size apply).</summary>
    public bool IsDrawingTool => Tool is ToolKind.Brush or ToolKind.Eraser or ToolKind.Pen || IsShapeTool;

    /// <summary>Shape style switch (stroke, fill or both) for the drawn shapes.</summary>
    public bool ShowShapeStyle => IsShapeTool || Tool is (ToolKind.Polygon or ToolKind.Pen);

    /// <summary>The single colour chip: brush, polygon, pen and shapes paint with it.</summary>
    public bool ShowMainColor => IsShapeTool || Tool is (ToolKind.Brush or ToolKind.Polygon or ToolKind.Pen);

    /// <summary>Anchor mode switch (click anchors).</summary>
    public bool IsAnchorTool => Tool == ToolKind.Bezier;

    /// <summary>Straight-segment mode of the pen tool.</summary>
    public bool IsPolylineTool => Tool == ToolKind.Polyline;

    /// <summary>True while the brush is the active tool.</summary>
    public bool IsBrushTool => Tool == ToolKind.Brush;

    /// <summary>True while the pencil is the active tool.</summary>
    public bool IsPencilTool => Tool == ToolKind.Pencil;

    /// <summary>Show the fidelity option (brush and pencil).</summary>
    public bool ShowFidelity => Tool is (ToolKind.Brush or ToolKind.Pencil);

    /// <summary>True while the pen is the active tool.</summary>
    public bool IsPenTool => Tool == ToolKind.Pen;

    /// <summary>The panel's fidelity label.</summary>
    public string FidelityText => Loc.T(Fidelity < 0.34 ? "fidelity.exact" : Fidelity < 0.67 ? "fidelity.normal" : "fidelity.smooth");

    public bool ShowRasterBrush => ActiveLayer.IsRaster && Tool is (ToolKind.Brush or ToolKind.Eraser);

    public bool IsEraserTool => Tool == ToolKind.Eraser;

    /// <summary>Panel mode: erase the touched pixels (inverse of the whole-stroke flag).</summary>
    public bool EraserPixel
    {
        // The getter mirrors the whole-stroke flag. The setter only acts on true, which clears
        // that flag.
        get => !EraserWholeStroke;
        set
        {
            if (value)
            {
                EraserWholeStroke = false;
            }
        }
    }

    /// <summary>Snap action state; the toolbar toggle lights up while on.</summary>
    public bool SnapGuides
    {
        get => Project.Canvas.SnapToGuides;
        set
        {
            var canvas = Project.Canvas;
            // Rulers and guides are passed back as they are, so only the snap flag changes.
            canvas.SetView(canvas.ShowRulers, canvas.ShowGuides, value);
        }
    }

    /// <summary>Re-read the snap state (it changes through the palette command too).</summary>
    private void NotifySnap() => OnPropertyChanged(nameof(SnapGuides));

    private void MarkSizeChips()
    {
        foreach (var chip in SizeChips)
        {
            // A chip is marked when the brush size is within half a pixel of it, so a size of 7.6
            // marks the 8 chip.
            chip.Mark(Math.Abs(chip.Size - BrushSize) < 0.5);
        }
    }

    /// <summary>Re-derive every property the tool options bind to (for example after
    /// the canvas switches tools by keyboard).</summary>
    private void NotifyToolOptions()
    {
        OnPropertyChanged(nameof(ToolTitle));
        OnPropertyChanged(nameof(IsDrawingTool));
        OnPropertyChanged(nameof(IsBrushTool));
        OnPropertyChanged(nameof(IsPencilTool));
        OnPropertyChanged(nameof(ShowFidelity));
        OnPropertyChanged(nameof(IsPenTool));
        OnPropertyChanged(nameof(ShowBrushPresets));
        OnPropertyChanged(nameof(IsSelectToolNow));
        OnPropertyChanged(nameof(ShowRasterBrush));
        OnPropertyChanged(nameof(IsEraserTool));
        OnPropertyChanged(nameof(IsKnifeTool));
        OnPropertyChanged(nameof(IsAnchorTool));
        OnPropertyChanged(nameof(IsPolylineTool));
        OnPropertyChanged(nameof(ShowShapeStyle));
        OnPropertyChanged(nameof(ShowMainColor));
        OnPropertyChanged(nameof(ShowStrokeBehavior));
        OnPropertyChanged(nameof(ShowAutoTaperNow));
        OnPropertyChanged(nameof(ShowPerspectiveMagnet));
        OnPropertyChanged(nameof(ShowShadeOptions));
        OnPropertyChanged(nameof(ShowRasterShadeToggle));
    }

    // ---- 360 vector import --------------------------------------------------

    /// <summary>Raised when an import session should be shown; the window code owns dialogs.</summary>
    public event Action<Import360ViewModel>? Import360Requested;

    /// <summary>File, Import, Vector: read a vector file and add its content as layers at
    /// the current frame.</summary>
    [RelayCommand]
    private async Task ImportVectors()
    {
        var file = await _projects.PickVectorAsync();
        if (file is null)
        {
            return;
        }

        VectorDocument doc;
        try
        {
            // The file is parsed off the UI thread. Only VectorImportException becomes an error
            // dialog; any other exception propagates.
            doc = await Task.Run(() => VectorImport.Read(file.Data));
        }
        catch (VectorImportException error)
        {
            await _projects.ShowErrorAsync(VectorMessages.Error(error.Error));
            return;
        }

        // Remembered before the import, because adding layers can change the active layer.
        var activeBefore = ActiveLayer;
        var result = VectorLayers.Import(Project, doc, CurrentFrame,
            (name, i) => name ?? Loc.F("vector.layer", i));

        // Keep the previously active layer when it still exists, then report the counts
        // and any warnings.
        if (Project.Layers.Contains(activeBefore))
        {
            ActiveLayer = activeBefore;
        }

        RefreshLook();
        ShowNote(Loc.F("vector.imported", result.Strokes, result.Layers.Count));
        var warnings = VectorMessages.Warnings(doc.Warnings);
        if (warnings.Length > 0)
        {
            await _projects.ShowInfoAsync(Loc.T("vector.warnings.title"), warnings);
        }
    }

    /// <summary>Open the importer window for 360 layout sheets, replacing any earlier session.</summary>
    [RelayCommand]
    private void OpenImport360()
    {
        // Any earlier session is disposed before it is replaced.
        _import360?.Dispose();
        _import360 = new Import360ViewModel(Project, _projects.PickVectorAsync, CurrentFrame, RefreshLook);
        Import360Requested?.Invoke(_import360);
    }

    /// <summary>Open the importer with a vector file already chosen, starting at the given frame.</summary>
    public Import360ViewModel OpenImport360With(ImageFileData file, int frame)
    {
        _import360?.Dispose();
        // The picker always returns the file given here.
        _import360 = new Import360ViewModel(Project, () => Task.FromResult<ImageFileData?>(file),
            frame, RefreshLook);
        Import360Requested?.Invoke(_import360);
        return _import360;
    }

    /// <summary>The model-owned half of the workspace: the overlays and the timeline look.</summary>
    public WorkspaceView CaptureWorkspaceView() => new(
        OnionSkin, ThroughCamera, Project.Canvas.ShowSafeZone, Look, StoryGhost);

    public void ApplyWorkspaceView(WorkspaceView view)
    {
        if (view is null)
        {
            return;
        }

        if (view.OnionSkin is { } onion)
        {
            OnionSkin = onion;
        }

        if (view.ThroughCamera is { } camera)
        {
            // Viewing through the camera is only turned on when the project has a camera.
            ThroughCamera = camera && Project.HasCamera;
        }

        if (view.ShowSafeZone is { } safe)
        {
            Project.Canvas.SetShowSafeZone(safe);
        }

        // An old document without the block keeps the current look rather than resetting.
        if (view.Timeline is { } look)
        {
            Look = look;
        }

        if (view.StoryGhost is { } ghost)
        {
            StoryGhost = ghost;
        }
    }

    /// <summary>The command behind a "workspace.N" id: applies the N-th saved workspace.
    /// Created once per id and reused.</summary>
    private ICommand? WorkspaceCommandFor(string id)
    {
        const string prefix = "workspace.";
        // Example: "workspace.3" applies the saved workspace at index 2. A non-numeric suffix
        // returns null.
        if (!id.StartsWith(prefix) || !int.TryParse(id.Substring(prefix.Length), out var number))
        {
            return null;
        }

        // The cache hands back the same command for a repeated id.
        if (_workspaceCommands.TryGetValue(id, out var existing))
        {
            return existing;
        }

        // With no workspace list, the command does nothing.
        var command = new RelayCommand(() => Workspaces?.ApplyAt(number - 1));
        _workspaceCommands[id] = command;
        return command;
    }

    // ---- animatic -----------------------------------------------------------

    /// <summary>Play through only the frames with artwork, dwelling each on its art's own
    /// time. Toggling stops any playback so the cursor is not left wandering.</summary>
    [ObservableProperty]
    private bool animaticView;

    // animaticLoop: the built copy is in MainViewModel.cs.

    /// <summary>The art layer being drawn on.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsArtDetail))]
    [NotifyPropertyChangedFor(nameof(IsArtLine))]
    [NotifyPropertyChangedFor(nameof(IsArtTone))]
    [NotifyPropertyChangedFor(nameof(IsArtColor))]
    [NotifyPropertyChangedFor(nameof(IsArtUnderlay))]
    [NotifyPropertyChangedFor(nameof(ShowShadeOptions))]
    private ArtLayer drawArt = ArtLayer.Detail;

    /// <summary>The art layers hidden from the display, one bit each.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsDetail))]
    [NotifyPropertyChangedFor(nameof(ShowsLine))]
    [NotifyPropertyChangedFor(nameof(ShowsTone))]
    [NotifyPropertyChangedFor(nameof(ShowsColor))]
    [NotifyPropertyChangedFor(nameof(ShowsUnderlay))]
    private int hiddenArts;

    /// <summary>Dim the other art layers rather than show them at full strength.</summary>
    [ObservableProperty]
    private bool dimOtherArts;

    // audioRows: the built copy is in MainViewModel.cs (with its [] initializer).

    /// <summary>The current sound selection.</summary>
    [ObservableProperty]
    private AudioSelection audioSelection = AudioSelection.None;
}
