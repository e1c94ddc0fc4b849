using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.Views;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Autosave;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// The application's view-model. Owns the current project, the playhead, the active layer, and
/// routes every command through the project's command history.
/// </summary>
public sealed partial class MainViewModel
{
	public bool IsExportDialogOpen { get; set; }
	public event Action? ExportDialogCloseRequested;

	public string ProjectPath => _projects.Session.Path;
	public bool HasUnsavedChanges => _projects.Session.HasChanges;
	public bool IsStoryboardWorkspace => Workspaces?.IsStoryboard ?? false;

	/// <summary>
	/// Opens <paramref name="path"/> as this window's project without raising a save dialog to
	/// reconcile unsaved changes. The caller decides first.
	/// </summary>
	public async Task OpenProjectQuietAsync(string path, CancellationToken cancellationToken)
	{
		// BeginDocument must follow the assignment: it bumps the autosave generation and drops the
		// previous document's snapshot. Null gives the document a fresh id and no adopted
		// snapshot.
		Project = await _projects.LoadQuietAsync(path, cancellationToken);
		BeginDocument(null);
	}

	/// <summary>Saves this window's project to <paramref name="path"/>.</summary>
	public Task SaveProjectQuietAsync(string path, CancellationToken cancellationToken) =>
		_projects.SaveQuietAsync(Project, CurrentFrame, path, cancellationToken);

	// The storyboard timing in force: the project's, or, when looping, a whole number of passes.

	private PlaybackRange AnimaticRange => Project.Storyboard.AnimaticRange(Project.FrameCount, AnimaticLoop);

	/// <summary>True when the panels need more frames than the animation has.</summary>
	public bool StoryOverflows => AnimaticView && Project.Storyboard.TotalFrames > Project.FrameCount;

	public string StoryOverflowText => Loc.F("story.animatic.overflow",
		Seconds(Project.Storyboard.TotalFrames), Seconds(Project.FrameCount));

	/// <summary>
	/// The Math.Max guard keeps a zero frame rate from dividing by zero. At 24 fps, 36 frames reads
	/// "1.5" with the user's decimal separator.
	/// </summary>
	private string Seconds(int frames) =>
		((double)frames / Math.Max(1, Project.AuthorFps)).ToString("0.0",
			System.Globalization.CultureInfo.CurrentCulture);

	private void NotifyAnimatic()
	{
		RangeChanged();
		OnPropertyChanged(nameof(StoryOverflows));
		OnPropertyChanged(nameof(StoryOverflowText));
		_story?.RefreshShotMarks();
	}

	/// <summary>Plays the storyboard, starting at the selected panel rather than the beginning.</summary>
	[RelayCommand]
	private void PlayAnimatic()
	{
		// A second press stops playback rather than restarting it.
		if (IsPlaying)
		{
			IsPlaying = false;
			return;
		}
		AnimaticView = true;
		// index is -1 when nothing is selected or the selected panel is not in the storyboard;
		// play then starts at frame 0.
		var index = Story.Selected is { } selected ? Project.Storyboard.IndexOf(selected.Id) : -1;
		var start = index >= 0 ? Project.Storyboard.StartAt(index) : 0;
		// The playhead jumps only when it is outside the selected panel, so resuming inside it
		// continues from where it stands. The clamp puts a panel starting past the animation's end
		// on the last frame.
		if (Project.Storyboard.PanelAt(CurrentFrame) != index || index < 0)
			CurrentFrame = Math.Clamp(start, 0, Project.FrameCount - 1);
		IsPlaying = true;
	}

	internal Task ExportAnimaticAsync(bool numbers) => RunBusyAsync(async () =>
	{
		await _projects.ExportAnimaticAsync(Project, numbers);
	});

	internal Task ExportStorySheetAsync() => RunBusyAsync(async () =>
	{
		await _projects.ExportStorySheetAsync(Project);
	});

	/// <summary>Stretches the work to fit the storyboard rather than cutting the panels short.</summary>
	[RelayCommand]
	private void FitAnimationToStory()
	{
		// This only grows: an animation longer than the storyboard keeps its length.
		if (Project.Storyboard.TotalFrames > Project.FrameCount)
			Project.SetFrameCount(Project.Storyboard.TotalFrames);
		NotifyAnimatic();
	}

	public bool IsArtDetail
	{
		get => DrawArt == ArtLayer.Detail;
		set => PickArt(value, ArtLayer.Detail);
	}

