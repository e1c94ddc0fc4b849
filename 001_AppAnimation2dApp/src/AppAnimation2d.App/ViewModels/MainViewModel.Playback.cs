using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Story;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// Glue between the pure core and the file-content VMs holding the document.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
  /// <summary>Pick a nearby area's colour and take its shading along with it.</summary>
  [RelayCommand]
  private void ShadeTone(string tone)
  {
    // Any tone other than "deep" or "light", including an unknown or null parameter, falls back to
    // the soft shadow.
    var (mode, color) = tone switch
    {
      "deep" => (ShadeMode.Shadow, DeepShadow),
      "light" => (ShadeMode.Light, WarmLight),
      _ => (ShadeMode.Shadow, SoftShadow),
    };
    ShadeMode = mode;
    // Picking a tone clears the cut, just as checking a shade box does in PickShade.
    ShadeCut = false;
    Colors.PickFromCanvas(color);
  }

  /// <summary>The eyedropper found nothing under the cursor.</summary>
  public void NoteShadeMissed() => ShowNote(Loc.T("shade.missed"));

  /// <summary>What the current shortcut is, for the timeline's hints.</summary>
  public string KeyExtend => ShortcutService.Current.TextFor("timeline.extend");
  /// <summary>What the key command is, for the timeline's hints.</summary>
  public string KeyKeyFrame => ShortcutService.Current.TextFor("timeline.key");
  /// <summary>What the key command is, for the timeline's hints.</summary>
  public string KeyRestKey => ShortcutService.Current.TextFor("timeline.breakextend");
  /// <summary>What the key command is, for the timeline's hints.</summary>
  public string KeyRemoveKeyFrame => ShortcutService.Current.TextFor("timeline.remove.key");

  /// <summary>Preferences asked for (the window opens them).</summary>
  public event Action? PreferencesRequested;

  /// <summary>Preferences asked for, on one section.</summary>
  public event Action<string>? PreferencesRequestedSection;

  /// <summary>
  /// The window handles this through the event. With no subscriber, the command does nothing.
  /// </summary>
  [RelayCommand]
  private void OpenPreferences() => PreferencesRequested?.Invoke();

  /// <summary>
  /// Shortcuts open as the "keyboard" section of the preferences, not in a window of their own.
  /// </summary>
  [RelayCommand]
  private void OpenShortcuts() => OpenPreferencesSection("keyboard");

  /// <summary>Preferences, opened on one section.</summary>
  public void OpenPreferencesSection(string section) =>
    PreferencesRequestedSection?.Invoke(section);

  /// <summary>The manual asked for (the window opens it).</summary>
  public event Action<string?>? HelpRequested;

  /// <summary>
  /// A null id asks for the manual without naming a page.
  /// </summary>
  [RelayCommand]
  private void OpenHelp() => HelpRequested?.Invoke(null);

  /// <summary>The manual, on one page.</summary>
  public void ShowHelpPage(string id) => HelpRequested?.Invoke(id);

  /// <summary>Keyboard shortcuts are customisable, so retitle when one changes.</summary>
  private void NotifyShortcutTexts()
  {
    // The four hint texts are computed and have no backing field, so bindings only re-read them
    // when these notifications are raised.
    OnPropertyChanged(nameof(KeyExtend));
    OnPropertyChanged(nameof(KeyKeyFrame));
    OnPropertyChanged(nameof(KeyRestKey));
    OnPropertyChanged(nameof(KeyRemoveKeyFrame));
  }

  /// <summary>The command for one command-catalog id, for menus and shortcuts.</summary>
  public ICommand? CommandFor(string id) => id switch
  {
    "app.preferences" => OpenPreferencesCommand,
    "help.shortcuts" => OpenShortcutsCommand,
    "help.docs" => OpenHelpCommand,
    "file.new" => NewProjectCommand,
    "file.open" => OpenProjectCommand,
    "file.save" => SaveProjectCommand,
    "file.saveas" => SaveProjectAsCommand,
    "file.import.image" => ImportImageCommand,
    "file.import.background" => ImportBackgroundCommand,
    "file.import.place" => PlaceBitmapCommand,
    "file.import.sequence" => ImportSequenceCommand,
    "file.import.audio" => ImportAudioCommand,
    "file.export.gif" => ExportGifCommand,
    "file.export.mp4" => ExportMp4Command,
    "file.export.render" => OpenExportCommand,
    "file.export.sequence" => ExportSequenceCommand,
    "file.export.audio" => ExportAudioCommand,
    "file.export.stems" => ExportStemsCommand,
    "edit.undo" => UndoCommand,
    "agent.pause" => Agent.TogglePauseCommand,
    "edit.redo" => RedoCommand,
    "edit.copy" => CopyCelsCommand,
    "edit.paste" => PasteCelsCommand,
    "edit.clear" => ClearCommand,
    "edit.clear.cels" => ClearCelsCommand,
    "view.onion" => ToggleOnionCommand,
    "view.storyboard" => ToggleStoryboardCommand,
    "view.storyghost" => ToggleStoryGhostCommand,
    "view.rotate.left" => RotateViewLeftCommand,
    "view.rotate.right" => RotateViewRightCommand,
    "view.rotate.reset" => ResetViewRotationCommand,
    "view.controls.show" => ShowControlCommand,
    "view.controls.hide" => HideAllControlsCommand,
    "view.controls.selected" => ShowSelectedDeformersCommand,
    "view.manipulator" => ToggleManipulatorCommand,
    "playback.play" => TogglePlayCommand,
    "playback.record" => ToggleRecordingCommand,
    "playback.first" => FirstFrameCommand,
    "playback.last" => LastFrameCommand,
    "playback.prev" => PreviousFrameCommand,
    "playback.next" => NextFrameCommand,
    "playback.marker.add" => AddMarkerCommand,
    "playback.marker.prev" => PreviousMarkerCommand,
    "playback.marker.next" => NextMarkerCommand,
    "playback.shot.prev" => PreviousShotCommand,
    "playback.shot.next" => NextShotCommand,
    "playback.range.in" => SetRangeInCommand,
    "playback.range.out" => SetRangeOutCommand,
    "playback.range.play" => PlayRangeCommand,
    "timeline.insert" => InsertFramesCommand,
    "timeline.duplicate" => DuplicateFrameCommand,
    "timeline.extend" => ExtendCelsCommand,
    "timeline.remove.shift" => RemoveFramesCommand,
    "timeline.key" => AddKeyFrameCommand,
    "timeline.keys.copy" => CopyKeysCommand,
    "timeline.keys.paste" => PasteKeysCommand,
    "timeline.breakextend" => AddRestKeyCommand,
    "timeline.remove.key" => RemoveKeyFrameCommand,
    "timeline.alternate.prev" => PreviousAlternateCommand,
    "timeline.alternate.next" => NextAlternateCommand,
    "timeline.blink" => BlinkShortcutCommand,
    "layer.visible" => ToggleLayerVisibleCommand,
    "layer.lock" => ToggleLayerLockCommand,
    "layer.solo" => ToggleLayerSoloCommand,
    "layer.new" => AddLayerCommand,
    "layer.new.bitmap" => AddBitmapLayerCommand,
    "layer.new.colorcard" => AddColorCardCommand,
    "layer.new.camera" => AddOrSelectCameraCommand,
    "layer.joint" => JointCommand,
    "layer.split.piece" => SplitPieceCommand,
    "layer.patch" => TogglePatchCommand,
    "drawing.block" => ApplyRetouchToBlockCommand,
    "layer.art.cycle" => CycleArtCommand,
    "layer.test.bend" => TestBendCommand,
    "layer.puppet" => ArmPuppetCommand,
    "layer.remove" => RemoveLayerCommand,
    _ => ToolCommandFor(id) ?? WorkspaceCommandFor(id) ?? CanvasViewCommandFor(id),
  };

  /// <summary>
  /// Tool commands are built on first request and cached per id, so menus and shortcuts asking for
  /// the same id get the same instance.
  /// </summary>
  private ICommand? ToolCommandFor(string id)
  {
    // Ids without the "tool." prefix return null here, so CommandFor moves on to the workspace and
    // canvas-view lookups.
    if (!id.StartsWith("tool.", StringComparison.Ordinal))
    {
      return null;
    }
    if (_toolCommands.TryGetValue(id, out var built))
    {
      return built;
    }
    // "tool.shape" is handled apart from the table because it runs UseLastShape instead of setting
    // a fixed tool. An id with no tool gives null and is not cached.
    ICommand? command = id == "tool.shape"
      ? new RelayCommand(UseLastShape)
      : ToolFor(id) is { } tool ? new RelayCommand(() => Tool = tool) : null;
    if (command is not null)
    {
      _toolCommands[id] = command;
    }
    return command;
  }

  /// <summary>
  /// Maps tool ids to tool kinds. Any id not listed, including the bare "tool.shape", gives null.
  /// </summary>
  private static ToolKind? ToolFor(string id) => id switch
  {
    "tool.brush" => ToolKind.Brush,
    "tool.pencil" => ToolKind.Pencil,
    "tool.eraser" => ToolKind.Eraser,
    "tool.anchor" => ToolKind.ControlPoint,
    "tool.pen" => ToolKind.Pen,
    "tool.picker" => ToolKind.ColorPicker,
    "tool.bucket" => ToolKind.Bucket,
    "tool.select" => ToolKind.Select,
    "tool.move" => ToolKind.Move,
    "tool.morph" => ToolKind.Morph,
    "tool.knife" => ToolKind.Knife,
    "tool.deform" => ToolKind.Deform,
    "tool.pivot" => ToolKind.PivotMove,
    "tool.focus" => ToolKind.Focus,
    "tool.width" => ToolKind.ShapeWidth,
    "tool.shape.line" => ToolKind.ShapeLine,
    "tool.shape.ellipse" => ToolKind.ShapeEllipse,
    "tool.shape.triangle" => ToolKind.ShapeTriangle,
    "tool.shape.polygon" => ToolKind.ShapePolygon,
    "tool.shape.star" => ToolKind.ShapeStar,
    "tool.shape.polyline" => ToolKind.ShapePolyline,
    "tool.shape.arc" => ToolKind.ShapeArc,
    _ => null,
  };

  // Sound goes through the mixer's own transport: the same graph the exports
  // mix, so heard is what gets rendered.
  private static Core.Audio.AudioTransport Transport => AudioOutputService.Shared.Transport;
  /// <summary>
  /// True only when the current mix plan holds at least one clip. A project without tracks has the
  /// empty plan.
  /// </summary>
  private bool HasSound => Transport.Plan.Clips.Length > 0;

  /// <summary>Re-mix the project into the transport: tracks changed.</summary>
  private void RefreshSoundPlan() =>
    Transport.Plan = Project.Audio.Tracks.Count == 0
      ? Core.Audio.AudioMixPlan.Empty
      : Core.Audio.AudioMixPlan.Build(Project.Audio, _projects.SourceFor,
        Transport.Plan);

  /// <summary>
  /// Decode this project's clips and put its mix in the pipeline (documents
  /// switch while a decode may still be running).
  /// </summary>
  private async Task PrepareSoundAsync(AnimationProject project)
  {
    // The plan is emptied before decoding starts, so the previous document's mix is not heard
    // while this one's clips load.
    Transport.Plan = Core.Audio.AudioMixPlan.Empty;
    foreach (Core.Audio.AudioAsset asset in project.Audio.Assets)
    {
      await _projects.DecodeAudioAsync(asset);
      // If the document switched during the await, this preparation is abandoned and the newer
      // call builds its own plan.
      if (!ReferenceEquals(project, Project))
      {
        return;
      }
    }
    // The plan and the audio rows are rebuilt only after every asset has been decoded.
    RefreshSoundPlan();
    RefreshAudioRows();
  }

  /// <summary>Start the transport on the current span; armed while recording.</summary>
  private void StartSound()
  {
    // This is cleared first so that every early return leaves playback on the stopwatch clock.
    _soundDriven = false;
    // Recording starts the transport even with no clips, because StartRecording needs _soundDriven
    // before it can capture.
    if ((!HasSound && !IsRecording) || !AudioOutputService.Shared.EnsureStarted())
    {
      return;
    }
    Transport.MonitorGain = (float)SettingsService.Current.MonitorVolume;
    _soundLoop = Core.Audio.AudioLoop.For(Range, Project.FrameCount,
      _playPosition, Project.AuthorFps);
    if (IsRecording)
    {
      // While recording, the span plays once instead of looping. The end of the pass then reports
      // ended, and playback stops.
      _soundLoop = _soundLoop with { Loop = false };
    }
    // This id marks this play request. AdvanceFromSound compares it with the transport's position
    // to tell whether the transport is still playing for us.
    _soundId = Transport.Play(_soundLoop);
    // The clock smoothing and the late-start grace period restart for each play request.
    _soundClock.Reset();
    _soundSeen = false;
    // Set last, and only once the device has actually started playing.
    _soundDriven = true;
  }

  /// <summary>Stop the transport, whoever drove it.</summary>
  private void StopSound()
  {
    // The transport is stopped only if this view model drove it. If an export or capture took it
    // over, that use keeps running.
    if (_soundDriven)
    {
      Transport.Stop();
    }
    ClearMeters();
    _soundDriven = false;
  }

  /// <summary>
  /// While the transport drives playback, the device clock is the frame
  /// clock and the loop repeats gaplessly. Returns false when an export or
  /// capture owns the transport, and the stopwatch supplies the clock again.
  /// </summary>
  private bool AdvanceFromSound()
  {
    // Returning false tells AdvancePlayback to advance by its own stopwatch.
    if (!_soundDriven)
    {
      return false;
    }
    var (id, played, queued) = Transport.Position();
    // A different id means another play request owns the transport, or ours has not reached the
    // device yet.
    if (id != _soundId)
    {
      // Not this transport yet: hold for half a second before letting go, so
      // a device that comes up late still drives playback.
      if (!_soundSeen && _playClock.Elapsed.TotalSeconds < SoundWaitSeconds)
      {
        return true;
      }
      // From here on, the stopwatch drives the rest of this playback. _soundDriven stays false
      // until StartSound runs again.
      _soundDriven = false;
      return false;
    }
    // After the first matching position, a later mismatch gives up at once, with no grace period.
    _soundSeen = true;
    // Output latency plus the user's hearing offset, converted from
    // milliseconds to samples at 48 kHz.
    double lead = AudioOutputService.DeviceLatencyFrames
      + SettingsService.Current.AudioLatencyMs * 48000 / 1000.0;
    // Worked example of the lead above: an AudioLatencyMs of 20 adds 20 × 48000 / 1000 = 960
    // samples to the device latency.
    double mono = _soundClock.Update(played, queued,
      Stopwatch.GetTimestamp(), Stopwatch.Frequency, lead);
    // Map folds the sample position back onto the timeline span. For a non-looping pass, it
    // reports when the pass has finished.
    long onTimeline = _soundLoop.Map((long)mono, out bool ended);
    // Converts 48 kHz samples to frames. At 24 fps, sample 96000 gives 96000 × 24 / 48000 = frame
    // 48.
    _playPosition = (double)onTimeline * Project.AuthorFps / 48000.0;
    ShowPosition(_playPosition);
    UpdateMeters();
    if (ended)
    {
      // The frame for the end of the pass has already been shown when playback stops here.
      IsPlaying = false;
    }
    return true;
  }

  /// <summary>
  /// A playhead move while stopped: hear the one frame of sound under it.
  /// </summary>
  private void ScrubSound(int frame)
  {
    // Scrub sound only plays while stopped, with clips present and the setting on.
    if (IsPlaying || !HasSound || !SettingsService.Current.ScrubAudio)
    {
      return;
    }
    if (!AudioOutputService.Shared.EnsureStarted())
    {
      return;
    }
    // The snippet covers exactly one frame of samples, from this frame's first sample up to the
    // next frame's.
    long from = Core.Audio.AudioTime.FrameToSample(frame, Project.AuthorFps);
    Transport.MonitorGain = (float)SettingsService.Current.MonitorVolume;
    Transport.Snippet(from,
      Core.Audio.AudioTime.FrameToSample(frame + 1, Project.AuthorFps) - from);
  }

  /// <summary>
  /// Created on first access and kept for the view model's lifetime.
  /// </summary>
  public StoryboardViewModel Story => _story ??= new StoryboardViewModel(this);

  /// <summary>Whether any panel exists.</summary>
  public bool HasStoryPanels => _hasStoryPanels;

  /// <summary>True while a storyboard panel is open for sketching.</summary>
  public bool IsSketching => EditingPanel.HasValue;

  /// <summary>
  /// The layer the viewport is editing: the panel's sketch while one is in
  /// flight, else the active layer. Both ends of the pair forward, so the
  /// canvas reads and writes the same thing.
  /// </summary>
  public Layer CanvasLayer
  {
    get => IsSketching ? Project.Storyboard.SketchLayer : ActiveLayer;
    set
    {
      // While sketching, writes are ignored so the canvas cannot change the active layer through
      // this property. Null is ignored too.
      if (!IsSketching && value is not null)
      {
        ActiveLayer = value;
      }
    }
  }

  /// <summary>The frame the viewport shows: the panel's own frame while sketching.</summary>
  public int CanvasFrame => EditingPanel is { } id
    ? Project.Storyboard.SketchFrameOf(id)
    : CurrentFrame;

  /// <summary>No sub-frame inside a panel: its own clock is in panel fps.</summary>
  public double CanvasSubFrame => IsSketching ? 0 : CurrentSubFrame;

  /// <summary>"Sketching panel N", or null.</summary>
  public string? SketchLabel => EditingPanel is { } id
    ? Loc.F("story.sketching", Project.Storyboard.IndexOf(id) + 1) : null;

  private void SubscribeStory(AnimationProject value)
  {
    // A document's panels mean nothing to the next one.
    EditingPanel = null;
    AnimaticView = false;
    value.Storyboard.Changed += NotifyStory;
    Story.Attach(value.Storyboard);
    // Run once now, so HasStoryPanels and the sketch label match the new storyboard before its
    // first change.
    NotifyStory();
  }

  /// <summary>
  /// This must be called on the outgoing project, or its storyboard keeps calling NotifyStory on
  /// this view model.
  /// </summary>
  private void UnsubscribeStory(AnimationProject value) =>
    value.Storyboard.Changed -= NotifyStory;

  private void NotifyStory()
  {
    // A negative index means the panel being sketched no longer exists.
    if (EditingPanel is { } sketching && Project.Storyboard.IndexOf(sketching) < 0)
    {
      // Its panel was removed out from under it (an undo, a document change).
      EditingPanel = null;
    }
    if (IsSketching)
    {
      OnPropertyChanged(nameof(SketchLabel));
    }
    if (AnimaticView)
    {
      NotifyAnimatic();
    }
    // The flag is cached, and change notification is raised only when the storyboard goes from
    // empty to non-empty or back.
    bool has = Project.Storyboard.Count > 0;
    if (has != _hasStoryPanels)
    {
      _hasStoryPanels = has;
      OnPropertyChanged(nameof(HasStoryPanels));
    }
  }

  [RelayCommand]
  private void ToggleStoryboard() => Workspaces?.ToggleStoryboard();

  /// <summary>The shot monitor (the window owns it).</summary>
  public event Action? ShotMonitorRequested;

  [RelayCommand]
  private void OpenShotMonitor() => ShotMonitorRequested?.Invoke();

  [RelayCommand]
  private void PreviousShot() => JumpToShot(Project.Storyboard.PreviousStart(CurrentFrame));

  [RelayCommand]
  private void NextShot() => JumpToShot(Project.Storyboard.NextStart(CurrentFrame));

  /// <summary>
  /// Any negative or past-the-end start is ignored, so an out-of-range target never moves the
  /// playhead.
  /// </summary>
  private void JumpToShot(int frame)
  {
    if (frame >= 0 && frame < Project.FrameCount)
    {
      Seek(frame);
    }
  }

  /// <summary>The storyboard asks for a panel: move the playhead to its start.</summary>
  public void GoToPanel(int index)
  {
    var story = Project.Storyboard;
    if (index < 0 || index >= story.Count)
    {
      return;
    }
    // A panel can start past the last frame. Its start is clamped onto the animation.
    Seek(Math.Clamp(story.StartAt(index), 0, Project.FrameCount - 1));
  }

  private void Seek(int frame)
  {
    // While playing, playback is stopped and restarted around the jump, so it resumes from the new
    // frame instead of moving under a running pass.
    if (IsPlaying)
    {
      IsPlaying = false;
      CurrentFrame = frame;
      IsPlaying = true;
      return;
    }
    CurrentFrame = frame;
  }

  /// <summary>The storyboard ghost's opacity.</summary>
  public double StoryGhostOpacity
  {
    get => StoryGhostLook.Opacity;
    // Normalized runs on every write, so the stored look stays normalised whatever value the
    // slider sends.
    set => StoryGhostLook = (StoryGhostLook with { Opacity = value }).Normalized();
  }

  [RelayCommand]
  private void ToggleStoryGhost() => StoryGhost = !StoryGhost;

  /// <summary>One of the known ghost colours, by index.</summary>
  [RelayCommand]
  private void PickStoryGhostColor(string index)
  {
    // The uint cast rejects negative indexes in the same comparison as those past the end.
    // Non-numeric text does nothing.
    if (int.TryParse(index, out int i) && (uint)i < StoryGhostLook.Colors.Count)
    {
      StoryGhostLook = StoryGhostLook with { Color = StoryGhostLook.Colors[i] };
    }
  }

  /// <summary>A panel's duration became <paramref name="frames"/>.</summary>
  internal bool SetShotDuration(Guid id, int frames) =>
    Project.SetShotDuration(id, frames, MoveAnimationWithShots);

  /// <summary>Outside playback, switch to the camera the cuts name at this frame.</summary>
  private void FollowCameraCut(int frame)
  {
    // Cuts are not followed during playback, or when no cuts exist.
    if (IsPlaying || Project.CameraCuts.Count == 0)
    {
      return;
    }
    NodeId active = Project.ActiveCameraAt(frame);
    // Nothing changes when no camera is named at this frame, or when that camera is already
    // current.
    if (active.IsNone || active == Project.CameraNode)
    {
      return;
    }
    // This is read before SelectCamera, so the inspector follows the switch only if it was already
    // showing a camera.
    bool watching = Project.Graph.IsAlive(Inspector.Node)
      && Project.Graph.KindOf(Inspector.Node) == NodeKind.Camera;
    Project.SelectCamera(active);
    if (watching)
    {
      Inspector.Inspect(active);
    }
    NotifyCamera();
  }

  [RelayCommand]
  private void CutCamerasFromStory()
  {
    // With no panels there is nothing to cut from, and no note is shown.
    if (Project.Storyboard.Count == 0)
    {
      return;
    }
    var (cuts, kept) = Project.CutCamerasFromStoryboard(n => Loc.F("story.cuts.camera", n));
    ShowNote(Loc.F("story.cuts.done", cuts, kept));
  }
  /// <summary>
  /// An out-of-range index clamps to the first or last profile instead of throwing.
  /// </summary>
  public StrokeProfile BrushProfile =>
    ProfileOrder[Math.Clamp(BrushProfileIndex, 0, ProfileOrder.Length - 1)];

  /// <summary>The style a stroke inks with from the drawing tools.</summary>
  public StrokeStyle BrushStyle => new(BrushKind, BrushStartCap, BrushEndCap,
    BrushProfile, BrushJoin, DashLength, GapLength);

  /// <summary>The drawing tools' style as one value, for the tool options' quick looks: read,
  /// it is <see cref="BrushStyle"/>; written, it sets the ribbon's knobs it is made of (the dash
  /// becomes the nearest dash choice at the current size).</summary>
  public StrokeStyle StrokeStyle
  {
    get => BrushStyle;
    set
    {
      BrushKind = value.Brush;
      BrushStartCap = value.Start;
      BrushEndCap = value.End;
      // A profile missing from ProfileOrder gives IndexOf -1, which maps to the first entry.
      BrushProfileIndex = Math.Max(0, Array.IndexOf(ProfileOrder, value.Profile));
      BrushJoin = value.Join;
      // The dash is matched using the current BrushSize, because this setter does not change the
      // size.
      BrushDashIndex = DashIndexOf(value);
    }
  }

  /// <summary>The dash choice nearest a style's dash and gap, in brush widths; solid (the first) when undashed.</summary>
  private int DashIndexOf(StrokeStyle style)
  {
    // An undashed style, or a width of zero or less, picks solid at index 0.
    if (!style.IsDashed || BrushSize <= 0) return 0;
    // Dash and gap are expressed in brush widths, the unit DashPatterns uses. For example, a dash
    // of 12 and gap of 6 at size 4 give on 3, off 1.5.
    float on = style.Dash / (float)BrushSize, off = style.Gap / (float)BrushSize;
    int best = 0;
    float nearest = float.MaxValue;
    for (int i = 0; i < DashPatterns.Length; i++)
    {
      var (dash, gap) = DashPatterns[i];
      // Patterns with no dash length never win on distance. Index 0 is returned only as the
      // default.
      if (dash <= 0f) continue;
      // Distance is the sum of the two absolute differences. On a tie, the earlier pattern wins
      // because the comparison is strict.
      float d = Math.Abs(dash - on) + Math.Abs(gap - off);
      if (d < nearest) { nearest = d; best = i; }
    }
    return best;
  }

  /// <summary>The brush width, under the name the tool options use.</summary>
  public double StrokeWidth
  {
    get => BrushSize;
    set => BrushSize = value;
  }

  /// <summary>The brush opacity (0..1), under the name the tool options use.</summary>
  public double Opacity
  {
    get => BrushOpacity;
    set => BrushOpacity = value;
  }

  /// <summary>The ribbon's profile choices, in their display order.</summary>
  public IReadOnlyList<string> ProfileNames => [.. ProfileNameKeys()];

  /// <summary>The ribbon shows it for the filling tools and for vector shapes.</summary>
  public bool ShowStrokeBehavior =>
    ((Tool is ToolKind.Brush or ToolKind.Pen || IsShapeTool) && !ActiveLayer.IsRaster)
    || Tool == ToolKind.Select;

  /// <summary>The checkbox only means anything while auto taper is off.</summary>
  public bool ShowAutoTaperNow => Tool == ToolKind.Select;

  /// <summary>True while the start cap is round.</summary>
  public bool IsStartRound => BrushStartCap == StrokeCap.Round;
  /// <summary>True while the start cap is tapered.</summary>
  public bool IsStartTaper => BrushStartCap == StrokeCap.Taper;
  /// <summary>True while the start cap is flat.</summary>
  public bool IsStartFlat => BrushStartCap == StrokeCap.Flat;
  /// <summary>True while the end cap is round.</summary>
  public bool IsEndRound => BrushEndCap == StrokeCap.Round;
  /// <summary>True while the end cap is tapered.</summary>
  public bool IsEndTaper => BrushEndCap == StrokeCap.Taper;
  /// <summary>True while the end cap is flat.</summary>
  public bool IsEndFlat => BrushEndCap == StrokeCap.Flat;

  /// <summary>True while the tool is the whole-piece selection tool.</summary>
  public bool IsSelectToolNow => Tool == ToolKind.Select;

  /// <summary>The profile names, in their display order.</summary>
  private static IEnumerable<string> ProfileNameKeys()
  {
    foreach (var p in ProfileOrder)
    {
      // The key is "stroke.profile." plus the lowercased enum name, so renaming an enum member
      // changes the key it looks up.
      yield return Loc.T("stroke.profile." + p.ToString().ToLowerInvariant());
    }
  }

  /// <summary>The dash currently chosen, as a on/off pair in brush widths.</summary>
  public (float On, float Off) DashPattern =>
    DashPatterns[Math.Clamp(BrushDashIndex, 0, DashPatterns.Length - 1)];

  /// <summary>The dash lengths in drawing units from the chosen pattern.</summary>
  public float DashLength => DashPattern.On * (float)BrushSize;
  /// <summary>The dash lengths in drawing units from the chosen pattern.</summary>
  public float GapLength => DashPattern.Off * (float)BrushSize;

  /// <summary>A shape outline's own look: a line, dashed by its own settings.</summary>
  public StrokeStyle ShapeLineStyle => new(BrushKind.Line, BrushStartCap, BrushEndCap,
    StrokeProfile.Uniform, BrushJoin, DashLength, GapLength);

  /// <summary>The dash choices' names, in their display order.</summary>
  public IReadOnlyList<string> DashNames => [.. DashNameTexts()];

  /// <summary>The brush panel shows the presets while a brush or select tool is current.</summary>
  public bool ShowBrushPresets => Tool == ToolKind.Brush || Tool == ToolKind.Select;

  /// <summary>True while the start cap is square.</summary>
  public bool IsStartSquare => BrushStartCap == StrokeCap.Square;
  /// <summary>True while the end cap is square.</summary>
  public bool IsEndSquare => BrushEndCap == StrokeCap.Square;
  /// <summary>True while the corner join is round.</summary>
  public bool IsJoinRound => BrushJoin == StrokeJoin.Round;
  /// <summary>True while the corner join is a mitre.</summary>
  public bool IsJoinMiter => BrushJoin == StrokeJoin.Miter;
  /// <summary>True while the corner join is a bevel.</summary>
  public bool IsJoinBevel => BrushJoin == StrokeJoin.Bevel;

  /// <summary>Announce every dash-pattern property after the chooser changed.</summary>
  private void NotifyDash()
  {
    // BrushStyle and ShapeLineStyle are announced too, because both carry DashLength and
    // GapLength.
    foreach (string name in new[]
    {
      nameof(DashPattern), nameof(DashLength), nameof(GapLength),
      nameof(BrushStyle), nameof(ShapeLineStyle),
    })
    {
      OnPropertyChanged(name);
    }
  }

  /// <summary>The dash choices' names, in their display order.</summary>
  private static IEnumerable<string> DashNameTexts()
  {
    foreach (string key in DashKeys)
    {
      yield return Loc.T(key);
    }
  }

  /// <summary>The animation rate the views install; null before a window exists.</summary>
  public Action<Action<TimeSpan>>? RequestFrame { get; set; }

  /// <summary>Start ticking: on the animation clock when one exists, else the timer.</summary>
  private void StartTicks()
  {
    // -1 means no frame time yet. The first tick sets the base, and until then PlaySeconds falls
    // back to the stopwatch.
    _frameBase = _frameSeconds = -1;
    // NaN makes the next ShowPosition snap to the real position instead of gliding from a stale
    // one.
    _shownPosition = double.NaN;
    var request = RequestFrame;
    if (request is null)
    {
      _playTimer.Start();
      return;
    }
    // A frame request is already pending. Asking again would run two tick chains per frame.
    if (_frameTicking)
    {
      return;
    }
    _frameTicking = true;
    request(OnFrameTick);
  }

  private void StopTicks() => _playTimer.Stop();

  /// <summary>Advance once a frame, then ask again while still playing.</summary>
  private void OnFrameTick(TimeSpan time)
  {
    // The first tick's time becomes zero, so the frame clock counts from when ticking started.
    if (_frameBase < 0)
    {
      _frameBase = time.TotalSeconds;
    }
    _frameSeconds = time.TotalSeconds - _frameBase;
    if (IsPlaying)
    {
      AdvancePlayback();
    }
    // Each request is answered once, so it is renewed every tick. When playback stops, the chain
    // ends and the flag clears so StartTicks can begin a new one.
    if (IsPlaying && RequestFrame is { } request)
    {
      request(OnFrameTick);
      return;
    }
    _frameTicking = false;
  }

  /// <summary>Monotonic seconds the transports position themselves by.</summary>
  private double PlaySeconds() =>
    _frameSeconds >= 0 ? _frameSeconds : _playClock.Elapsed.TotalSeconds;

  /// <summary>
  /// Show a playback position: the shown playhead glides on by the tick's
  /// elapsed time and is pulled toward the real position, snapping to it when
  /// it is further off than <see cref="SnapFrames"/>; the shown frame is then
  /// stepped to the output rate.
  /// </summary>
  private void ShowPosition(double position)
  {
    // Right after a reset, the shown position starts at the real one. Otherwise it moves on by the
    // tick's elapsed project seconds times the author fps.
    double shown = double.IsNaN(_shownPosition)
      ? position : _shownPosition + _tickElapsed * Project.AuthorFps;
    double lag = position - shown;
    // Within SnapFrames, the shown position closes the fraction Pull of the gap on each tick.
    _shownPosition = Math.Abs(lag) > SnapFrames
      ? position : shown + lag * Pull;
    // The step is author frames per output frame. At 24 author fps and 12 output fps it is 2, so
    // the shown position steps 0, 2, 4. Math.Max guards a zero output rate.
    double green = Project.AuthorFps / (double)Math.Max(1, Project.OutputFps);
    // The 1e-6 stops a position lying exactly on a step from flooring to the step below through
    // rounding error.
    double output = Math.Floor(Math.Max(0, _shownPosition) / green + 1e-6) * green;
    // The frame is clamped to the last one, and the remainder becomes the sub-frame, capped below
    // 1. For example, output 2.5 gives frame 2 with sub-frame 0.5.
    int frame = Math.Min((int)Math.Floor(output + 1e-6), Project.FrameCount - 1);
    CurrentSubFrame = Math.Clamp(output - frame, 0, 0.999);
    CurrentFrame = frame;
  }

  /// <summary>The frame readout, compact enough for the ribbon.</summary>
  public string FrameShort => $"{CurrentFrame + 1} / {Project.FrameCount}";

  /// <summary>Where the playhead is, as time rather than only as a frame number.</summary>
  public string CursorShort =>
    Loc.F("tl.chip.at", Seconds((double)CurrentFrame / Project.AuthorFps));

  /// <summary>The authoring rate on its own.</summary>
  public string AuthorFpsShort => Loc.F("tl.chip.fps", Project.AuthorFps);

  /// <summary>The output rate on its own.</summary>
  public string OutputFpsShort => Loc.F("tl.chip.fps",
    OutputFps.ToString("F0", CultureInfo.CurrentCulture));

  /// <summary>Seconds to one decimal, or clock time once it is a minute.</summary>
  private static string Seconds(double seconds) => seconds >= 60
    ? TimelineLength.Clock(seconds)
    : Loc.F("tl.duration", seconds.ToString("0.#", CultureInfo.CurrentCulture));

  /// <summary>Refresh the playback chips after any timing or length change.</summary>
  private void RefreshChips()
  {
    foreach (string name in ChipProperties)
    {
      OnPropertyChanged(name);
    }
  }

  [RelayCommand]
  private void SetAuthorFps(string fps)
  {
    // NumberStyles.None accepts digits only, with no sign, spaces or separators. Anything else
    // leaves the rate unchanged.
    if (int.TryParse(fps, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
    {
      AuthorFps = value;
    }
  }
}
