using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;
using AppAnimation2d.Core.Samples;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;

namespace AppAnimation2d.App.ViewModels;

public sealed partial class MainViewModel
{
    // ---------- Perspectiva -----------------------------------------------

    private void NotifyPerspective()
    {
        // All of these are computed properties, so one call makes bindings re-read them and
        // refreshes the panel if it is open.
        OnPropertyChanged(nameof(PerspectiveHost));
        OnPropertyChanged(nameof(PerspectiveOwner));
        OnPropertyChanged(nameof(HasPerspective));
        OnPropertyChanged(nameof(PerspectiveVisible));
        OnPropertyChanged(nameof(PerspectiveName));
        OnPropertyChanged(nameof(ShowPerspectiveMagnet));
        OnPropertyChanged(nameof(PerspectiveSnap));
        OnPropertyChanged(nameof(PerspectiveStrength));
        OnPropertyChanged(nameof(PerspectivePressureFrees));
        _perspectivePanel?.Refresh();
    }

    /// <summary>Texto de la velocidad de reproducción, para el botón.</summary>
    public string PlaySpeedText => PlaySpeed switch { 0.25 => "¼×", 0.5 => "½×", 2 => "2×", _ => "1×" };

    public string PlaySpeedTip => Loc.F("tip.playspeed", PlaySpeedText);

    /// <summary>
    /// Speeds cycle in array order and wrap around. A PlaySpeed not in Speeds gives IndexOf -1, so
    /// the cycle starts again at the first entry.
    /// </summary>
    [RelayCommand]
    private void CyclePlaySpeed() =>
        PlaySpeed = Speeds[(Array.IndexOf(Speeds, PlaySpeed) + 1) % Speeds.Length];

    /// <summary>
    /// With a range set, first and last go to the range's ends instead of the whole animation's.
    /// </summary>
    [RelayCommand]
    private void FirstFrame() =>
        SetFrame(HasRange ? Range.Start : 0);

    [RelayCommand]
    private void LastFrame() =>
        SetFrame(HasRange ? Range.End : Project.FrameCount - 1);

    /// <summary>El tamaño de la interfaz: se le aplica a toda la ventana.</summary>
    public Avalonia.Media.ITransform InterfaceTransform =>
        new Avalonia.Media.ScaleTransform(InterfaceScale, InterfaceScale);

    /// <summary>
    /// Cambia el nivel de rendimiento de todo el proyecto a la vez.
    /// <para>
    /// El presupuesto de deshacer del historial cambia enseguida al del nuevo nivel.
    /// </para>
    /// </summary>
    public void ApplyProfile(PerformanceProfile profile)
    {
        Project.PerformanceProfile = profile;
        // The undo budget switches to the new level's value at once, not at the next edit.
        Project.History.MaxBytes = PerformanceBudget.For(profile).UndoBytes;
    }

    /// <summary>Lleva a la herramienta los últimos ajustes guardados.</summary>
    private void ApplySavedPreferences()
    {
        var saved = SettingsService.Current;
        BrushSize = saved.BrushSize;
        Smoothing = saved.Smoothing;
        Fidelity = saved.Fidelity;
        EditByDrawing = saved.EditByDrawing;
        StabilizerLength = saved.StabilizerLength;
        SimplifyStrokes = saved.SimplifyStrokes;
        SnapToStrokes = saved.SnapToStrokes;
        PressureCurve = PressureCurves.Parse(saved.PressureCurve);
        RasterHardness = saved.RasterHardness;
        PressureSensitive = saved.PressureSensitive;
        OutputFps = saved.OutputFps;
        LoopRange = saved.LoopPlayback;
        InterfaceScale = saved.InterfaceScale;
        // The saved monitor volume goes straight to the shared transport, as StartSound and
        // ScrubSound also do.
        AudioOutputService.Shared.Transport.MonitorGain = (float)saved.MonitorVolume;
        ApplyProfile(saved.Profile);
    }

    // ---------- Títere ----------------------------------------------------

    /// <summary>El panel flotante de títere debe abrirse: compartido con <c>ArmPuppet</c>.</summary>
    public event Action<PuppetAssistantViewModel>? PuppetAssistantRequested;

    public event Action<ImagePuppetAssistantViewModel>? ImagePuppetAssistantRequested;