	public bool IsArtLine
	{
		get => DrawArt == ArtLayer.Line;
		set => PickArt(value, ArtLayer.Line);
	}

	public bool IsArtTone
	{
		get => DrawArt == ArtLayer.Tone;
		set => PickArt(value, ArtLayer.Tone);
	}

	public bool IsArtColor
	{
		get => DrawArt == ArtLayer.Color;
		set => PickArt(value, ArtLayer.Color);
	}

	public bool IsArtUnderlay
	{
		get => DrawArt == ArtLayer.Underlay;
		set => PickArt(value, ArtLayer.Underlay);
	}

	// The eye toggle next to the options picker. Any number of categories can be off at once.

	public bool ShowsDetail { get => Shows(ArtLayer.Detail); set => SetShown(ArtLayer.Detail, value); }
	public bool ShowsLine { get => Shows(ArtLayer.Line); set => SetShown(ArtLayer.Line, value); }
	public bool ShowsTone { get => Shows(ArtLayer.Tone); set => SetShown(ArtLayer.Tone, value); }
	public bool ShowsColor { get => Shows(ArtLayer.Color); set => SetShown(ArtLayer.Color, value); }
	public bool ShowsUnderlay { get => Shows(ArtLayer.Underlay); set => SetShown(ArtLayer.Underlay, value); }

	/// <summary>
	/// There is one bit per category, set when hidden: category value 3 is bit 8. A zero mask shows
	/// everything.
	/// </summary>
	private bool Shows(ArtLayer art) => (HiddenArts & (1 << (int)art)) == 0;

	private void SetShown(ArtLayer art, bool shown)
	{
		// Only that category's bit changes; the others keep their state.
		HiddenArts = shown ? HiddenArts & ~(1 << (int)art) : HiddenArts | (1 << (int)art);
	}

	// Only the one being switched on means anything; the one it replaces announces itself.
	private void PickArt(bool on, ArtLayer art)
	{
		// Switching a toggle off leaves DrawArt as it was, so its getter still reads true. Raising
		// the change makes the bound control show that again. Unlisted values report as Line.
		if (on) { SetDrawArt(art); return; }
		OnPropertyChanged(art switch
		{
			ArtLayer.Detail => nameof(IsArtDetail),
			ArtLayer.Tone => nameof(IsArtTone),
			ArtLayer.Color => nameof(IsArtColor),
			ArtLayer.Underlay => nameof(IsArtUnderlay),
			_ => nameof(IsArtLine),
		});
	}

	/// <summary>Moves drawing to another streaming category. Nothing already drawn moves.</summary>
	public void SetDrawArt(ArtLayer art)
	{
		// Choosing the current category again shows no note.
		if (DrawArt == art) return;
		DrawArt = art;
		ShowNote(Loc.F("art.note", Loc.T(ArtLayers.Key(art))));
	}

	// Walks Line → Color → Tone → Underlay → Detail, then back to Line.
	[RelayCommand]
	private void CycleArt() => SetDrawArt(DrawArt switch
	{
		ArtLayer.Line => ArtLayer.Color,
		ArtLayer.Color => ArtLayer.Tone,
		ArtLayer.Tone => ArtLayer.Underlay,
		ArtLayer.Underlay => ArtLayer.Detail,
		_ => ArtLayer.Line,
	});

	// Sorts what has already been drawn, which nothing else will: moving a colour does not
	// recolour its outline, and recolouring an outline does not reveal the line the colour was
	// hiding. Everything kept is still there after the split.

	[RelayCommand]
	private void SplitArt()
	{
		if (IsLayerLocked()) return;
		var moved = Project.SplitLineAndColor(ActiveLayer);
		ShowNote(moved == 0 ? Loc.T("art.split.none") : Loc.F("art.split.done", moved));
	}

	/// <summary>
	/// The transfer queue. Built lazily so a window that never transfers anything does not pay for
	/// it, and so that the part that knows the window exists is created with it.
	/// </summary>
	public ExportQueueViewModel ExportQueue => _exportQueue ??= new ExportQueueViewModel(this);
	public event Action? ExportDialogRequested;

	[RelayCommand]
	private void OpenExport() => ExportDialogRequested?.Invoke();

	// ---------------------------------------------------------------------------------------
	// Audio

