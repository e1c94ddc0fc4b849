using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Puppeteer;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.App.ViewModels;

/// <summary>The whole editor: project + tool state + the cel grid's rows.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>In import order - file order is the user's deliberate stacking.</summary>
    public async Task ImportImagesAsync(IReadOnlyList<ImageFileData> files, ImageImportMode mode,
        (float X, float Y)? center = null, int alreadyFailed = 0)
    {
        // Starts from the caller's own failure count, so earlier failures and these appear in one
        // error message.
        int failed = alreadyFailed;
        // Remembered so the active layer can be put back after the batch, but only if it is still
        // in the project.
        Layer keep = ActiveLayer;
        var sheet = Project.Canvas;                       // immutable snapshot
        bool reference = mode == ImageImportMode.Reference;

        // Only the first 20 files are decoded and added; the rest are counted as failures further
        // down.
        var taken = files.Take(20).ToList();

        // PNG inflate and WebP lossless are the heavy parts - keep them off the UI
        // thread so a couple of images don't stall the editor for a moment.
        var decoded = await Task.Run(() => taken
            .Select(f => ReferenceImages.Import(f.Data, f.Name, sheet.Width, sheet.Height))
            .ToArray());

        using (Project.History.Group())                   // one undo step for the batch
            for (int i = 0; i < taken.Count; i++)
            {
                // decoded has the same order and length as taken, so index i pairs each decoded
                // image with its file name.
                var ri = decoded[i];
                if (ri is null) { failed++; continue; }
                if (center is { } c)
                    ri = ri.CenteredAt(c.X, c.Y, Math.Min(1f, ri.Scale));   // never upscale

                // Reference layers come in at half opacity and are left out of export; background
                // layers are opaque and exported.
                Project.AddImageLayer(
                    Localization.Loc.F(reference ? "layer.reference" : "layer.background", taken[i].Name),
                    ri, reference ? 0.5f : 1f, export: !reference);
            }

        // The files beyond the first 20 count as failures: 23 picked files add 3 here.
        if (files.Count > 20) failed += files.Count - 20;

        // The batch may have left a different layer active; put the remembered one back if it
        // still exists.
        if (Project.Layers.Contains(keep)) ActiveLayer = keep;
        RefreshLook();
        if (failed > 0)
            await _projects.ShowErrorAsync(Localization.Loc.F("image.error.some", failed));
    }

    /// <summary>Imports picked images as reference layers, half see-through and hidden from export (Ctrl+I).</summary>
    [RelayCommand(CanExecute = nameof(CanUseFile))]
    async Task ImportImage()
    {
        var files = await _projects.PickImagesAsync();
        if (files.Count > 0) await ImportImagesAsync(files, ImageImportMode.Reference);
    }

    /// <summary>Imports picked images as background layers, opaque and exported (Ctrl+Shift+I).</summary>
    [RelayCommand(CanExecute = nameof(CanUseFile))]
    async Task ImportBackground()
    {
        var files = await _projects.PickImagesAsync();
        if (files.Count > 0) await ImportImagesAsync(files, ImageImportMode.Background);
    }

    /// <summary>Places a picked image as pixels on the current frame (Ctrl+Alt+I): onto the active
    /// bitmap layer when it is one and unlocked, else onto a new bitmap layer. One undo step.</summary>
    [RelayCommand(CanExecute = nameof(CanUseFile))]
    async Task PlaceBitmap()
    {
        // A cancelled picker returns without any message.
        if (await _projects.PickImageAsync() is not { } picked) return;
        var sheet = Project.Canvas;
        // Decoding runs off the UI thread; the canvas size is read once beforehand and passed in.
        var bitmap = await Task.Run(() => RasterImport.Decode(picked.Data, sheet.Width, sheet.Height));
        if (bitmap is null)
        {
            await _projects.ShowErrorAsync(Localization.Loc.T("image.error.invalid"));
            return;
        }
        // A raster layer that is locked, or any non-raster layer, gives no target, so the image
        // goes onto a new layer.
        Layer? target = ActiveLayer.IsRaster && !ActiveLayer.IsLocked ? ActiveLayer : null;
        ActiveLayer = BitmapImport.Place(Project, target, picked.Name, CurrentFrame, bitmap);
        RefreshLook();
    }

    /// <summary>Imports picked images as a sequence: sorted by name (frame2 before frame10), one per
    /// frame from the playhead on a new bitmap layer, the project lengthened to hold them.</summary>
    [RelayCommand(CanExecute = nameof(CanUseFile))]
    async Task ImportSequence()
    {
        var files = await _projects.PickImagesAsync();
        if (files.Count == 0) return;
        var ordered = BitmapImport.NaturalOrder(files, f => f.Name);
        var sheet = Project.Canvas;
        var frames = await Task.Run(() =>
            BitmapImport.DecodeAll(ordered.Select(f => f.Data).ToList(), sheet.Width, sheet.Height));
        // Counts frames that failed to decode plus files that NaturalOrder left out. For example,
        // 10 picked, 8 ordered and 1 undecodable gives 3.
        int failed = frames.Count(b => b is null) + files.Count - ordered.Count;
        // Nothing is placed when every file failed; then only the error is shown.
        if (failed < files.Count)
        {
            // The new layer is named after the first file in natural order.
            ActiveLayer = BitmapImport.PlaceSequence(Project, ordered[0].Name, CurrentFrame, frames);
            RefreshLook();
        }
        if (failed > 0)
            await _projects.ShowErrorAsync(Localization.Loc.F("image.error.some", failed));
    }

    /// <summary>Traces the active layer's picture into vector shapes (ImageTracer): line and colour
    /// shapes on a new layer over the picture at the current frame. One undo step (the Tools
    /// panel's Trace).</summary>
    [RelayCommand]
    private async Task TraceImage()
    {
        if (ActiveLayer.Image is not { } picture)
        {
            ShowNote(Localization.Loc.T("trace.note.noimage"));
            return;
        }
        var traced = await Task.Run(() =>
        {
            // The bitmap is disposed when the lambda returns, so its pixels are copied into a
            // fresh uint array before tracing.
            using var bitmap = ReferenceImages.TryDecode(picture.Data);
            if (bitmap is null) return null;
            var image = new AppAnimation2d.Core.Tracing.TraceBitmap(bitmap.Width, bitmap.Height,
                Array.ConvertAll(bitmap.Pixels, c => (uint)c));
            return AppAnimation2d.Core.Tracing.ImageTracer.Trace(image,
                new AppAnimation2d.Core.Tracing.TraceOptions(AppAnimation2d.Core.Tracing.TraceMode.Both),
                ImagePalette.FromBytes(picture.Data, 8));
        });
        // An undecodable picture and a trace with no items both end here, before any layer or undo
        // step is made.
        if (traced is null || traced.Items.Count == 0)
        {
            await _projects.ShowErrorAsync(Localization.Loc.T("trace.error.empty"));
            return;
        }

        // Where the picture is drawn: its corner, turn and scale (ReferenceImages.Draw).
        var to = System.Numerics.Matrix3x2.CreateScale(picture.Scale)
            * System.Numerics.Matrix3x2.CreateRotation(picture.Rotation * MathF.PI / 180f)
            * System.Numerics.Matrix3x2.CreateTranslation(picture.X, picture.Y);
        int strokes = 0;
        Layer layer;
        using (Project.History.Group())
        {
            layer = Project.AddLayer(Localization.Loc.F("trace.layer", picture.Name));
            // Every stroke is mapped through the picture's scale, rotation and position, so the
            // trace lands on top of the picture.
            var cel = layer.Cel(CurrentFrame);
            foreach (var item in traced.Items)
                foreach (var stroke in AppAnimation2d.Core.Import.VectorStrokes.From(item.Item, to))
                {
                    cel.Add(stroke);
                    strokes++;
                }
            // Holds the new cel from the playhead to the last frame. Math.Max keeps the end from
            // falling before the start when the playhead is on or past the last frame.
            layer.Hold(CurrentFrame, Math.Max(CurrentFrame, Project.FrameCount - 1));
        }
        ActiveLayer = layer;
        RefreshLook();
        ShowNote(Localization.Loc.F("trace.done", strokes, traced.Colors.Length));
    }

    /// <summary>Same light as the active row, not one shade off it - two different
    /// "selected" greys read as a bug rather than nesting.</summary>
    private static IBrush ExtraName => TimelineBrushes.ExtraName;

    [RelayCommand]
    private void FitImage()
    {
        var ri = ActiveLayer.Image;
        if (ri is null) return;
        var sheet = Project.Canvas;
        // Fit inside: the smaller ratio wins. The division is done in double so it is not integer
        // division. For example, a 1920x1080 sheet and a 3840x1080 image give scale 0.5, which
        // places the image at (0, 270). The rotation is reset to 0.
        float scale = (float)Math.Min((double)sheet.Width / ri.Width, (double)sheet.Height / ri.Height);
        ActiveLayer.PlaceImage(
            (sheet.Width - ri.Width * scale) / 2, (sheet.Height - ri.Height * scale) / 2, scale, 0f);
        RefreshLook();
    }

    [RelayCommand]
    private void RemoveImage()
    {
        ActiveLayer.SetImage(null);
        RefreshLook();
    }

    /// <summary>Pulls the palette out of the attached image.</summary>
    [RelayCommand]
    private async Task ExtractLayerPalette()
    {
        var r = ActiveLayer.Image;
        if (r is not null) await Colors.ExtractFromBytesAsync(r.Name, r.Data);
    }

    /// <summary>How many layers one timeline action would touch right now.</summary>
    public int SelectedLayerCount => 1 + _extraLayers.Count;

    /// <summary>Active layer first, so anything keyed off "the" layer keeps meaning
    /// what it always meant and the extras simply ride along.</summary>
    private List<Layer> SelectedLayers() =>
        Project.Layers.Where(l => ReferenceEquals(l, ActiveLayer) || _extraLayers.Contains(l)).ToList();

    /// <summary>The selection minus locked layers. Locked means "don't touch", so a
    /// keyframe command always cut across every layer it is allowed to change.</summary>
    private List<Layer> EditableTargets()
    {
        // Locked layers are dropped. The note appears only when that leaves nothing to act on.
        var targets = SelectedLayers().Where(l => !l.IsLocked).ToList();
        if (targets.Count == 0)
            ShowNote(Localization.Loc.T("layer.locked.note"));
        return targets;
    }

    private bool IsExtraSelected(Layer layer) => _extraLayers.Contains(layer);

    /// <summary>
    /// The active layer's brush takes precedence over the extra-selection brush.
    /// </summary>
    private IBrush NameBrush(Layer layer) =>
        ReferenceEquals(layer, ActiveLayer) ? ActiveName
            : (_extraLayers.Contains(layer) ? ExtraName : Brushes.Transparent);

    /// <summary>Toggling is ignored while the row holds the current selection, so
    /// the active layer can always be deselected simply by picking another one.</summary>
    public void ToggleLayerSelection(LayerRowViewModel row)
    {
        // Structure rows never join the extra selection.
        if (row.IsStructureRow) return;     // cameras, bone fan rings, puppeteer rows
        // The active layer is not added to the extra selection.
        if (ReferenceEquals(row.Layer, ActiveLayer)) return;

        // Remove returns false when the layer is absent, so the layer is added instead; together
        // this is a toggle.
        if (!_extraLayers.Remove(row.Layer)) _extraLayers.Add(row.Layer);
        RefreshCells();
        NotifyLayerSelection();
    }

    /// <summary>One row out from the active end - the canonical "grow upward". Step
    /// past the top of the composite stops rather than wrapping, because wrapping
    /// would deselect the layer it just added.</summary>
    public void ExtendLayerSelection(int step)
    {
        var selected = SelectedLayers();
        var layers = Project.Layers.ToList();
        // SelectedLayers keeps Project.Layers order, so selected[^1] is the selected layer
        // furthest along the stack.
        int anchor = layers.IndexOf(selected[^1]);

        if (step > 0)
        {
            // Already at the last layer: stop here rather than wrap.
            if (anchor + 1 >= layers.Count) return;
            _extraLayers.Add(layers[anchor + 1]);
        }
        else if (selected.Count > 1)
        {
            // Shrink from the same end the rubber band grows from.
            _extraLayers.Remove(selected[^1]);
        }
        else
        {
            // With no extras selected, a negative step moves the active layer one down instead. At
            // the bottom it does nothing.
            int below = layers.IndexOf(ActiveLayer) - 1;
            if (below >= 0) ActiveLayer = layers[below];
        }
        RefreshCells();
        NotifyLayerSelection();
    }

    public void ClearLayerSelection()
    {
        // Nothing is selected beyond the active layer, so the refresh is skipped.
        if (_extraLayers.Count == 0) return;
        _extraLayers.Clear();
        RefreshCells();
        NotifyLayerSelection();
    }

    /// <summary>Undo can put a selected layer back under another group.</summary>
    private void PruneLayerSelection() =>
        _extraLayers.RemoveWhere(l => !Project.Layers.Contains(l));

    /// <summary>
    /// Returns a copy, so callers do not see later changes to the selection.
    /// </summary>
    public IReadOnlyList<Layer> CompanionLayers => _extraLayers.ToArray();

    private void NotifyLayerSelection()
    {
        OnPropertyChanged(nameof(SelectedLayerCount));
        OnPropertyChanged(nameof(CompanionLayers));
        // JoinSelected's button is re-evaluated against the new selection.
        JoinSelectedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Pulls the cel rows in from a tree selection, so clicking a node
    /// puts its timing on the table without a second click.</summary>
    public void SyncLayerSelection(IReadOnlyList<Layer> layers)
    {
        if (layers.Count == 0) return;
        // The active layer stays if the tree selection includes it; otherwise the first layer in
        // the list becomes active.
        if (!layers.Contains(ActiveLayer)) ActiveLayer = layers[0];

        // The extra selection is replaced, not merged with the old one.
        _extraLayers.Clear();
        foreach (var l in layers)
            if (!ReferenceEquals(l, ActiveLayer)) _extraLayers.Add(l);
        RefreshCells();
        NotifyLayerSelection();
    }

    /// <summary>Turns the selection into one contiguous run (gaps filled), so
    /// afterwards every layer can be held or inked as a clean block.</summary>
    [RelayCommand]
    private void ExtendCels()
    {
        var targets = EditableTargets();
        if (targets.Count == 0) return;
        int start = SelectionStart, end = SelectionEnd;
        // With no range selected, the current frame is used. That layer then extends from that
        // frame to the end rather than holding a range.
        if (start == end) start = end = CurrentFrame;

        using (Project.History.Group())
            foreach (var l in targets)
                if (start == end) l.ExtendTo(start, Project.FrameCount);
                else l.Hold(start, end);
        // The range is set again so the selection still covers the block that was just filled.
        if (start != end) SetSelection(start, end);
    }

    /// <summary>
    /// For a pose layer: does NOT also set the offset to 0 - the drawing is
    /// expected to stay where it is while the skeleton moves.
    /// </summary>
    [RelayCommand]
    private void AddKeyFrame()
    {
        // The camera and effect branches skip the layer selection and the lock check entirely.
        if (Inspector.IsCamera)
        {
            Project.SetCameraKey(Project.KeyFromPose(CurrentFrame));
            return;
        }

        if (Inspector.IsEffect)
        {
            Project.SetEffectKey(
                Inspector.Node, CurrentFrame, Project.EffectAt(Inspector.Node,
                    CurrentFrame), null);
            return;
        }

        var targets = EditableTargets();
        if (targets.Count == 0) return;

        using (Project.History.Group())
            foreach (var l in targets)
            {
                // A pure pose layer must not gain a zero offset just because keys
                // were copied across it - that would put its drawing somewhere new.
                if (l.HasMotion || !l.HasRig)
                {
                    // The key takes the offset the layer already has at this frame, so adding the
                    // key does not move the drawing.
                    var (x, y) = l.OffsetAt(CurrentFrame);
                    l.SetKey(CurrentFrame, x, y);
                }
                // Rigs that are missing or empty get no pose key.
                if (l.Rig is { IsEmpty: false } r)
                    l.SetRigKey(CurrentFrame, r.PoseAt(CurrentFrame), Easing.Linear, pinRest: false);
            }
    }

    [RelayCommand]
    private void PreviousAlternate() => CycleAlternates(forward: false);

    [RelayCommand]
    private void NextAlternate() => CycleAlternates(forward: true);

    private void CycleAlternates(bool forward)
    {
        var targets = EditableTargets();
        if (targets.Count == 0) return;
        using (Project.History.Group())
            foreach (var l in targets) Project.CycleAlternate(l.Node, CurrentFrame, forward);
    }

    /// <summary>Keys the rest pose here on every selected layer that has a rig.</summary>
    [RelayCommand]
    private void AddRestKey()
    {
        var targets = EditableTargets();
        if (targets.Count == 0) return;
        int keyed = 0;
        using (Project.History.Group())
            foreach (var l in targets)
            {
                if (l.Rig is { IsEmpty: false } r)
                {
                    // The rest pose is an all-zero pose sized to this rig.
                    l.SetRigKey(CurrentFrame, RigPose.Zero(r.PoseSize),
                        Easing.Linear, pinRest: false);
                    keyed++;
                }
            }
        // The note appears only when no target had a usable rig.
        if (keyed == 0) ShowNote(Localization.Loc.T("rig.note.norig"));
    }

    [RelayCommand]
    private void RemoveKeyFrame()
    {
        if (Inspector.IsCamera)
        {
            Project.RemoveCameraKey(CurrentFrame);
            return;
        }

        if (Inspector.IsEffect)
        {
            Project.RemoveEffectKey(Inspector.Node, CurrentFrame);
            return;
        }

        var targets = EditableTargets();
        if (targets.Count == 0) return;

        using (Project.History.Group())
            foreach (var l in targets)
            {
                // Both the offset key and the rig key at this frame are removed.
                l.RemoveKey(CurrentFrame);
                l.RemoveRigKey(CurrentFrame);
            }
    }

    public void MoveKeyFrame(LayerRowViewModel row, bool rig, int from, int to)
    {
        // Only the destination is clamped. For example, dragging past the end of a 48-frame
        // timeline lands on frame 47.
        to = Math.Clamp(to, 0, Project.FrameCount - 1);
        if (row.Pad is PosePad pad)
        {
            Project.MovePadKey(pad.Id, from, to);
            return;
        }
        if (row.IsControllerRow)
        {
            Project.MoveControllerKey(row.Node, from, to);
            return;
        }
        if (row.IsEffectRow)
        {
            Project.MoveEffectKey(row.Node, from, to);
            return;
        }
        if (row.IsCameraRow)
        {
            // MoveCameraKey takes no node, so the row's camera is selected first.
            Project.SelectCamera(row.Node);
            Project.MoveCameraKey(from, to);
            return;
        }
        // Locked means don't touch - dragging a key would mark the project dirty
        // just like any other edit, even though nothing visible changed.
        if (IsLayerLocked(row.Layer)) return;

        if (rig) row.Layer.MoveRigKey(from, to);
        else row.Layer.MoveKey(from, to);
    }

    // --- animation length (change the end, the beginning stays put)
    /// <summary>The dropdown's current unit, falling back to seconds for a stale
    /// value - a bad index must not throw from a binding being evaluated.</summary>
    private LengthUnit LengthUnit => Enum.IsDefined(typeof(LengthUnit), LengthUnitIndex)
        ? (LengthUnit)LengthUnitIndex : LengthUnit.Seconds;

    /// <summary>
    /// Null when the text does not parse; that keeps CanApplyLength false and shows the
    /// invalid-length text.
    /// </summary>
    private int? WantedFrames =>
        TimelineLength.TryParse(LengthText, LengthUnit, Project.AuthorFps, out int n) ? n : null;

    public bool CanApplyLength => WantedFrames is int n && n != Project.FrameCount;

    public string LengthPreview => WantedFrames is int n
        ? Localization.Loc.F("length.preview", TimelineLength.Clock(TimelineLength.SecondsOf(n, Project.AuthorFps)),
            n, Project.AuthorFps)
        : Localization.Loc.T("length.invalid");

    /// <summary>
    /// The warning appears only when shortening. Going from 120 frames to 96 reports 24.
    /// </summary>
    public string LengthWarning => WantedFrames is int n && n < Project.FrameCount
        ? Localization.Loc.F("length.shorter", Project.FrameCount - n) : "";

    public bool HasLengthWarning => LengthWarning.Length > 0;

    public string LengthNow => Localization.Loc.F("length.now", Project.FrameCount,
        TimelineLength.Clock(TimelineLength.SecondsOf(Project.FrameCount, Project.AuthorFps)));

    private void LengthChanged()
    {
        OnPropertyChanged(nameof(CanApplyLength));
        OnPropertyChanged(nameof(LengthPreview));
        OnPropertyChanged(nameof(LengthWarning));
        OnPropertyChanged(nameof(HasLengthWarning));
    }

    /// <summary>Called when the panel comes open, so it starts from the current
    /// length in the unit the dropdown remembers - typing a new value from that
    /// baseline is the whole point of the panel.</summary>
    public void PrepareLength()
    {
        LengthText = CurrentLengthIn(LengthUnit);
        OnPropertyChanged(nameof(LengthNow));
        LengthChanged();
    }

    private string CurrentLengthIn(LengthUnit unit)
    {
        double seconds = TimelineLength.SecondsOf(Project.FrameCount, Project.AuthorFps);
        // Seconds are rounded to two places and written with the invariant culture, so the decimal
        // separator is always '.'.
        return unit switch
        {
            LengthUnit.Frames => Project.FrameCount.ToString(),
            LengthUnit.Minutes => TimelineLength.Clock(seconds),
            _ => Math.Round(seconds, 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    [RelayCommand]
    private void ApplyLength()
    {
        if (WantedFrames is not int n || n == Project.FrameCount) return;
        // Playback stops before the length changes. The playhead is then pulled inside the new
        // range, so 50 frames with the playhead at 60 leaves it on 49.
        IsPlaying = false;
        Project.SetFrameCount(n);
        if (CurrentFrame >= n) CurrentFrame = n - 1;
        ShowNote(Localization.Loc.F("length.done", n, TimelineLength.Clock(TimelineLength.SecondsOf(n, Project.AuthorFps))));
        OnPropertyChanged(nameof(LengthNow));
        LengthChanged();
    }

    [RelayCommand]
    private void LengthPreset(string seconds)
    {
        // Switches the dropdown to index 1, so the preset text is read in that unit.
        LengthUnitIndex = 1;
        LengthText = seconds;
    }

    // --- audio markers ----
    public bool HasMarkers => MarkerChips.Count > 0;

    /// <summary>The markers row's height tracks either of its parts, so nothing is
    /// left empty when the project has one or the other but not both.</summary>
    public bool ShowAudioFooter => HasAudioRows || HasMarkers;

    [RelayCommand]
    private void AddMarker()
    {
        // The marker is stored in samples at the current frame. Its default name is numbered from
        // the current marker count plus one.
        long sample = AudioTime.FrameToSample(CurrentFrame, Project.AuthorFps);
        Project.Audio.AddMarker(sample,
            Localization.Loc.F("marker.default", Project.Audio.Markers.Count + 1), 0xFFFFD166);
        // The frame is shown one-based.
        ShowNote(Localization.Loc.F("marker.added", CurrentFrame + 1));
    }

    [RelayCommand]
    private void PreviousMarker() => GoToMarker(forward: false);

    [RelayCommand]
    private void NextMarker() => GoToMarker(forward: true);

    private void GoToMarker(bool forward)
    {
        long at = AudioTime.FrameToSample(CurrentFrame, Project.AuthorFps);
        // When no marker lies in that direction, the playhead stays where it is.
        if (Project.Audio.NextMarker(at, forward) is { } marker) GoTo(marker);
    }

    /// <summary>Approximate, as clicks always are: the marker is stored in audio
    /// samples, so the nearest cel column is whatever it rounds to.</summary>
    public void GoTo(AudioMarker marker) =>
        CurrentFrame = Math.Clamp(
            AudioTime.SampleToFrame(marker.Sample, Project.AuthorFps), 0, Project.FrameCount - 1);

    /// <summary>Annotates the ruler and rebuilds the chips.</summary>
    private void RefreshMarkers()
    {
        var markers = Project.Audio.Markers;
        var letterAt = new Dictionary<int, AudioMarker>();
        // When several markers round to the same frame, the last one in the list is the one the
        // ruler shows.
        foreach (var m in markers) letterAt[AudioTime.SampleToFrame(m.Sample, Project.AuthorFps)] = m;

        foreach (var h in FrameHeaders)
        {
            var marker = letterAt.GetValueOrDefault(h.Frame);
            h.MarkerName = marker?.Name;
            h.MarkerBrush = marker is not null ? new SolidColorBrush(Avalonia.Media.Color.FromUInt32(marker.Color)) : Brushes.Transparent;
        }

        var chips = new List<MarkerChip>(markers.Count);
        foreach (var m in markers) chips.Add(new MarkerChip(this, m));
        // A new list is assigned rather than the old one changed, so the property itself changes.
        MarkerChips = chips;
    }

    /// <summary>Whatever draws below this layer in the composite, skipping colour
    /// cards.</summary>
    public Layer? LayerBelow(Layer layer)
    {
        var layers = Project.Layers;
        // If the layer is not in the project, or only colour cards lie below it, the result is
        // null.
        for (int i = layers.Count - 1; i >= 0; i--)
            if (ReferenceEquals(layers[i], layer))
            {
                for (int j = i - 1; j >= 0; j--)
                    if (!layers[j].IsColorCard) return layers[j];
                return null;
            }
        return null;
    }

    /// <summary>What the layer button does: masks with whatever draws beneath, and
    /// says out loud when that is nothing rather than failing silently.</summary>
    public void MaskWithBelow(Layer layer)
    {
        if (LayerBelow(layer) is { } shape) MaskLayerWith(layer, shape);
        else ShowNote(Localization.Loc.T("mask.note.nobelow"));
    }

    /// <summary>The check is the link's existence, so re-picking the same shape on
    /// an already-masked layer leaves one link, never two.</summary>
    public void MaskLayerWith(Layer content, Layer shape)
    {
        // IsNone means no mask was made, so no note is shown and no refresh happens.
        if (Project.MaskWith(content, shape, NodeNames.NewName(NodeKind.Mask)).IsNone) return;
        ShowNote(Localization.Loc.F("mask.note.added", content.Name, shape.Name));
        RefreshCells();
    }

    public void MaskGroupWith(NodeId group, Layer shape)
    {
        // A count of 0 means nothing in the group was masked.
        if (Project.MaskGroupWith(group, shape, NodeNames.NewName(NodeKind.Mask)) == 0) return;
        ShowNote(Localization.Loc.F("mask.note.added", NodeNames.Of(Project, group), shape.Name));
        RefreshCells();
    }

    public void UnmaskGroup(NodeId group)
    {
        // A count of 0 means nothing was unmasked; the note and refresh are skipped.
        if (Project.UnmaskGroup(group) == 0) return;
        ShowNote(Localization.Loc.F("mask.note.removed", NodeNames.Of(Project, group)));
        RefreshCells();
    }

    /// <summary>Drops the whole mask, the shape belonging to it - so the button's
    /// check vanishes with it.</summary>
    public void UnmaskLayer(Layer layer)
    {
        if (!Project.Unmask(layer)) return;
        ShowNote(Localization.Loc.F("mask.note.removed", layer.Name));
        RefreshCells();
    }

    /// <summary>Armed on the mask rather than the layer: one stencil can carry any
    /// number of content, so each content just ships an independent switch that
    /// writes through to the same node. Called from the binding's set side, so it
    /// has to be a no-op without a link, or switching to the stencil (which carries
    /// none) would wipe the content's real setting.</summary>
    public void SetLayerMaskInverted(Layer layer, bool inverted)
    {
        var link = Project.MaskOf(layer);
        if (link is not null) Project.SetMaskInverted(link.Mask, inverted);
        RefreshCells();        // '⊖' on the content's button, '✂' on the stencil's
    }

    public void SetLayerMaskShapeShown(Layer layer, bool shown)
    {
        var link = Project.MaskOf(layer);
        if (link is not null) Project.SetMatteShown(link.Mask, shown);
        RefreshCells();        // '👁' on the stencil's button
    }

    public double OnionBefore
    {
        get => Onion.Before;
        // Slider values are rounded to whole frames, and every set goes through Normalized.
        set => Onion = (Onion with { Before = (int)Math.Round(value) }).Normalized();
    }

    public double OnionAfter
    {
        get => Onion.After;
        set => Onion = (Onion with { After = (int)Math.Round(value) }).Normalized();
    }

    public double OnionOpacity
    {
        get => Onion.Opacity;
        set => Onion = (Onion with { Opacity = value }).Normalized();
    }

    public string OnionText => $"−{Onion.Before} / +{Onion.After}";

    /// <summary>Hands back one of ColorPairs itself, never a hex typed in somewhere
    /// else, so "picked from the table" and "stored" are the same value by
    /// construction.</summary>
    [RelayCommand]
    private void PickOnionColors(string? index)
    {
        // The uint cast rejects negative and too-large indexes in one comparison; -1 becomes a
        // huge value and fails.
        if (!int.TryParse(index, out int i) || (uint)i >= (uint)OnionLook.ColorPairs.Count) return;
        var (before, after) = OnionLook.ColorPairs[i];
        Onion = Onion with { PreviousColor = before, NextColor = after };
    }

    /// <summary>The guide the panel edits: the chosen object's while one is
    /// selected, else the layer's own.</summary>
    public IPerspectiveHost PerspectiveHost =>
        Inspector?.Node is { IsNone: false } node && Project.GuideHost(node) is { } owner
            ? owner : Project.PerspectiveHostFor(ActiveLayer);

    public bool HasPerspective => PerspectiveHost.Perspective is not null;

    /// <summary>
    /// The owner is resolved the same way as PerspectiveHost: the inspector's node if it hosts a
    /// guide, else the layer's linked guide.
    /// </summary>
    public string PerspectiveOwner => PerspectiveHost is CanvasSettings
        ? Localization.Loc.T("persp.owner.sheet")
        : Localization.Loc.F("persp.owner.node", NodeNames.Of(Project,
            Inspector?.Node is { IsNone: false } n && Project.GuideHost(n) is not null
                ? n : Project.LinkedGuide(ActiveLayer)));

    /// <summary>
    /// Created on first use and reused after that.
    /// </summary>
    public PerspectivePanelViewModel PerspectivePanel =>
        _perspectivePanel ??= new PerspectivePanelViewModel(this);

    /// <summary>Asks the window to open the panel's native window - there is no
    /// Window here, and the panel must stay free to go off-window entirely.</summary>
    public event Action? PerspectivePanelRequested;

    [RelayCommand]
    private void OpenPerspectivePanel() => PerspectivePanelRequested?.Invoke();

    public bool PerspectiveVisible
    {
        get => PerspectiveHost.PerspectiveLook.Visible;
        set => PerspectiveHost.SetPerspectiveLook(PerspectiveHost.PerspectiveLook with { Visible = value });
    }

    /// <summary>The snap follows the tool: drawing and shape work take it, posing a
    /// deform's handles does not. The checkbox stays live either way - it is a setting.</summary>
    public bool ShowPerspectiveMagnet => HasPerspective
        && Tool is ToolKind.Brush or ToolKind.Fill or ToolKind.Line;

    public bool PerspectiveSnap
    {
        get => PerspectiveHost.PerspectiveLook.Snap;
        set => PerspectiveHost.SetPerspectiveLook(PerspectiveHost.PerspectiveLook with { Snap = value });
    }

    public double PerspectiveStrength
    {
        // Strength is stored as a fraction and shown as a percent: 0.35 shows as 35, and setting
        // 35 stores 0.35.
        get => Math.Round(PerspectiveHost.PerspectiveLook.Strength * 100);
        set => PerspectiveHost.SetPerspectiveLook(PerspectiveHost.PerspectiveLook with { Strength = (float)(value / 100) });
    }

    public bool PerspectivePressureFrees
    {
        get => PerspectiveHost.PerspectiveLook.PressureFrees;
        set => PerspectiveHost.SetPerspectiveLook(PerspectiveHost.PerspectiveLook with { PressureFrees = value });
    }

    public string PerspectiveName => PerspectiveHost.Perspective is { } p
        ? Localization.Loc.T("persp.kind." + p.Kind.ToString().ToLowerInvariant())
        : Localization.Loc.T("persp.none");

    /// <summary>Placing a fresh guide. The look carries over, and the lines are
    /// switched on so the new guide shows right away.</summary>
    [RelayCommand]
    private void UsePerspective(string? kind)
    {
        // An unknown or null kind is ignored. Enum.TryParse here is case-sensitive.
        if (!Enum.TryParse<PerspectiveKind>(kind, out var parsed)) return;
        PerspectiveHost.UsePerspective(parsed);
        // Set after UsePerspective, so the lines are switched on for the new guide.
        PerspectiveVisible = true;
        NotifyPerspective();
        ShowNote(Localization.Loc.F("persp.note.placed", PerspectiveName));
    }

    [RelayCommand]
    private void ClearPerspective()
    {
        PerspectiveHost.SetPerspective(null);
        NotifyPerspective();
    }
}
