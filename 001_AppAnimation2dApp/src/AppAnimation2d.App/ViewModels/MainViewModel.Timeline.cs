using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.Views;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Raster;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;

namespace AppAnimation2d.App.ViewModels;

/// <summary>Main editor window: project, timeline and tools. (UI State = ViewModels)</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>Wire every project change notification to the refreshers that need it.</summary>
    void Subscribe(AnimationProject value)
    {
        // History toggles the undo/redo buttons AND the close guard.
        value.History.Changed += OnHistoryChanged;
        // Handlers on one event run in the order they are added, so the timeline rebuild comes
        // before the look, inspector and depth refreshes that read its rows.
        value.StructureChanged += RebuildTimeline;
        value.Changed += RefreshCells;
        value.Changed += Colors.Refresh;
        value.Changed += RefreshLook;
        value.Changed += Inspector.Refresh;
        value.Changed += NotifyCamera;
        value.Changed += RefreshDepthPanel;
        value.StructureChanged += RefreshDepthPanel;
        value.Graph.Changed += OnGraphStructure;
        value.StructureChanged += Inspector.Refresh;
        value.Canvas.Changed += NotifySnap;
        value.Canvas.Changed += NotifyPerspective;
        value.Canvas.Changed += NotifySheet;
        value.Changed += NotifySheet;
        // Called once straight away so the sheet state matches the newly attached project before
        // it raises any change.
        NotifySheet();
        value.Audio.Changed += RefreshSoundPlan;
        value.Audio.Changed += RefreshAudioRows;
        SubscribePuppeteer(value);
        SubscribeStory(value);
        value.FrameRatesChanged += SyncFrameRates;
    }

    /// <summary>
    /// Mirrors Subscribe handler for handler. A handler added there and not removed here keeps the
    /// old project calling into this view model after a swap.
    /// </summary>
    void Unsubscribe(AnimationProject value)
    {
        value.History.Changed -= OnHistoryChanged;
        value.StructureChanged -= RebuildTimeline;
        value.Changed -= RefreshCells;
        value.Changed -= Colors.Refresh;
        value.Changed -= RefreshLook;
        value.Changed -= Inspector.Refresh;
        value.Changed -= NotifyCamera;
        value.Changed -= RefreshDepthPanel;
        value.StructureChanged -= RefreshDepthPanel;
        value.Graph.Changed -= OnGraphStructure;
        value.StructureChanged -= Inspector.Refresh;
        value.Canvas.Changed -= NotifySnap;
        value.Canvas.Changed -= NotifyPerspective;
        value.Canvas.Changed -= NotifySheet;
        value.Changed -= NotifySheet;
        value.Audio.Changed -= RefreshSoundPlan;
        value.Audio.Changed -= RefreshAudioRows;
        UnsubscribeStory(value);
        UnsubscribePuppeteer(value);
        value.FrameRatesChanged -= SyncFrameRates;
    }

    void OnHistoryChanged()
    {
        var h = Project.History;
        // The session is told the undo and redo depths, and the window title is re-read with them.
        _projects.Session.NoteHistory(h.UndoCount, h.RedoCount);
        OnPropertyChanged(nameof(WindowTitle));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Rebuild rows from the model (layers added/removed).</summary>
    void RebuildTimeline()
    {
        _pickedKeys.Clear(); // rows are new — the picks point at objects that left the tree
        var rows = new List<LayerRowViewModel>(Project.Layers.Count * 2);
        AddStructureRows(rows, NodeKind.Camera, RowKind.Camera);
        AddStructureRows(rows, NodeKind.Effect, RowKind.Effect); // between the camera and the drawings
        // The rows list the layers in reverse of Project.Layers, so the last layer is the top row.
        // Layers not connected to the graph get no row.
        var shown = Project.Layers.Reverse().Where(Project.IsLayerConnected).ToList();
        AddFolderRows(rows, shown); // a flat list when nobody nested any of them
        Rows = rows;
        FrameHeaders = Enumerable.Range(0, Project.FrameCount)
            .Select(f => new FrameHeaderViewModel(f))
            .ToList();
        ApplyLookToRows();
        // The fallback is the last layer, which is the top row. CanRemoveLayer keeps at least one
        // layer, so Layers[^1] always exists.
        if (!Project.Layers.Contains(ActiveLayer))
            ActiveLayer = Project.Layers[^1];
        if (!Inspector.HasNode) Inspector.Inspect(ActiveLayer.Node);
        // Frames can be removed under the head; it is pulled back onto the last remaining frame.
        if (CurrentFrame >= Project.FrameCount) CurrentFrame = Project.FrameCount - 1;
        ClampRange();
        OnPropertyChanged(nameof(FrameText));
        OnPropertyChanged(nameof(CursorSecondsText));
        RefreshChips();
        RefreshCells();
        RefreshAudioRows();
    }

    /// <summary>Rows for every node of one non-layer kind, in node order, skipping those
    /// inside a folded group.</summary>
    void AddStructureRows(List<LayerRowViewModel> rows, NodeKind kind, RowKind rowKind)
    {
        // The array is sized to the node count, and only the first count entries that CopyNodes
        // returns are read.
        var nodes = new NodeId[Project.Graph.NodeCount];
        int count = Project.Graph.CopyNodes(nodes);
        for (int i = 0; i < count; i++)
        {
            if (Project.Graph.KindOf(nodes[i]) != kind) continue;
            if (TimelineFolders.InFoldedGroup(Project.Graph, nodes[i])) continue;
            var row = new LayerRowViewModel(Project, nodes[i], rows.Count, rowKind);
            for (int f = 0; f < Project.FrameCount; f++) row.Cells.Add(new CellViewModel(row, f));
            rows.Add(row);
        }
    }

    /// <summary>The drawing layers and what sits with them (folders, pads, controllers), as the
    /// project's folder tree lays them out: each at its folder depth, a folded folder's contents
    /// left out. Effects are not repeated here: their rows stand above, beside the camera.</summary>
    void AddFolderRows(List<LayerRowViewModel> rows, List<Layer> shown)
    {
        foreach (var f in TimelineFolders.Rows(Project, shown))
        {
            LayerRowViewModel row;
            switch (f.Kind)
            {
                case FolderRowKind.Effect: continue;
                case FolderRowKind.Layer: row = new LayerRowViewModel(Project, f.Layer, rows.Count) { Depth = f.Depth }; break;
                case FolderRowKind.Pad: row = new LayerRowViewModel(Project, f.Pad, rows.Count) { Depth = f.Depth }; break;
                // This cast relies on every remaining FolderRowKind value having the same number
                // as the matching RowKind.
                default: row = new LayerRowViewModel(Project, f.Node, rows.Count, (RowKind)f.Kind) { Depth = f.Depth }; break;
            }
            for (int frame = 0; frame < Project.FrameCount; frame++) row.Cells.Add(new CellViewModel(row, frame));
            rows.Add(row);
        }
    }

    /// <summary>A folder opened or closed (a group's flags changed): the rows it shows or hides change.</summary>
    bool FolderChanged(NodeChange change) =>
        change.Kind == NodeChangeKind.FlagsChanged && Project.Graph.KindOf(change.Node) == NodeKind.Group;

    /// <summary>A node was added, removed, re-parented or regrouped, or a folder changed: the
    /// rows are rebuilt. Coalesced: a drag wire's undo and redo would otherwise rebuild the
    /// timeline twice.</summary>
    void OnGraphStructure(NodeChange change)
    {
        // A recolour only repaints the cels. It changes no row, so it does not queue a rebuild
        // unless it also passes the tests below.
        if (change.Kind == NodeChangeKind.Recolored) RefreshCells(); // a layer's tag colours its cels
        bool rows = change.Kind is NodeChangeKind.Added or NodeChangeKind.Removed
                                 or NodeChangeKind.Parented or NodeChangeKind.BecameGroup
                                 or NodeChangeKind.Reordered;
        if (!rows && !FolderChanged(change)) return;
        // Changes that arrive before the posted rebuild runs are absorbed by the flag. Several
        // graph changes in one UI turn therefore cost a single RebuildTimeline.
        if (_structureRebuildQueued) return;
        _structureRebuildQueued = true;
        // The flag is cleared before the rebuild runs, so a change raised during the rebuild can
        // queue another one.
        Dispatcher.UIThread.Post(
            () => { _structureRebuildQueued = false; RebuildTimeline(); },
            DispatcherPriority.Background);
    }

    LayerRowViewModel NewRow(Layer layer, int index, RowKind kind, int depth = 0)
    {
        var row = new LayerRowViewModel(Project, layer, index, kind) { Depth = depth };
        for (int f = 0; f < Project.FrameCount; f++) row.Cells.Add(new CellViewModel(row, f));
        return row;
    }

    void RefreshCells() => RefreshCells(frameOnly: false);

    /// <summary>A LOOK change repaints every frame canvas already on the board.</summary>
    void OnThemeChanged()
    {
        RefreshCells();
        RefreshAudioRows();
    }

    /// <summary>All cels, or only the frames that can show a different picture. A frame-only
    /// refresh never walks the whole timeline, so play and scrub stay fast on a long show.</summary>
    FrameWindow<CellViewModel> CellsToRefresh(LayerRowViewModel row)
        => new(row.Cells, _onlyFrames);

    /// <param name="frameOnly">The play head moved and nothing else: no row changed, so the
    /// cross-row passes (perspective axes, clipboard, deleters) are skipped with it.</param>
    void RefreshCells(bool frameOnly)
    {
        // A folder can vanish under a selection (a cut, an undo, a splice over its range).
        PruneLayerSelection();
        // On a frame move, redraw only the old head and the new one. Any other refresh redraws all.
        _onlyFrames = frameOnly ? (_cellsFrame, CurrentFrame) : null;
        // This must run after _onlyFrames is set, which captures the old head. The next frame-only
        // refresh then repaints this one.
        _cellsFrame = CurrentFrame;
        var range = Range;
        foreach (var h in new FrameWindow<FrameHeaderViewModel>(FrameHeaders, _onlyFrames))
            h.Update(h.Frame == CurrentFrame, range, Look.MajorEvery);
        foreach (var row in Rows)
        {
            if (!frameOnly) row.Refresh(); // names read a camera's zoom/pan from the node
            if (row.IsStructureRow)
            {
                RefreshStructureRow(row);
                continue;
            }
            bool picked = ReferenceEquals(row.Layer, ActiveLayer)
                          && (row.IsLayerRow || Inspector.Node == row.Node);
            row.NameBackground = NameBrush(row.Layer);
            var span = row.Layer.RigKeySpan;
            var keys = row.Layer.Keys; // the single source of truth, sorted ascending
            // With fewer than two keys, first is MaxValue and last is MinValue, so no cell falls
            // in the span. A single key draws a key mark but no stretch.
            int first = keys.Count > 1 ? keys[0].Frame : int.MaxValue;
            int last  = keys.Count > 1 ? keys[^1].Frame : int.MinValue;
            int numbered = 0;
            bool any = false;
            foreach (var c in CellsToRefresh(row))
            {
                // Drawing numbers count new drawings from frame 0 onwards. A windowed pass cannot
                // count them, so exposures are only recomputed on a full refresh. Example:
                // drawings at 0 and 3 with 1 and 2 held gives 1, hold, hold, 2.
                if (!frameOnly)
                {
                    bool holds = row.Layer.ContinuesDrawing(c.Frame);
                    if (row.Layer.HasDrawing(c.Frame) && !holds) numbered++;
                    c.SetExposure(holds, row.Layer.HasDrawing(c.Frame) ? numbered : 0);
                }
                // A one-cell selection (start equals end) draws no selection band. Only the picked
                // row shows the band.
                bool inSelection = picked && SelectionEnd > SelectionStart
                                   && c.Frame >= SelectionStart && c.Frame <= SelectionEnd;
                // Drawings and colour cards show a cel; any other node's cells hold motion only.
                c.Update(row.Layer.HasDrawing(c.Frame) || row.Layer.IsColorCard, c.Frame == CurrentFrame,
                         picked && c.Frame == CurrentFrame, inSelection,
                         row.Layer.KeyAt(c.Frame) is not null,
                         c.Frame >= first && c.Frame <= last,
                         row.Layer.HasRigKey(c.Frame),
                         span is { } keySpan && c.Frame >= keySpan.First && c.Frame <= keySpan.Last, Look);
                any |= c.HasKey || c.HasRigKey;
            }
            if (!frameOnly) row.HasKeys = any; // a view change redraws with the same keys
        }
        OnPropertyChanged(nameof(HasMotion));
        NotifyRig(); // "on THIS layer" moves with the head, new keys or new rows
        NotifyCellsRefreshed(); // the stage catches up with the picture it previews
        if (frameOnly) return; // nothing else a refresh re-validates moved
        NotifyPerspective(); // Camera row cels / vanishing-point keys may have changed
        PasteCelsCommand.NotifyCanExecuteChanged();
        // The rig commands ask which piece matches under the head, and that moves with it and
        // with every keyframe/effect/rig change — all of which re-run this loop (NotifyRig).
        RefreshRigPieceCommands();
        // Undo/Redo/Clear/RemoveLayer callers of this loop describe the same notify set.
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        ClearCommand.NotifyCanExecuteChanged();
        RemoveLayerCommand.NotifyCanExecuteChanged();
    }

    /// <summary>A camera row's cell glyphs. With one camera there is nothing to choose, so its
    /// keyframes span shows as drawn; with more, a cell is drawn where this camera is the
    /// active one.</summary>
    void RefreshCameraRow(LayerRowViewModel row, bool picked)
    {
        // A camera node with no camera data gets an empty key list, so it shows no keys and no
        // span.
        var keys = Project.CameraDataOf(row.Node)?.Keys ?? Array.Empty<AppAnimation2d.Core.Camera.CameraKey>();
        bool several = Project.Cameras.Count > 1;
        int first = keys.Length > 1 ? keys[0].Frame : int.MaxValue;
        int last = keys.Length > 1 ? keys[^1].Frame : int.MinValue;
        foreach (var c in CellsToRefresh(row))
        {
            // With several cameras the drawn cells follow which camera is active at each frame.
            // With one camera they follow its key span, which again needs at least two keys.
            bool drawn = several ? Project.ActiveCameraAt(c.Frame) == row.Node
                                 : c.Frame >= first && c.Frame <= last;
            bool key = false;
            // Each cell scans the whole key list, so the cost is cells times keys per row.
            foreach (var k in keys) key |= k.Frame == c.Frame;
            c.Update(false, c.Frame == CurrentFrame, picked && c.Frame == CurrentFrame,
                     false, key, drawn, false, false);
        }
    }

    /// <summary>An effect row's cell glyphs: its keyframes, and the span between the first and
    /// the last one drawn as the effect's animated stretch.</summary>
    void RefreshEffectRow(LayerRowViewModel row, bool picked)
    {
        var keys = Project.EffectKeys(row.Node);
        int first = keys.Count > 1 ? keys[0].Frame : int.MaxValue;
        int last = keys.Count > 1 ? keys[^1].Frame : int.MinValue;
        foreach (var c in CellsToRefresh(row))
        {
            bool key = false;
            foreach (var k in keys) key |= k.Frame == c.Frame;
            c.Update(false, c.Frame == CurrentFrame, picked && c.Frame == CurrentFrame,
                     false, key, c.Frame >= first && c.Frame <= last, false, false);
        }
    }

    void RefreshStructureRow(LayerRowViewModel row)
    {
        // Pad rows are handed off before the picked test and the name background are set here, so
        // RefreshPadRow decides both.
        if (row.IsPadRow) { RefreshPadRow(row); return; }
        bool picked = Inspector.Node == row.Node;
        row.NameBackground = picked ? ActiveName : Brushes.Transparent;
        if (row.IsCameraRow) { RefreshCameraRow(row, picked); return; }
        if (row.IsEffectRow) { RefreshEffectRow(row, picked); return; }
        var motion = row.IsControllerRow ? Project.ControllerMotion(row.Node) : null;
        int first = motion?.Keys is { Count: > 1 } k ? k[0].Frame : int.MaxValue;
        int last  = motion?.Keys is { Count: > 1 } j ? j[^1].Frame : int.MinValue;
        foreach (var c in CellsToRefresh(row))
            c.Update(false, c.Frame == CurrentFrame, picked && c.Frame == CurrentFrame,
                     false, motion?.KeyAt(c.Frame) is not null,
                     c.Frame >= first && c.Frame <= last, false, false);
    }

    /// <summary>Move the play head; a range selection collapses onto the new frame.</summary>
    public void SetFrame(int frame)
    {
        frame = Math.Clamp(frame, 0, Project.FrameCount - 1);
        // Only a real range collapses. A one-cell selection keeps its anchor, so a later
        // Shift-extend still starts from it.
        if (SelectionStart != SelectionEnd)
        {
            _selectionAnchor = frame;
            SelectionStart = SelectionEnd = frame;
        }
        CurrentFrame = frame;
    }

    public void SelectCell(CellViewModel cell) => BeginSelect(cell.Row, cell.Frame, extend: false);

    /// <summary>Mouse down: pick a layer, start a fresh range and put the cursor there.
    /// Shift: keep the anchor so the next mouse-move walks the other end instead.</summary>
    public void BeginSelect(LayerRowViewModel row, int frame, bool extend)
    {
        frame = Math.Clamp(frame, 0, Project.FrameCount - 1);
        // The cursor row is remembered only for rows that are not drawing layers.
        _cursorRow = row.IsLayerRow ? null : row;
        if (row.IsStructureRow)
        {
            FocusStructureRow(row);
            CurrentFrame = frame;
            RefreshCells();
            return;
        }
        // Clicking a layer outside the multi-selection drops the multi-selection. Clicking one
        // inside it keeps the group and moves the old active layer into the extras.
        if (!_extraLayers.Contains(row.Layer)) _extraLayers.Clear();
        else _extraLayers.Add(ActiveLayer); // keep the multi-selection
        // Removed after the add, so the clicked layer is never both active and in the extras.
        _extraLayers.Remove(row.Layer);
        ActiveLayer = row.Layer;
        NotifyLayerSelection();
        Inspector.Inspect(row.Node);
        // Shift keeps both anchors, so the range grows from where the last plain click started.
        if (!extend) { _selectionAnchor = frame; _rowAnchor = row; }
        SetSelection(_selectionAnchor, frame);
        CurrentFrame = frame;
    }

    /// <summary>Mouse moved with the button down: grow or shrink to the cell under the cursor.</summary>
    public void UpdateSelect(int frame)
    {
        frame = Math.Clamp(frame, 0, Project.FrameCount - 1);
        SetSelection(_selectionAnchor, frame);
        CurrentFrame = frame; // the play head follows the cursor while dragging
    }

    void SetSelection(int a, int b)
    {
        SelectionStart = Math.Min(a, b);
        SelectionEnd = Math.Max(a, b);
        RefreshCells();
    }

    [RelayCommand]
    void CopyCels()
    {
        _clipboard = TimelineEdit.Copy(SelectedLayers(), SelectionStart, SelectionEnd);
        PasteCelsCommand.NotifyCanExecuteChanged();
        ShowNote(Loc.F("cels.note.copied", _clipboard.Width, _clipboard.Rows.Length));
    }

    [RelayCommand(CanExecute = nameof(CanPaste))]
    void PasteCels()
    {
        var clip = _clipboard;
        if (clip is null || IsLayerLocked()) return;
        var targets = PasteTargets(clip.Rows.Length);
        int start = SelectionStart;
        TimelineEdit.Paste(Project, targets, start, clip);
        SelectLayers(targets);
        // The new selection spans exactly the pasted width. Example: a 4-frame clip pasted at 10
        // selects 10 to 13.
        SetSelection(start, start + clip.Width - 1);
    }

    bool CanPaste() => _clipboard is not null;

    /// <summary>Copies the motion and rig keys of the selected layers inside the frame selection
    /// (Ctrl+F6), one entry per layer in selection order.</summary>
    [RelayCommand]
    void CopyKeys()
    {
        // Max keeps end from falling below start.
        int start = SelectionStart, end = Math.Max(SelectionStart, SelectionEnd);
        _keyClipboard = SelectedLayers()
            .Select(l => (l.CopyKeys(start, end), l.CopyRigKeys(start, end)))
            .ToList();
        PasteKeysCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Pastes the copied keys at the playhead (Ctrl+Shift+F6) onto the layers from the
    /// selection down, one copied layer each; the earliest copied key lands on the playhead and the
    /// spacing between keys, across layers too, is kept. One undo step.</summary>
    [RelayCommand(CanExecute = nameof(CanPasteKeys))]
    void PasteKeys()
    {
        var clip = _keyClipboard;
        if (clip is null || IsLayerLocked()) return;
        var frames = clip.SelectMany(c => c.Item1.Select(k => k.Frame).Concat(c.Item2.Select(k => k.Frame))).ToList();
        // A clipboard holding layers but no keys pastes nothing.
        if (frames.Count == 0) return;
        int first = frames.Min(), at = CurrentFrame;
        var targets = PasteTargets(clip.Count);
        using (Project.History.Group())
            for (int i = 0; i < targets.Count && i < clip.Count; i++)
            {
                var (motion, rig) = clip[i];
                // A locked target is skipped but keeps its slot, so copied entry i still lands on
                // target i.
                if (targets[i].IsLocked) continue;
                // Each list is shifted by the same amount, so gaps are kept across layers.
                // Example: motion keys at 10 and 14 and a rig key at 12, pasted at 30, land at 30,
                // 34 and 32.
                if (motion.Length > 0) targets[i].PasteKeys(motion, at + motion[0].Frame - first);
                if (rig.Length > 0) targets[i].PasteRigKeys(rig, at + rig[0].Frame - first);
            }
        SelectLayers(targets);
    }

    bool CanPasteKeys() => _keyClipboard is { Count: > 0 };

    /// <summary>Put one cel back exactly — strokes and colours for a layer, pixels for a bitmap.</summary>
    static void PasteInto(Layer layer, int frame, object? content)
    {
        if (layer.IsRaster) layer.PasteRaster(frame, content as RasterCel);
        else layer.PasteCel(frame, content as Stroke[]);
    }

    /// <summary>Puts a copy of the current cel right after it (Ctrl+D). A held cel is copied too,
    /// so the next cut or tween in EITHER copy has something of its own to work on. On the last
    /// frame there is nowhere to go, so that case appends one.</summary>
    [RelayCommand]
    void DuplicateFrame()
    {
        if (IsLayerLocked()) return;
        int target = CurrentFrame + 1;
        using (Project.History.Group()) // the append AND the copy undo as one
        {
            // The append sits inside the group, so one undo removes both the new frame and the
            // copied cel.
            if (target >= Project.FrameCount) Project.AddFrame();
            PasteInto(ActiveLayer, target, ActiveLayer.IsRaster
                ? ActiveLayer.CopyRaster(CurrentFrame)
                : ActiveLayer.CopyCel(CurrentFrame));
        }
        _selectionAnchor = target;
        SetSelection(target, target);
        CurrentFrame = target;
    }

    /// <summary>Tween range: the multi-cell selection if there is one, else from the current frame to the next drawn one.</summary>
    (int a, int b)? MorphRange()
    {
        int start = SelectionStart, end = SelectionEnd;
        // A one-cell selection searches forward for the next drawn frame. If none follows, there
        // is no range.
        if (start != end) return (start, end);
        for (int f = start + 1; f < Project.FrameCount; f++)
            if (ActiveLayer.HasDrawing(f)) return (start, f);
        return null;
    }

    /// <summary>Tween the two drawings bounding the selection into every frame between (RF-031).</summary>
    [RelayCommand]
    void MorphCels()
    {
        if (IsLayerLocked()) return;
        var range = MorphRange();
        int added = range is { } r ? ActiveLayer.Morph(r.a, r.b, Morph.Options) : 0;
        if (added == 0) { ShowNote(Loc.T("morph.note.none")); return; }
        // added is non-zero only when MorphRange returned a value.
        SetSelection(range!.Value.a, range.Value.b);
        ShowNote(Loc.F("morph.note.done", added));
    }

    /// <summary>Clear the frames between the two ends of the tween range.</summary>
    [RelayCommand]
    void ClearMorph()
    {
        if (IsLayerLocked()) return;
        int n = MorphRange() is var r && r.HasValue ? ActiveLayer.ClearBetween(r.Value.a, r.Value.b) : 0;
        ShowNote(Loc.F("morph.note.cleared", n));
    }

    [RelayCommand]
    void ClearCels()
    {
        var layers = EditableTargets();
        if (layers is null || layers.Count == 0) return;
        TimelineEdit.Clear(Project, layers, SelectionStart, SelectionEnd);
    }

    [RelayCommand]
    void AddKey()
    {
        if (IsLayerLocked()) return;
        var (x, y) = ActiveLayer.OffsetAt(CurrentFrame);
        ActiveLayer.SetKey(CurrentFrame, x, y);
    }

    [RelayCommand]
    void RemoveKey()
    {
        if (!IsLayerLocked()) ActiveLayer.RemoveKey(CurrentFrame);
    }

    [RelayCommand]
    void ClearMotion()
    {
        if (!IsLayerLocked()) ActiveLayer.ClearMotion();
    }

    // --- undo / edit ----------------------------------------------------

    /// <summary>Drops the keys picked on the timeline: an undo or redo moves the keys they name.</summary>
    void ClearPickedKeys() => _pickedKeys.Clear();


    [RelayCommand(CanExecute = nameof(CanUndo))]
    void Undo()
    {
        ClearPickedKeys();
        Project.History.Undo();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    void Redo()
    {
        ClearPickedKeys();
        Project.History.Redo();
    }

    [RelayCommand(CanExecute = nameof(CanClear))]
    void Clear()
    {
        if (!IsLayerLocked()) ActiveCel?.Clear();
    }

    bool CanUndo() => Project.History.CanUndo;
    bool CanRedo() => Project.History.CanRedo;
    /// <summary>
    /// A null ActiveCel makes the comparison false, so Clear is disabled.
    /// </summary>
    bool CanClear() => ActiveCel?.Strokes.Count > 0;

    // --- project / file ---------------------------------------------------

    /// <summary>The one place every leave-or-close path asks through: New, Open, both windows'
    /// close buttons and the app's shutdown. The Save Current step goes through the same busy
    /// guard as the Save button.</summary>
    public Task<bool> ConfirmLeaveAsync(UnsavedContext context)
        => _projects.ConfirmCanLeaveAsync(
            ProjectName,
            context,
            saveAsync: () => RunBusyAsync(() => _projects.SaveAsync(Project, CurrentFrame)));

    [RelayCommand(CanExecute = nameof(CanUseFile))]
    async Task NewProject()
    {
        // New replaces the whole project — ask before throwing away unsaved work.
        if (!await ConfirmLeaveAsync(UnsavedContext.NewProject)) return;
        var spec = await _projects.AskNewProjectAsync();
        if (spec is null) return; // Cancelled, or the window it was asked beside closed
        StartNewProject(spec);
    }

    /// <summary>Swap in a fresh, unsaved project from a finished New-Project wizard.</summary>
    public void StartNewProject(NewProjectSpec spec, string? name = null)
    {
        Project = _projects.CreateNew(spec, name);
        BeginDocument(adoptedSnapshot: null);
    }

    [RelayCommand(CanExecute = nameof(CanUseFile))]
    async Task OpenProject()
    {
        if (!await ConfirmLeaveAsync(UnsavedContext.OpenProject)) return;
        // IsBusy is true for the whole open, which makes CanUseFile false for the file commands.
        await RunBusyAsync(async () =>
        {
            var opened = await _projects.OpenAsync();
            if (opened is null) return; // Cancelled, or the window it was asked beside closed
            Project = opened;
            BeginDocument(_projects.RecoveredSnapshot);
        });
    }

    [RelayCommand(CanExecute = nameof(CanUseFile))]
    Task SaveProject() => RunBusyAsync(() => _projects.SaveAsync(Project, CurrentFrame));

    [RelayCommand(CanExecute = nameof(CanUseFile))]
    Task SaveProjectAs() => RunBusyAsync(() => _projects.SaveAsAsync(Project, CurrentFrame));

    [RelayCommand(CanExecute = nameof(CanUseFile))]
    Task ExportGif() => RunBusyAsync(() => _projects.ExportGifAsync(Project));

    [RelayCommand(CanExecute = nameof(CanUseFile))]
    Task ExportMp4() => RunBusyAsync(() => _projects.ExportMp4Async(Project));

    [RelayCommand(CanExecute = nameof(CanUseFile))]
    Task ExportSequence() => RunBusyAsync(() => _projects.ExportSequenceAsync(Project));

    bool CanUseFile() => !IsBusy;

    async Task RunBusyAsync(Func<Task> work)
    {
        IsBusy = true;
        try { await work(); }
        finally
        {
            // This runs in finally, so a failed save or export still clears IsBusy.
            IsBusy = false;
            OnPropertyChanged(nameof(WindowTitle));
        }
    }

    // --- layers / frames ----------------------------------------------------

    [RelayCommand]
    void AddLayer() => ActiveLayer = Project.AddLayer(null);

    [RelayCommand]
    void ToggleLayerVisible()
    {
        var layers = AllSelectedLayers();
        // If every selected layer is visible, all are hidden; if any is hidden, all are shown. The
        // same rule applies to lock and solo below.
        bool show = !layers.All(l => l.IsVisible);
        foreach (var l in layers) l.IsVisible = show;
    }

    [RelayCommand]
    void ToggleLayerLock()
    {
        var layers = AllSelectedLayers();
        bool lockOn = !layers.All(l => l.IsLocked);
        foreach (var l in layers) l.IsLocked = lockOn;
    }

    [RelayCommand]
    void ToggleLayerSolo()
    {
        var layers = AllSelectedLayers();
        bool solo = !layers.All(l => l.IsSolo);
        foreach (var l in layers) l.IsSolo = solo;
    }

    /// <summary>The layers the eye/lock/solo toggles act on: the row picked plus every other
    /// layer in the multi-selection.</summary>
    List<Layer> AllSelectedLayers()
    {
        var all = new List<Layer> { ActiveLayer };
        // The active layer always comes first, and it is never listed twice.
        all.AddRange(_extraLayers.Where(l => !ReferenceEquals(l, ActiveLayer)));
        return all;
    }

    [RelayCommand]
    void AddBitmapLayer() => ActiveLayer = Project.AddRasterLayer(Loc.T("layer.bitmap.default"));

    [RelayCommand]
    void AddColorCard() => ActiveLayer = Project.AddColorCard(Loc.T("layer.colorcard.default"), 0xFFBFD7FF);

    [RelayCommand(CanExecute = nameof(CanRemoveLayer))]
    void RemoveLayer() => Project.RemoveLayer(ActiveLayer);

    /// <summary>
    /// At least one layer must remain; RebuildTimeline's fallback to Layers[^1] relies on that.
    /// </summary>
    bool CanRemoveLayer() => Project.Layers.Count > 1;

    [RelayCommand]
    void AddFrame()
    {
        Project.AddFrame();
        CurrentFrame = Project.FrameCount - 1;
    }

    // --- playback --------------------------------------------------------

    [RelayCommand]
    void TogglePlay()
    {
        // While recording, the play toggle finishes the recording instead of starting playback.
        // The task is not awaited.
        if (IsRecording) { _ = FinishRecordingAsync(); return; }
        IsPlaying = !IsPlaying;
    }

    [RelayCommand]
    void PreviousFrame() => CurrentFrame = Math.Max(0, CurrentFrame - 1);

    [RelayCommand]
    void NextFrame() => CurrentFrame = Math.Min(Project.FrameCount - 1, CurrentFrame + 1);

    public void Dispose()
    {
        StopSound(); // release the output device this window owns
        AppAnimation2d.App.Services.AudioOutputService.Shared.Dispose();
        _playTimer.Stop();
        _autosaveTimer.Stop();
        _projects.Saved -= OnProjectSaved;
        // Window instances are singletons now; the language store lives app-wide — release it
        // so a reopened editor does not stack a fresh retranslation on every switch.
        Loc.Instance.LanguageChanged -= NotifyTexts;
        ShortcutService.Current.Changed -= NotifyShortcutTexts;
        AppAppearance.ThemeChanged -= OnThemeChanged;
        Inspector.Unbind();
    }

    /// <summary>The Depth panel's model, made on first open.</summary>
    public DepthPanelViewModel DepthPanel => _depthPanel ??= new DepthPanelViewModel(this);

    /// <summary>Ask the owning window to show (or focus) the Depth panel.</summary>
    public event Action? DepthPanelRequested;

    [RelayCommand]
    void OpenDepthPanel() => DepthPanelRequested?.Invoke();

    /// <summary>Reads nothing while the panel has not been opened.</summary>
    void RefreshDepthPanel() => _depthPanel?.Refresh();

    /// <summary>The Drawings panel's model, made on first open (RF-626); the Depth panel's pattern.</summary>
    public DrawingsViewModel Drawings => _drawings ??= new DrawingsViewModel(this);

    /// <summary>Ask the owning window to show (or focus) the Drawings panel.</summary>
    public event Action? DrawingsPanelRequested;

    /// <summary>Select the layer in the timeline, then seed the panel from it.</summary>
    public void OpenDrawings(Layer layer)
    {
        ActiveLayer = layer;
        DrawingsPanelRequested?.Invoke();
    }
}