	[RelayCommand(CanExecute = nameof(CanUseFile))]
	private Task ExportAudio() =>
		RunBusyAsync(async () => await _projects.ExportAudioAsync(Project));

	[RelayCommand(CanExecute = nameof(CanUseFile))]
	private Task ExportStems() =>
		RunBusyAsync(async () => await _projects.ExportStemsAsync(Project));

	// The picker and the import itself are separate so the same code serves the dialog, the
	// import menu, and drag-and-drop.
	[RelayCommand]
	private async Task ImportAudio()
	{
		var files = await _projects.PickAudioFilesAsync();
		await ImportAudioAsync(files);
	}

	public async Task ImportAudioAsync(IReadOnlyList<AudioFileData> files, int alreadyFailed = 0)
	{
		var failed = alreadyFailed;
		AudioAsset? last = null;
		// The start is taken once, so every file in the batch lands at the same playhead sample.
		var start = AudioTime.FrameToSample(CurrentFrame, Project.AuthorFps);
		for (var i = 0; i < files.Count; i++)
		{
			// At most 20 files are taken per import, and the rest count as failed. Dropping 25
			// files adds 5 to the failure count.
			if (i >= 20)
			{
				failed += files.Count - i;
				break;
			}
			var file = files[i];
			var asset = new AudioAsset(Guid.NewGuid(), file.Name, file.Extension, file.Data);
			// A file that does not decode is counted and skipped before anything is added to the
			// project.
			if (await _projects.DecodeAudioAsync(asset) is null) { failed++; continue; }
			Project.Audio.AddAsset(asset);
			AudioImport.Place(Project.Audio, asset, file.Name, start);
			last = asset;
		}
		// Only the last added file is named. The failure total includes alreadyFailed from the
		// caller.
		if (last is not null) ShowNote(AudioNote(last));
		if (failed > 0) await _projects.ShowErrorAsync(Loc.F("audio.error.some", failed));
	}

	private string AudioNote(AudioAsset asset)
	{
		var length = AudioTime.ToSeconds(asset.LengthSamples);
		var span = System.TimeSpan.FromSeconds(length).ToString(@"m\:ss");
		// This compares the clip's end in seconds with the animation's length. At 24 fps, frame 48
		// is 2 s, so a 5 s clip ends at 7 s and counts as longer in a 6 s animation. The frame
		// shown to the user is 1-based.
		var over = (double)CurrentFrame / Project.AuthorFps + length > Project.DurationSeconds;
		return over
			? Loc.F("audio.note.longer", asset.Name, span, CurrentFrame + 1)
			: Loc.F("audio.note.added", asset.Name, span, CurrentFrame + 1);
	}

	public bool HasAudioRows => AudioRows.Count > 0;
	public string MasterRowText => Loc.F("audio.master.row", Project.Audio.MasterDb.ToString("+0.0;-0.0;0"));

	/// <summary>
	/// Brings the rows into step with the tracks. A move only needs new positions; a change in
	/// which tracks exist replaces them all, because building a row is the expensive part and
	/// most edits — trim, gain, an envelope point — change none of that.
	/// </summary>
	private void RefreshAudioRows()
	{
		AudioInspector.Refresh();
		OnPropertyChanged(nameof(MasterRowText));
		RefreshMarkers();
		var tracks = Project.Audio.Tracks;
		// Rows match tracks by reference and position. A reorder, add or remove rebuilds the whole
		// list.
		if (SameTracks(tracks))
		{
			foreach (var row in AudioRows) row.Refresh();
			return;
		}
		var rows = new List<AudioTrackRowViewModel>(tracks.Count);
		foreach (var track in tracks) rows.Add(new AudioTrackRowViewModel(this, track));
		AudioRows = rows;
	}

	private bool SameTracks(IReadOnlyList<AudioTrack> tracks)
	{
		if (tracks.Count != AudioRows.Count) return false;
		for (var i = 0; i < tracks.Count; i++)
			if (!ReferenceEquals(tracks[i], AudioRows[i].Track)) return false;
		return true;
	}

	/// <summary>Grows the animation so that <paramref name="sample"/> plays, if it passes the end.</summary>
	public void FitAnimationTo(long sample)
	{
		// Samples run at 48000 per second, rounded up so a partial frame still counts. At 24 fps,
		// sample 100000 needs 50 frames and 100001 needs 51. The animation only grows.
		var needed = (int)Math.Ceiling(sample * (double)Project.AuthorFps / 48000d);
		if (needed > Project.FrameCount) Project.SetFrameCount(needed);
	}