    [RelayCommand]
    private void ArmPuppet()
    {
        // Only one assistant exists at a time. Whichever kind was open is disposed before a new
        // one is made.
        _puppet?.Dispose();
        _imagePuppet?.Dispose();
        _puppet = null;
        _imagePuppet = null;
        // Raster layers get the image assistant. Every other layer gets the one built from the
        // current frame and PuppetMarks.
        if (ActiveLayer.IsRaster)
        {
            _imagePuppet = new ImagePuppetAssistantViewModel(Project, ActiveLayer);
            ImagePuppetAssistantRequested?.Invoke(_imagePuppet);
            return;
        }
        _puppet = new PuppetAssistantViewModel(Project, ActiveLayer, CurrentFrame, PuppetMarks);
        PuppetAssistantRequested?.Invoke(_puppet);
    }

    // ---------- Operador de títeres --------------------------------------

    public PuppeteerViewModel Puppeteer => _puppeteer ??= new PuppeteerViewModel(this);

    public event Action? PuppeteerPanelRequested;

    [RelayCommand]
    private void OpenPuppeteerPanel() => PuppeteerPanelRequested?.Invoke();

    /// <summary>
    /// El operador añadió, renombró o cambió el tipo de un punto: las celdas de la línea de tiempo
    /// se vuelven a pintar.
    /// </summary>
    internal void RefreshTimelineCells() => RefreshCells();

    /// <summary>El atajo del parpadeo del operador: dispara la pastilla de <c>Blink</c>.</summary>
    [RelayCommand]
    private void BlinkShortcut() => Puppeteer.BlinkFromShortcut();

    /// <summary>
    /// The row holds one cell per frame of the project at the time it is built.
    /// </summary>
    private LayerRowViewModel PadRow(PosePad pad, int index, int depth)
    {
        var row = new LayerRowViewModel(Project, pad, index) { Depth = depth };
        for (var f = 0; f < Project.FrameCount; f++) row.Cells.Add(new CellViewModel(row, f));
        return row;
    }

    private void RefreshPadRow(LayerRowViewModel row)
    {
        var selected = ReferenceEquals(Puppeteer.Selected?.Pad, row.Pad);
        row.NameBackground = selected ? ActiveName : Brushes.Transparent;
        // La franja va de la primera clave a la última: fuera de ellas no hay movimiento que mostrar.
        var keys = row.Pad.Track.Keys;
        // With fewer than two keys, first is above last, so no cell falls inside the band.
        var first = keys.Count > 1 ? keys[0].Frame : int.MaxValue;
        var last = keys.Count > 1 ? keys[^1].Frame : int.MinValue;
        foreach (var cell in CellsToRefresh(row))
        {
            cell.Update(false, cell.Frame == CurrentFrame,
                selected && cell.Frame == CurrentFrame, false, row.Pad.Track.KeyAt(cell.Frame) is not null,
                cell.Frame >= first && cell.Frame <= last, false, false);
        }
    }

    /// <summary>
    /// Seleccionar la capa enfoca el panel lateral en ella.
    /// <para>
    /// En modo marionetista, un punto selecciona su pose; cualquier otra fila edita su nodo y el
    /// panel pasa al inspector normal.
    /// </para>
    /// </summary>
    public void FocusStructureRow(LayerRowViewModel row)
    {
        // A pose-pad row selects its pad and repaints the cells. Any other row goes to the
        // inspector.
        if (row.Pad is { } pad)
        {
            Puppeteer.SelectPad(pad.Id);
            RefreshCells();
        }
        else Inspector.Inspect(row.Node);
    }

    /// <summary>
    /// This must be mirrored by UnsubscribePuppeteer on the outgoing project.
    /// </summary>
    private void SubscribePuppeteer(AnimationProject value)
    {
        value.Changed += Puppeteer.Sync;
        value.StructureChanged += Puppeteer.Refresh;
    }

    private void UnsubscribePuppeteer(AnimationProject value)
    {
        value.Changed -= Puppeteer.Sync;
        value.StructureChanged -= Puppeteer.Refresh;
    }

    // ---------- Rango de reproducción ------------------------------------

    /// <summary>El rango en memoria, con los extremos acotados al proyecto abierto.</summary>
    public PlaybackRange Range => AnimaticView ? AnimaticRange : new PlaybackRange(RangeStart, RangeEnd, LoopRange).Clamped(Project.FrameCount);

    public bool HasRange => Range.IsSet;