	public AudioInspectorViewModel AudioInspector => _audioInspector ??= new AudioInspectorViewModel(this);

	/// <summary>
	/// What the inspector dock shows. Node selection and audio selection are kept apart — the
	/// dock never guesses which one was meant — so the inspector says which it is.
	/// </summary>
	public bool ShowNodeInspector => AudioSelection is null;

	/// <summary>Asks the window to bring the inspector forward.</summary>
	public event Action? AudioInspectorRequested;

	/// <summary>Points the inspector at a clip.</summary>
	public void SelectAudioClip(AudioTrack track, AudioClip clip) =>
		Pick(new AudioSelection(track, clip, false));

	private void Pick(AudioSelection selection)
	{
		AudioSelection = selection;
		AudioInspectorRequested?.Invoke();
	}

	/// <summary>Points the inspector at a track.</summary>
	public void SelectAudioTrack(AudioTrack track) => Pick(new AudioSelection(track, null, false));

	/// <summary>Points the inspector at the master lane.</summary>
	public void SelectAudioMaster() => Pick(AudioSelection.Master);

	/// <summary>Back to the animation's settings panel in the inspector dock.</summary>
	public void ClearAudioSelection() => AudioSelection = null;

	/// <summary>
	/// The mix's loudness integrated over the animation, or negative infinity when it makes no
	/// sound. The analysis runs off the UI thread.
	/// </summary>
	public async Task<double?> MeasureLoudnessAsync()
	{
		var plan = await _projects.ExportPlanAsync(Project, AudioMixPlan.ForExport);
		// No plan or no clips means silence, reported as negative infinity without running the
		// analysis.
		if (plan is null || plan.Clips is null || plan.Clips.Length == 0) return double.NegativeInfinity;
		var frames = AudioRender.VideoFrames(Project.OutputFrameCount, Project.OutputFps);
		return await Task.Run(() => AudioAnalysis.MixLoudness(plan, frames));
	}
	/// <summary>
	/// Reads the levels the transport measured while it played.
	/// </summary>
	private void UpdateMeters()
	{
		Transport.ReadMeters(_meterPeaks, out var mixPeak, out var clipping);
		// The loop is bounded by both lengths, since the row count and the meter buffer need not
		// match. Extra entries are ignored.
		for (var lane = 0; lane < AudioRows.Count && lane < _meterPeaks.Length; lane++)
			AudioRows[lane].ShowLevel(_meterPeaks[lane]);
		AudioInspector.ShowLevel(mixPeak);
	}

	private void ClearMeters()
	{
		foreach (var row in AudioRows) row.MeterLevel = 0;
		AudioInspector.MeterLevel = 0;
		AudioInspector.MeterClipping = false;
	}

	// ---------------------------------------------------------------------------------------
	// Autosave

	private void StartAutosave()
	{
		_projects.Saved += OnProjectSaved;
		// The tick's task is discarded; AutosaveAsync catches its own file errors.
		_autosaveTimer.Tick += (_, _) => _ = AutosaveAsync();
		_autosaveTimer.Start();
	}