    /// <summary>Otro rango distinto: el fondo de la línea de tiempo y el botón de reproducir.</summary>
    private void RangeChanged()
    {
        // Range and HasRange are computed, so they are announced by hand, and the commands gated
        // on HasRange re-query CanExecute.
        OnPropertyChanged(nameof(Range));
        OnPropertyChanged(nameof(HasRange));
        PlayRangeCommand.NotifyCanExecuteChanged();
        ClearRangeCommand.NotifyCanExecuteChanged();
        RefreshCells();
    }

    /// <summary>
    /// Un paso de la reproducción: el tiempo transcurrido desde el último, traducido a fotogramas.
    /// </summary>
    private void AdvancePlayback()
    {
        var now = PlaySeconds();
        // A gap longer than a quarter second counts as 0.25 s, so one late tick cannot throw the
        // playhead far ahead.
        var elapsed = Math.Min(now - _playLast, 0.25);
        _playLast = now;
        // Wall time is scaled by the speed: at 2×, 0.02 s of wall time becomes 0.04 project
        // seconds.
        _tickElapsed = elapsed * PlaySpeed;   // el impulso al audio, en segundos de proyecto
        if (AdvanceFromSound()) return;
        // The position moves by elapsed seconds times fps, so 0.04 s at 24 fps is 0.96 frames.
        // Wrap loops it within the range or reports the end.
        _playPosition = Range.Wrap(
            _playPosition + _tickElapsed * Project.AuthorFps, Project.FrameCount, out var ended);
        if (ended) _shownPosition = double.NaN; // the range's end is shown as it is, not glided past
        ShowPosition(_playPosition);
        // Playback stops only after ShowPosition, so the final frame is displayed.
        if (ended) IsPlaying = false;
    }

    [RelayCommand]
    private void SetRangeIn()
    {
        // If the end lies before the new start, or is unset at -1, the end moves to the last
        // frame.
        RangeStart = CurrentFrame;
        if (RangeEnd < CurrentFrame) RangeEnd = Project.FrameCount - 1;
    }

    [RelayCommand]
    private void SetRangeOut()
    {
        RangeEnd = CurrentFrame;
        // The start resets to 0 when it is unset or lies past the new end.
        if (RangeStart < 0 || RangeStart > CurrentFrame) RangeStart = 0;
    }

    /// <summary>
    /// -1 on both ends is the unset state that HasRange reads.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasRange))]
    private void ClearRange() => RangeStart = RangeEnd = -1;

    [RelayCommand(CanExecute = nameof(HasRange))]
    private void PlayRange()
    {
        // Stopping first lets the playhead move while stopped. Playback then starts again from the
        // range's start frame.
        IsPlaying = false;
        CurrentFrame = Range.StartFrame(CurrentFrame, Project.FrameCount);
        IsPlaying = true;
    }

    /// <summary>
    /// El rango se arrastra desde las marcas de la línea de tiempo. Se deja acotado al proyecto, y
    /// un extremo no puede pasar al otro.
    /// </summary>
    public void MoveRangeMarker(bool isStart, int frame)
    {
        // A value of -1 for the other end counts as frame 0. Moving the start to 30 while the end
        // is at 20 leaves the start at 20.
        frame = Math.Clamp(frame, 0, Project.FrameCount - 1);
        if (isStart) RangeStart = Math.Min(frame, Math.Max(RangeEnd, 0));
        else RangeEnd = Math.Max(frame, Math.Max(RangeStart, 0));
    }

    /// <summary>
    /// El rango no puede quedar fuera del proyecto: si el proyecto se acorta, los puntos guardados
    /// se ajustan al borde en vez de dejarlos colgados.
    /// </summary>
    private void ClampRange()
    {
        var clamped = new PlaybackRange(RangeStart, RangeEnd, true).Clamped(Project.FrameCount);
        if (clamped.Start != RangeStart) RangeStart = clamped.Start;
        if (clamped.End != RangeEnd) RangeEnd = clamped.End;
    }

    // ---------- Editar los fotogramas ------------------------------------
    //
    // Trabajan sobre la selección de fotogramas de la línea de tiempo.

    [RelayCommand]
    private void InsertFrames()
    {
        // The selection is inclusive, so frames 3 to 5 give a count of 3.
        var count = SelectionEnd - SelectionStart + 1;
        var at = SelectionStart;
        if (!Project.InsertFrames(at, count)) return;
        // The inserted frames become the selection, and the playhead goes to the first of them.
        SetSelection(at, at + count - 1);
        CurrentFrame = at;
    }