	/// <summary>
	/// One tick of the autosave timer: a snapshot of the document is written once the policy's
	/// interval has passed with changes pending. A save or a new document meanwhile (the generation
	/// moved on) makes the snapshot stale, and it is discarded at once. A failed write is retried on a
	/// later tick; it is nothing to interrupt the user about.
	/// </summary>
	private async Task AutosaveAsync()
	{
		var now = DateTimeOffset.UtcNow;
		// The flag keeps ticks from overlapping: the timer goes on firing while a slow write is
		// awaited, and a second write would overlap the first.
		if (_isAutosaving || !new AutosavePolicy().ShouldSave(now, _lastAutosave, _projects.Session.HasChanges, IsBusy))
			return;
		_isAutosaving = true;
		// The generation is read before the write is awaited. A save, a new document or closing
		// bumps it meanwhile, and the check after the write then treats this snapshot as stale.
		int generation = _autosaveGeneration;
		var path = AutosavePath.For(_projects.Session.Path, AutosavePath.DefaultUnsavedDirectory, _documentId);
		try
		{
			await AutosavePath.WriteAsync(Project, path);
			if (generation != _autosaveGeneration)
			{
				// A stale snapshot is deleted unless it is the very file the document now holds as
				// its last snapshot, such as one adopted on open at the same path.
				if (path != _lastSnapshot) await DiscardSnapshotsAsync(path);
				return;
			}
			// The interval restarts only after a successful, current write, so a failed write is
			// tried again at the next tick the policy allows.
			_lastAutosave = now;
			var stale = _lastSnapshot;
			_lastSnapshot = path;
			// The snapshot path follows the session path, so after a save under a new name or an
			// open it can differ from the last one. The older file is removed only once the new
			// one is written.
			if (stale != path) await DiscardSnapshotsAsync(stale);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		finally { _isAutosaving = false; }
	}

	/// <summary>
	/// A successful save supersedes the snapshots: the last one written and the one beside the
	/// saved file are discarded.
	/// </summary>
	private void OnProjectSaved(string path)
	{
		// Bumping the generation makes an autosave still writing discard its file instead of
		// becoming the last snapshot.
		_autosaveGeneration++;
		_lastAutosave = DateTimeOffset.UtcNow;
		var stale = _lastSnapshot;
		_lastSnapshot = null;
		// This is not awaited, and DiscardSnapshotsAsync swallows its own file errors. The
		// snapshot beside the saved path goes too, and a null stale path is skipped.
		_ = DiscardSnapshotsAsync(stale, AutosavePath.Beside(path));
		OnPropertyChanged(FileNameChanged); // a Save As names a new file
		OnPropertyChanged(FileTipChanged);
	}

	/// <summary>
	/// A document that does not start as it will end: its first snapshot is the one it opened from.
	/// </summary>
	private void BeginDocument(string? adoptedSnapshot)
	{
		_autosaveGeneration++;
		_lastAutosave = DateTimeOffset.UtcNow;
		var stale = _lastSnapshot;
		// A recovered document keeps the id read from its snapshot path, so its later autosaves
		// are keyed to the same id. Any other document gets a fresh id.
		_documentId = adoptedSnapshot is not null && AutosavePath.TryGetDocumentId(adoptedSnapshot, out var owner)
			? owner : Guid.NewGuid();
		_lastSnapshot = adoptedSnapshot;
		// The adopted snapshot is kept. Only a different previous one is deleted.
		if (stale != adoptedSnapshot) _ = DiscardSnapshotsAsync(stale);
		OnPropertyChanged(FileNameChanged);
		OnPropertyChanged(FileTipChanged);
		// A document is one liveness window: a character offer answered for the last one is not
		// carried into this one, where a different character may now be linked.
		OfferCharacterUpdates();
	}

	private static async Task DiscardSnapshotsAsync(params string?[] paths)
	{
		foreach (var path in paths)
		{
			if (path is null) continue;
			try { await AutosavePath.DiscardAsync(path); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// Called when this window is closed for good, so that the last snapshot does not offer to
	/// restore a document the user deliberately closed. A failure to tidy up is not something to
	/// interrupt the user about; the stale snapshot is offered again next time, unchanged.
	/// </summary>
	public void EndAutosave()
	{
		_autosaveTimer.Stop();
		// With _lastSnapshot cleared and the generation moved on, a write still in flight deletes
		// its own file rather than leaving one behind.
		_autosaveGeneration++;
		var path = _lastSnapshot;
		_lastSnapshot = null;
		// Close time runs on the UI thread, so the deletes run elsewhere and are waited for.
		Task.Run(() => DiscardSnapshotsAsync(path)).Wait();
	}

	/// <summary>
	/// Looks for snapshots left by a process that ended without closing. Called once the window is
	/// up and empty; does nothing while busy or while the window holds unsaved changes.
	/// </summary>
	public async Task OfferRecoveryAsync()
	{
		// Recovery never replaces a document with unsaved work, and never starts while another
		// operation runs.
		if (IsBusy || _projects.Session.HasChanges) return;
		var candidates = await RecoveryScan.ScanAsync(AutosavePath.DefaultUnsavedDirectory);
		// Only the first candidate that actually recovers is opened. The rest stay on disk for a
		// later offer.
		foreach (var candidate in candidates)
		{
			var recovered = await _projects.RecoverAsync(candidate);
			if (recovered is null) continue;
			Project = recovered;
			BeginDocument(_projects.RecoveredSnapshot);
			return;
		}
	}

	/// <summary>
	/// Opens a project by its path: the one given on the command line, a recent file, or the one the
	/// tour goes back to. No path (or a missing file with <paramref name="createScratchIfMissing"/>)
	/// leaves a fresh document. <paramref name="replace"/> false asks first about unsaved changes.
	/// Returns whether a project is open from the path; on failure the recovery offer follows when
	/// <paramref name="offerRecoveryOnFailure"/> asks for it.
	/// </summary>
	public async Task<bool> OpenStartupProjectAsync(string? path, bool offerRecoveryOnFailure = true,
		bool replace = true, bool createScratchIfMissing = false)
	{
		// Being busy counts as a failed open: nothing is opened, and the recovery offer still
		// follows if asked for.
		if (string.IsNullOrWhiteSpace(path) || IsBusy)
		{
			if (offerRecoveryOnFailure) await OfferRecoveryAsync();
			return false;
		}
		if (!File.Exists(path))
		{
			// Seconds are whole and never below MinSeconds: 100 frames at 24 fps gives 4. The fps
			// guard keeps a zero rate from dividing by zero.
			if (createScratchIfMissing) // a fresh sheet the size and pace of the one on screen
				StartNewProject(new NewProjectSpec(Project.Canvas.Width, Project.Canvas.Height, Project.AuthorFps,
					Math.Max(NewProjectSpec.MinSeconds, Project.FrameCount / Math.Max(1, Project.AuthorFps)), true));
			// The missing-file note is shown even when a scratch sheet was made in its place.
			ShowNote(Loc.F("file.recent.gone", Path.GetDirectoryName(path) ?? path));
			if (offerRecoveryOnFailure) await OfferRecoveryAsync();
			return false;
		}
		// This is asked only once the file is known to exist, so a missing file never prompts
		// about unsaved changes.
		if (!replace && !await ConfirmLeaveAsync(UnsavedContext.OpenProject)) return false;
		AnimationProject? opened = null;
		// opened is set inside the busy wrapper and stays null when the open fails.
		await RunBusyAsync(async () => opened = await _projects.OpenPathAsync(path));
		if (opened is null)
		{
			if (offerRecoveryOnFailure) await OfferRecoveryAsync();
			return false;
		}
		Project = opened;
		BeginDocument(_projects.RecoveredSnapshot);
		return true;
	}

	/// <summary>Asks for one image file; its name and bytes, or null when cancelled.</summary>
	public Task<(string Name, byte[] Data)?> PickImageAsync() => _projects.PickImageAsync();

	/// <summary>Shows an error in the file-error dialog beside this window.</summary>
	public Task ShowErrorAsync(string text) => _projects.ShowErrorAsync(text);

	// ---------------------------------------------------------------------------------------
	// Brush presets

	// The cards of the brush picker.
	public IReadOnlyList<PresetCard> PresetCards => _presetCards ??= BrushPreset.All.Select(p => new PresetCard(p)).ToList();

	/// <summary>Puts a preset's knobs onto the tool and the brush picker.</summary>
	public StrokeStyle ApplyPreset(BrushPreset preset)
	{
		BrushKind = preset.Kind;
		BrushSize = preset.Size;
		BrushOpacity = preset.Opacity;
		BrushStartCap = preset.Start;
		BrushEndCap = preset.End;
		// IndexOf gives -1 when the preset's profile is not in ProfileOrder.
		BrushProfileIndex = Array.IndexOf(ProfileOrder, preset.Profile);
		// Only cards equal to this preset are marked active; all others are cleared.
		foreach (var card in PresetCards) card.IsActive = card.Preset == preset;
		return preset.Style;
	}

	// The percentage label of the opacity slider.
	public string OpacityPercentText => $"{BrushOpacity:P0}";

	// ---------------------------------------------------------------------------------------
	// View — rotation and the sheet behind the drawing

	public bool IsCanvasRotated => CanvasRotation != 0;

	public string ViewRotationText => $"{Math.Round(CanvasRotation):0}°";

	public bool SheetTransparent => Project.ExportsTransparent;
	public bool SheetHasBackdrop => !Project.ExportsTransparent;

	public string SheetSize =>
		$"{Project.Canvas.Width} × {Project.Canvas.Height} · {CanvasPresets.AspectOf(Project.Canvas.Width, Project.Canvas.Height)}";

	// The steps do not drift: four quarter turns return to exactly where rotation started.

	[RelayCommand]
	private void RotateViewLeft() => CanvasRotation = Turn(CanvasRotation - RotationStep);

	[RelayCommand]
	private void RotateViewRight() => CanvasRotation = Turn(CanvasRotation + RotationStep);

	[RelayCommand]
	private void ResetViewRotation() => CanvasRotation = 0;

	/// <summary>
	/// Adds a white card behind the work, leaving the active layer where it was.
	/// </summary>
	[RelayCommand]
	private void AddWhiteBackground()
	{
		// Whatever adding the card does to the active layer, the layer selected before is
		// restored.
		var before = ActiveLayer;
		Project.AddColorCard(Loc.T("layer.background.white"), 0xFFFFFFFF);
		ActiveLayer = before;
		ShowNote(Loc.T("canvas.background.added"));
	}

	private static double Turn(double degrees)
	{
		// This snaps to the nearest multiple of RotationStep, then wraps into (-180, 180]. C# %
		// keeps the sign, so -180 comes back as 180 and 270 as -90.
		var turned = Math.Round(degrees / RotationStep) * RotationStep % 360;
		return turned > 180 ? turned - 360 : turned <= -180 ? turned + 360 : turned;
	}

	private void NotifySheet()
	{
		OnPropertyChanged(nameof(SheetTransparent));
		OnPropertyChanged(nameof(SheetHasBackdrop));
		OnPropertyChanged(nameof(SheetSize));
	}

	// ---------------------------------------------------------------------------------------
	// View — orientation. Flip is kept here; the other view commands are asked of the canvas.

	public event Action<string>? CanvasViewRequested;

	[RelayCommand]
	private void ToggleMirrorView() => CanvasMirrored = !CanvasMirrored;

	/// <summary>
	/// One RelayCommand is made per id and cached, so repeated lookups return the same instance.
	/// Ids outside CanvasViewIds get null, and "view.flip" is answered here rather than by the
	/// canvas.
	/// </summary>
	private ICommand? CanvasViewCommandFor(string id) => id switch
	{
		"view.flip" => ToggleMirrorViewCommand,
		_ when Array.IndexOf(CanvasViewIds, id) >= 0 => _canvasViewCommands.GetValueOrDefault(id)
			?? (_canvasViewCommands[id] = new RelayCommand(() => CanvasViewRequested?.Invoke(id))),
		_ => null,
	};

	/// <summary>
	/// Moves within the sheet: <paramref name="frameStep"/> left/right, <paramref name="rowStep"/>
	/// up/down through the visible rows. <paramref name="extend"/> widens the selection instead of
	/// replacing it; otherwise the selection collapses onto the new cell.
	/// </summary>
	public void NavigateCell(int frameStep, int rowStep, bool extend)
	{
		// With no rows there is nothing to move to. Frame and row are clamped, so stepping past an
		// edge stays on it.
		if (Rows.Count == 0) return;
		var frame = Math.Clamp(CurrentFrame + frameStep, 0, Project.FrameCount - 1);
		var row = Rows[Math.Clamp(ActiveRowIndex() + rowStep, 0, Rows.Count - 1)];
		if (extend) UpdateSelect(frame, row);
		else BeginSelect(row, frame, false);
	}

	/// <summary>Keyboard navigation is relative; pointer picking wants an absolute frame.</summary>
	public void NavigateCellTo(int frame, bool extend) =>
		NavigateCell(frame - CurrentFrame, 0, extend);

	/// <summary>
	/// The row that arrow keys move within: the cursor's row while the inspector or the puppeteer
	/// still has it selected, otherwise the active layer's row, or the first row.
	/// </summary>
	public int ActiveRowIndex()
	{
		var last = 0;
		// This walks bottom up. The cursor row returns as soon as it is found, while a layer-row
		// match keeps being overwritten, so the topmost row holding the active layer wins. With
		// neither, the result is row 0.
		for (var i = Rows.Count - 1; i >= 0; i--)
		{
			if (ReferenceEquals(Rows[i], _cursorRow) && IsCursorOn(Rows[i])) return i;
			if (Rows[i].IsLayerRow && ReferenceEquals(Rows[i].Layer, ActiveLayer)) last = i;
		}
		return last;
	}

	private bool IsCursorOn(LayerRowViewModel row)
	{
		var pad = row.Pad;
		// A pad row holds the cursor when the puppeteer has that pad selected; any other row holds
		// it when the inspector shows its node.
		return pad is null
			? Inspector.Node == row.Node
			: Puppeteer.Selected?.Pad == pad;
	}

	// ---------------------------------------------------------------------------------------
	// Characters

	[RelayCommand(CanExecute = nameof(CanUseFile))]
	private Task ImportCharacter() => RunBusyAsync(async () =>
	{
		var file = await _projects.PickCharacterAsync();
		if (file is not null) await BringCharacterAsync(file, default);
	});

	/// <summary>
	/// Brings in every character in <paramref name="files"/> — one, or the folder that was
	/// dropped. Each is its own group; a failure names the file and brings in nothing of it.
	/// </summary>
	public Task ImportCharactersAsync(IReadOnlyList<IStorageFile> files, CharacterPlace place) =>
		IsBusy ? Task.CompletedTask : RunBusyAsync(async () =>
	{
		foreach (var file in files)
			await BringCharacterAsync(file, place);
	});

	/// <summary>
	/// The layer an imported layer row stands for, for setting where a character lands: the row
	/// itself, or — for a sheet row — the last layer under it, because that is where a character
	/// drawn now belongs. Null when the row owns no layers, which is an empty folder.
	/// </summary>
	public Layer? LayerOfRow(LayerRowViewModel row)
	{
		if (row.IsLayerRow || row.IsDeformerRow) return row.Layer;
		// A pad runs an effect over the layers above it inside its enclosing folder
		// (PoseNodes.Pad), so a layer dropped on it belongs in that folder, below the pad.
		var folder = row.IsGroupRow
			? row.Node
			: row.Pad is { } pad ? TimelineFolders.PadFolder(Project.Graph, pad) : Project.Graph.ParentOf(row.Node);
		// A folder that is none yields null. Otherwise this gives the last layer, in project
		// order, under that folder.
		return folder.IsNone ? null : Project.Layers.LastOrDefault(l => Project.Graph.IsAncestor(folder, l.Node));
	}

	/// <summary>
	/// Reads, names, fits and places one character file. Does nothing when the file could not be
	/// read, which is already reported and is not a reason to stop the rest of a batch.
	/// </summary>
	private async Task BringCharacterAsync(IStorageFile file, CharacterPlace place)
	{
		if (await _projects.ReadCharacterAsync(file) is not var (character, name, origin)) return;
		// A character the same size as the sheet is centred without a prompt; any difference asks
		// how to fit.
		var fit = character.Canvas.Width == Project.Canvas.Width &&
		          character.Canvas.Height == Project.Canvas.Height
			? CharacterFit.Center
			: await _projects.AskCharacterFitAsync(name, character.Canvas, Project.Canvas);

		var result = Project.ImportCharacter(character, name, fit, place, origin);
		var drawn = Project.Layers.Where(l => Project.Graph.IsAncestor(result.Group, l.Node)).ToArray();
		// The last layer drawn in the new group becomes active. A group without layers leaves the
		// active layer as it was.
		if (drawn.Length > 0) ActiveLayer = drawn[^1];
		RefreshLook();
		ShowNote(Loc.F("character.imported", result.Name, drawn.Length));
		var notes = CharacterNotes(result, character);
		// No dialog is shown when there is nothing to warn about.
		if (notes.Count <= 0) return;
		await _projects.ShowInfoAsync(Loc.T("character.warnings.title"), string.Join("\n\n", notes));
	}

	/// <summary>Everything that changed, in a live group — the batch the offer acts on.</summary>
	private CharacterLink[] ChangedCharacters() =>
		[.. Project.LiveCharacterLinks.Where(l => AnimationProject.StateOf(l) == CharacterLinkState.Changed)];

	private string GroupName(CharacterLink link) => Project.Graph.NameOf(link.Group);

	[RelayCommand(CanExecute = nameof(CanUseFile))]
	private Task UpdateCharacters() => RunBusyAsync(async () =>
	{
		var changed = ChangedCharacters();
		var missing = Project.LiveCharacterLinks
			.Where(l => AnimationProject.StateOf(l) == CharacterLinkState.Missing)
			.Select(GroupName).ToArray();
		if (missing.Length > 0)
			await _projects.ShowInfoAsync(Loc.T("character.update.title"),
				Loc.F("character.update.missing", string.Join(", ", missing)));
		if (changed.Length == 0) ShowNote(Loc.T("character.update.none"));
		await ApplyCharacterUpdatesAsync(changed);
	});
}