    [RelayCommand]
    private void RemoveFrames()
    {
        var start = SelectionStart;
        var count = SelectionEnd - SelectionStart + 1;
        if (!Project.RemoveFrames(start, count))
        {
            ShowNote(Loc.T("frames.note.last"));
            return;
        }
        // The playhead and a one-frame selection land where the removed block began, or on the new
        // last frame if the block ran to the end.
        var next = Math.Min(start, Project.FrameCount - 1);
        _selectionAnchor = next;
        SetSelection(next, next);
        CurrentFrame = next;
    }

    // ---------- Grabar voz y sonido --------------------------------------

    [RelayCommand]
    private async Task ToggleRecording()
    {
        if (IsRecording) await FinishRecordingAsync();
        else StartRecording();
    }

    private void StartRecording()
    {
        // A new take cannot start while the previous one is still being finished.
        if (_finishing) return;
        // Playback is stopped first, so setting IsPlaying below starts a fresh pass with recording
        // already set.
        IsPlaying = false;
        _take = new CaptureTake();
        IsRecording = true;
        IsPlaying = true;   // montar la ventana de reproducción: sin salida no hay mezclador que grabe
        // Capture is tied to the play id of the pass just started. On failure, every flag set
        // above is rolled back.
        if (!_soundDriven || !AudioOutputService.Shared.StartCapture(_take, _soundId))
        {
            IsPlaying = false;
            IsRecording = false;
            _take = null;
            ShowNote(Loc.T("record.nomic"));
            return;
        }
        // The loop is kept so the take's anchor can be mapped back onto the timeline when the take
        // is placed.
        _takeLoop = _soundLoop;
        // Each take gets its own file in the temp folder, deleted once the take has been placed.
        _takePath = Path.Combine(Path.GetTempPath(), "motloop-takes", Guid.NewGuid().ToString("N") + ".pcm");
        Directory.CreateDirectory(Path.GetDirectoryName(_takePath)!);
        _takeStop = new CancellationTokenSource();
        // The writer receives the take, path and token as arguments because the fields are reset
        // while it may still be running.
        _takeWriter = Task.Run(() => WriteTakeAsync(_take, _takePath, _takeStop.Token));
        // The timer is created once and reused for later takes.
        _takeTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(80), DispatcherPriority.Background,
            (_, _) => ShowTakeProgress());
        _takeTimer.Start();
        ShowTakeProgress();
    }

    /// <summary>
    /// El escritor de la pasada: no toca variables compartidas, solo a su propio <see cref="CaptureTake"/>
    /// y al archivo — que será la grabación del clip cuando acabe. A la parada vacía lo que quedaba.
    /// </summary>
    private static async Task WriteTakeAsync(CaptureTake take, string path, CancellationToken token)
    {
        var scratch = new byte[256 * 1024];
        await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024);
        while (!token.IsCancellationRequested)
        {
            // Drains until the take is empty, then waits 30 ms before checking again.
            while (take.Drain(file, scratch) > 0) { }
            try { await Task.Delay(30, token); }
            catch (OperationCanceledException) { break; }
        }
        // This final drain picks up whatever arrived after the last pass, before the file is
        // closed.
        while (take.Drain(file, scratch) > 0) { }
    }

    private void ShowTakeProgress()
    {
        var take = _take;
        if (take is null) return;
        // Take frames are 48 kHz samples, so 96000 frames show as 0:02.
        var seconds = take.Frames / 48000.0;
        RecordText = Loc.F("record.running", TimeSpan.FromSeconds(seconds).ToString(@"m\:ss"));
        // El medidor del panel: sube enseguida y baja con calma, como los de un mezclador.
        var db = AudioGain.ToDb(take.TakePeak());
        // Each tick keeps 85% of the previous level unless the new peak is higher. -60 dB maps to
        // 0 and 0 dB to 1, so -30 dB gives 0.5.
        InputLevel = Math.Max(InputLevel * 0.85, (db - -60f) / 60f);
    }

    /// <summary>Para la captura, vacía lo que quedaba y coloca la grabación en la escena.</summary>
    private async Task FinishRecordingAsync()
    {
        var take = _take;
        // _finishing also blocks a second finish while one is already awaiting.
        if (take is null || _takeStop is null || _takeWriter is null || _takePath is not { } path || _finishing) return;
        _finishing = true;
        // Capture stops before the writer is cancelled, so its final drain sees every frame the
        // capture produced.
        AudioOutputService.Shared.StopCapture();
        _takeTimer?.Stop();
        _takeStop.Cancel();
        await _takeWriter;      // el archivo queda entero: todo antes de este punto estaba ya en él
        // Se para la reproducción que la grabación montó; la interfaz vuelve a reposo y la zona de
        // aviso se borra.
        IsPlaying = false;
        IsRecording = false;
        InputLevel = 0;
        RecordText = "";
        // Cleared before placement awaits, so ShowTakeProgress does nothing more for this take.
        _take = null;
        // The temp file is deleted and _finishing is reset even if placement throws.
        try { await PlaceTakeAsync(take, path); }
        finally { File.Delete(path); _finishing = false; }
    }

    /// <summary>
    /// La grabación como un asset y un clip en una pista de tomas.
    /// </summary>
    private async Task PlaceTakeAsync(CaptureTake take, string path)
    {
        // A take with no anchor, or shorter than 0.2 s (9600 frames), is dropped with a note and
        // nothing is added.
        if (take.Anchor < 0 || take.Frames < 48000 * 0.2)
        {
            ShowNote(Loc.T("record.empty"));
            return;
        }
        // For example, 20 ms of offset adds 960 frames on top of the device latency.
        var latency = (long)(AudioOutputService.DeviceLatencyFrames
                      + SettingsService.Current.AudioLatencyMs * 48000 / 1000.0);   // compensación de la señal retardada
        // El dispositivo reproducía este punto de la escena con retardo; lo que caería antes del
        // inicio se recorta de la cabeza de la toma.
        var position = take.Anchor - latency;
        // With an anchor of 500 and a latency of 960, the position is -460, so 460 frames are
        // trimmed from the head and the clip starts where timeline sample 0 maps.
        var skip = Math.Max(0, -position);
        // The mapping uses the loop recorded when the take started, not the one playing now.
        var start = _takeLoop.Map(Math.Max(0, position), out _);
        var name = Loc.F("record.take", Project.Audio.Assets.Count + 1);
        var asset = await _projects.AssetFromTakeAsync(path, name);
        if (asset is null) return;
        var audio = Project.Audio;
        audio.AddAsset(asset);
        // The clip is at least one frame long, even if the skip covers the whole asset.
        var length = Math.Max(1, asset.LengthSamples - skip);
        // The asset is added outside the group. Track, clip and selection fall in one history
        // group, so a single undo takes the placed clip back out.
        using (audio.History.Group())
        {
            var track = AudioTakes.TrackFor(audio, Loc.T("record.track"), start, start + length);
            var clip = audio.AddClip(track, new AudioClip(asset.Id, start, skip, length));
            SelectAudioClip(track, clip);
        }
        ShowNote(take.DroppedFrames > 0
            ? Loc.T("record.dropped")
            : Loc.F("record.done", name));
    }
    // ---------- Huesos de la capa actual ----------------------------------

    /// <summary>¿La capa lleva malla? El bloque de la barra se lee de aquí.</summary>
    public bool HasRig => ActiveLayer.HasRig;

    /// <summary>¿Hay llave de movimiento en este mismo fotograma?</summary>
    public bool HasRigKeyHere => ActiveLayer.HasRigKey(CurrentFrame);

    /// <summary>El interruptor que muestra u oculta los deformadores de la capa.</summary>
    public bool ShowDeformers
    {
        get => ActiveLayer.ShowDeformers;
        set
        {
            // On a locked layer the write is dropped and no change is announced.
            if (IsLayerLocked()) return;
            ActiveLayer.ShowDeformers = value;
            OnPropertyChanged(nameof(ShowDeformers));
        }
    }

    private void NotifyRig()
    {
        foreach (var name in RigChanged) OnPropertyChanged(name);
    }

    // Fija la llave de movimiento con la pose del fotograma actual.
    [RelayCommand]
    private void AddRigKey()
    {
        if (IsLayerLocked() || ActiveLayer.Rig is not { } rig) return;
        ActiveLayer.SetRigKey(CurrentFrame, rig.PoseAt(CurrentFrame));
    }

    [RelayCommand]
    private void RemoveRigKey()
    {
        if (IsLayerLocked()) return;
        ActiveLayer.RemoveRigKey(CurrentFrame);
    }

    /// <summary>
    /// Borra las llaves de movimiento de la capa.
    /// </summary>
    [RelayCommand]
    private void ClearRigKeys()
    {
        if (IsLayerLocked()) return;
        ActiveLayer.ClearRigKeys();
    }

    // Pasar todo el movimiento de la malla a fotogramas fijos.
    [RelayCommand]
    private void BakeRig()
    {
        if (IsLayerLocked()) return;
        // The whole animation is baked, from the first frame to the last.
        var converted = ActiveLayer.BakeRig(0, Project.FrameCount - 1);
        ShowNote(Loc.F("rig.note.baked", converted));
    }

    [RelayCommand]
    private void RemoveRig()
    {
        if (!IsLayerLocked()) ActiveLayer.SetRig(null);
    }

    [RelayCommand]
    private void RemoveLastBone()
    {
        // If WithoutLastBone yields null, the rig is left as it is.
        if (IsLayerLocked() || ActiveLayer.Rig?.WithoutLastBone() is not { } rig) return;
        ActiveLayer.SetRig(rig);
    }

    [RelayCommand]
    private void ToggleDeformers() => ShowDeformers = !ShowDeformers;

    public event Action<RigCheckViewModel>? RigCheckRequested;

    private bool CanTestBend() => Project.HasController(ActiveLayer);

    /// <summary>Comprobar la doblez de las articulaciones: doblar el controlador para ver cómo queda.</summary>
    [RelayCommand(CanExecute = nameof(CanTestBend))]
    private void TestBend() => RigCheckRequested?.Invoke(new RigCheckViewModel(Project, ActiveLayer, CurrentFrame));

    /// <summary>
    /// La selección de trazos del lienzo: la que manda a la hora de poner una articulación o separar
    /// una pieza. Se inyecta con el lienzo.
    /// </summary>
    public IStrokeSelection? StrokeSelection { get; set; }

    // ---------- Unir ------------------------------------------------------

    public bool IsPatchOn => Project.IsPatchOn(ActiveLayer);

    /// <summary>Los botones que dependen de la selección de trazos: un aviso a todos basta.</summary>
    public void NotifyStrokeSelection()
    {
        JointCommand.NotifyCanExecuteChanged();
        SplitPieceCommand.NotifyCanExecuteChanged();
    }

    // Los botones de juntar, el interruptor y la prueba de doblez dependen de la capa y de la
    // estructura: un aviso a todos.
    private void RefreshRigPieceCommands()
    {
        NotifyStrokeSelection();
        TogglePatchCommand.NotifyCanExecuteChanged();
        TestBendCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsPatchOn));
    }

    /// <summary>
    /// El punto de la articulación: con trazos elegidos en la capa activa, a partir de su caja; sin
    /// ellos, lo decide el proyecto. <c>null</c> si no hay dónde ponerla.
    /// </summary>
    private System.Numerics.Vector2? JointCenter()
    {
        // The selection's bounds only count when the selection is on the active layer. Otherwise
        // the project picks the spot on its own.
        var bounds = StrokeSelection is { HasSelection: true } sel
                     && ReferenceEquals(sel.SelectionLayer, ActiveLayer)
            ? sel.SelectionBounds : null;
        return Project.JointCenterFor(ActiveLayer, CurrentFrame, bounds);
    }

    /// <summary>A joint goes on an unlocked vector layer, where there is a spot for it.</summary>
    private bool CanAddJoint() =>
        !ActiveLayer.IsRaster && !ActiveLayer.IsLocked && JointCenter() is not null;

    [RelayCommand(CanExecute = nameof(CanAddJoint))]
    private void Joint()
    {
        // Checked again when the command runs, because CanExecute may not have been re-queried
        // since the lock or selection changed.
        if (IsLayerLocked() || JointCenter() is not { } center) return;
        var spec = new JointSpec(center.X, center.Y, AnimationProject.DefaultJointRadius);
        // The joint is drawn with the current brush style, swatch colour and brush size.
        Project.AddJoint(ActiveLayer, CurrentFrame, spec,
            BrushStyle, SelectedSwatch.Color.ToUInt32(), (float)BrushSize);
    }

    private bool CanSplitPiece() =>
        StrokeSelection is { HasSelection: true } sel && sel.SelectionLayer is { IsRaster: false };

    /// <summary>
    /// Mover los trazos elegidos a una pieza nueva del personaje, que pasa a ser la capa activa.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSplitPiece))]
    private void SplitPiece()
    {
        // The lock is checked on the selection's layer, where the strokes come from, not on the
        // active layer.
        if (StrokeSelection is not { HasSelection: true } source || source.SelectionLayer is not { IsRaster: false } body
            || IsLayerLocked(body)) return;
        var newId = Project.SplitPieceToLayer(
            body.Node, source.SelectedStrokes, Loc.T("rig.piece.default"), CurrentFrame);
        // A none id means nothing was split, and the active layer stays as it was.
        if (newId.IsNone) return;
        if (Project.FindLayer(newId) is { } piece) ActiveLayer = piece;
    }

    private bool CanTogglePatch() =>
        !Project.PatchTargetOf(ActiveLayer).IsNone || Project.PieceBelow(ActiveLayer) is not null;

    /// <summary>
    /// Lleva el último retoque a los bloques seleccionados.
    /// </summary>
    [RelayCommand]
    private void ApplyRetouchToBlock()
    {
        var done = Project.ApplyLastRetouchToBlock();
        ShowNote(done > 0 ? Loc.F("retouch.block.done", done) : Loc.T("retouch.block.none"));
        RefreshCells();
    }

    /// <summary>Pega o despega la capa activa de la que tiene debajo.</summary>
    [RelayCommand(CanExecute = nameof(CanTogglePatch))]
    private void TogglePatch() => SetLayerJoined(ActiveLayer, !IsPatchOn);

    /// <summary>Pega o despega una capa cualquiera de la que tiene debajo. Lo usa el clic en la fila.</summary>
    public void SetLayerJoined(Layer layer, bool on)
    {
        // The note and refresh only happen when SetPatch reports a change.
        if (!Project.SetPatch(layer, on)) return;
        if (Project.PieceBelow(layer) is { } bottom)
            ShowNote(Loc.F(on ? "join.note.on" : "join.note.off", layer.Name, bottom.Name));
        RefreshCells();
        RefreshRigPieceCommands();
    }

    private bool CanJoinSelected() => SelectedLayers().Count > 1;

    [RelayCommand(CanExecute = nameof(CanJoinSelected))]
    private void JoinSelected()
    {
        var layers = SelectedLayers();
        Project.JoinPieces(layers);
        ShowNote(Loc.F("join.note.many", layers.Count));
        RefreshCells();
        RefreshRigPieceCommands();
    }

    [RelayCommand(CanExecute = nameof(CanUseFile))]
    private async Task NewBallSample()
    {
        // Declining the unsaved-changes prompt leaves the current project open.
        if (!await ConfirmLeaveAsync(Views.UnsavedContext.NewProject)) return;
        Project = await _projects.LoadBundledSampleAsync("pelota-que-rebota.a2d");
        BeginDocument(null);  // igual que cualquier proyecto nuevo
    }

    /// <summary>Abre el ejemplo de la cara sin preguntar: es un documento nuevo.</summary>
    public void StartFaceSample()
    {
        // Unlike the New…Sample commands, this opens without asking about unsaved changes.
        Project = _projects.AdoptSample(FaceSample.Build(FacePartName));
        BeginDocument(null);
    }

    [RelayCommand(CanExecute = nameof(CanUseFile))]
    private async Task NewFaceSample()
    {
        if (!await ConfirmLeaveAsync(Views.UnsavedContext.NewProject)) return;
        Project = _projects.AdoptSample(FaceSample.Build(FacePartName));
        BeginDocument(null);
        // El ejemplo es para marionetear: el panel se lo ponemos delante.
        PuppeteerPanelRequested?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanUseFile))]
    private async Task NewHeadTurnSample()
    {
        if (!await ConfirmLeaveAsync(Views.UnsavedContext.NewProject)) return;
        Project = _projects.AdoptSample(HeadTurnSample.Build(FacePartName));
        BeginDocument(null);
        PuppeteerPanelRequested?.Invoke();
        // The sample must build at least one pad, or indexing Pads[0] throws.
        Puppeteer.SelectPad(Project.Pads[0].Id);
    }

    [RelayCommand(CanExecute = nameof(CanUseFile))]
    private async Task NewSmoothTurnSample()
    {
        if (!await ConfirmLeaveAsync(Views.UnsavedContext.NewProject)) return;
        Project = _projects.AdoptSample(SmoothTurnSample.Build(FacePartName));
        // Igual que los otros ejemplos: arranca como un documento nuevo.
        BeginDocument(null);
        PuppeteerPanelRequested?.Invoke();
        Puppeteer.SelectPad(Project.Pads[0].Id);
    }

    /// <summary>
    /// Any part not listed here, including enum members added later, gets the blink name.
    /// </summary>
    public static string FacePartName(FacePart part) => part switch
    {
        FacePart.Style            => Loc.T("sample.face"),
        FacePart.SatCharacter     => Loc.T("sample.face.face"),
        FacePart.ShellHead        => Loc.T("sample.face.head"),
        FacePart.EyeLeft          => Loc.T("sample.face.lefteye"),
        FacePart.PupilLeft        => Loc.T("sample.face.leftpupil"),
        FacePart.EyeRight         => Loc.T("sample.face.righteye"),
        FacePart.PupilRight     => Loc.T("sample.face.rightpupil"),
        FacePart.Nose             => Loc.T("sample.face.nose"),
        FacePart.Mouth            => Loc.T("sample.face.mouth"),
        FacePart.Gaze             => Loc.T("sample.face.gaze"),
        FacePart.ShellHeadBelow   => Loc.T("sample.head"),
        FacePart.EarLeft          => Loc.T("sample.face.leftear"),
        FacePart.EarRight         => Loc.T("sample.face.rightear"),
        FacePart.HairRoot         => Loc.T("sample.face.hair"),
        FacePart.HeadTurn         => Loc.T("sample.face.turn"),
        FacePart.SmoothTurn       => Loc.T("sample.smooth"),
        FacePart.NeckBelow        => Loc.T("sample.face.neck"),
        _                         => Loc.T("sample.face.blink"),
    };

    // ---------- Sombreado al dibujar -------------------------------------

    public bool IsShadeShadow
    {
        get => ShadeMode == ShadeMode.Shadow;
        set { PickShade(value, ShadeMode.Shadow); }
    }

    public bool IsShadeLight
    {
        get => ShadeMode == ShadeMode.Light;
        set { PickShade(value, ShadeMode.Light); }
    }

    public bool IsShadeNormal
    {
        get => ShadeMode == ShadeMode.Normal;
        set { PickShade(value, ShadeMode.Normal); }
    }

    /// <summary>
    /// El grupo de sombras entero. En una capa raster se muestra con <see cref="RasterShading"/>
    /// puesto y allí donde se ve la casilla <see cref="ShowRasterShadeToggle"/>; en una vectorial,
    /// dibujando sobre el color de fondo con una herramienta de dibujo, el cubo o la fuente.
    /// </summary>
    public bool ShowShadeOptions
    {
        get
        {
            if (ActiveLayer.IsRaster)
                return RasterShading && ShowRasterShadeToggle;
            return DrawArt == ArtLayer.BackgroundColor && (IsDrawingTool || Tool is ToolKind.Cup or ToolKind.Fountain);
        }
    }

    /// <summary>
    /// La casilla <c>Color</c>: solo en una capa raster, con el pincel o la fuente.
    /// </summary>
    public bool ShowRasterShadeToggle
    {
        get
        {
            if (!ActiveLayer.IsRaster)
                return false;
            return Tool is ToolKind.Brush or ToolKind.Fountain;
        }
    }

    /// <summary>
    /// La opción de cortar solo se ofrece en capas vectoriales.
    /// </summary>
    public bool ShowCutOption => !ActiveLayer.IsRaster;

    /// <summary>
    /// Estilo único entre las tres casillas: marcar una la elige y quita el corte; desmarcar la
    /// elegida solo avisa de su propiedad, para que vuelva a leerse.
    /// </summary>
    private void PickShade(bool on, ShadeMode mode)
    {
        // Unchecking the current box does not change the mode. Re-announcing its property makes
        // the box read true again, so one of the three always stays checked.
        if (on)
        {
            ShadeMode = mode;
            ShadeCut = false;
        }
        else OnPropertyChanged(mode switch
        {
            ShadeMode.Normal => nameof(IsShadeNormal),
            ShadeMode.Light => nameof(IsShadeLight),
            _ => nameof(IsShadeShadow),
        });
    }
}
