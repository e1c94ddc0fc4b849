/*
 * Reacts to changes of the editor's observable properties by raising change notices for the
 * properties computed from them, refreshing the helper view models, and saving some settings. The
 * partial On…Changing and On…Changed hooks are called by the toolkit-generated property setters.
 * An assignment to another generated property inside a hook runs that property's hooks too:
 * CurrentFrame = 0 in OnProjectChanged runs OnCurrentFrameChanged. A project swap unsubscribes the
 * old project before the new one is stored, then resets playback, selection, timeline and frame.
 * Two file-association commands run through the busy wrapper and report their outcome in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.ViewModels;

/// <summary>The editor: project, timeline, selection, and the tool state.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    // The 22 [ObservableProperty] fields brushEndCap to rigHoldPose: the built copies are in src/AppAnimation2d.App/ViewModels/MainViewModel.cs and src/App/AppAnimation2d.App/ViewModels/MainViewModel.cs (with their initializers).

    partial void OnAnimaticViewChanged(bool value)
    {
        // Entering animatic view closes the editing panel, and leaving it stops any playback that
        // is running.
        if (value)
        {
            EditingPanel = null;
        }
        if (!value && IsPlaying)
        {
            IsPlaying = false;
        }
        NotifyAnimatic();
    }

    partial void OnAnimaticLoopChanged(bool value)
    {
        NotifyAnimatic();
    }

    partial void OnDimOtherArtsChanged(bool value)
    {
        ShowNote(Loc.T(value ? "art.dim.on" : "art.dim.off"));
    }

    partial void OnAudioRowsChanged(IReadOnlyList<AudioTrackRowViewModel> value)
    {
        // Both values are read from the list, so they are re-announced whenever the list is
        // replaced.
        OnPropertyChanged(nameof(HasAudioRows));
        OnPropertyChanged(nameof(ShowAudioFooter));
    }

    partial void OnAudioSelectionChanged(AudioSelection? value)
    {
        // The inspector and every audio row show the current selection, so each one refreshes to
        // match it.
        OnPropertyChanged(nameof(ShowNodeInspector));
        AudioInspector.Refresh();
        foreach (var row in AudioRows)
        {
            row.Refresh();
        }
    }

    partial void OnBrushKindChanged(BrushKind value)
    {
        OnPropertyChanged(nameof(BrushStyle));
    }

    partial void OnBrushOpacityChanged(double value)
    {
        OnPropertyChanged(nameof(OpacityPercentText));
    }

    partial void OnCanvasRotationChanged(double value)
    {
        OnPropertyChanged(nameof(IsCanvasRotated));
        OnPropertyChanged(nameof(ViewRotationText));
    }

    /// <summary>
    /// The Changing hook runs before the field is updated, so the old project can still be
    /// unsubscribed here; oldValue is null on the first assignment, hence the check.
    /// </summary>
    partial void OnProjectChanging(AnimationProject? oldValue, AnimationProject newValue)
    {
        if (oldValue is not null)
        {
            Unsubscribe(oldValue);
        }
    }

    partial void OnProjectChanged(AnimationProject? oldValue, AnimationProject newValue)
    {
        // Subscribing comes first so that the new project's events reach this model during the
        // rebuilds below, and the audio selection is cleared because it pointed into the old
        // project.
        Subscribe(newValue);
        AudioSelection = null;
        PrepareSoundAsync(newValue);
        ApplyProfile(SettingsService.Current.Profile);
        IsPlaying = false;
        InterpolateDrawings = newValue.InterpolateDrawings;
        OutputFps = newValue.OutputFps;
        AuthorFps = newValue.AuthorFps;
        // The selection range and its anchor are zeroed before RebuildTimeline runs, so the
        // rebuilt timeline starts with a collapsed selection at frame 0.
        SelectionStart = SelectionEnd = _selectionAnchor = 0;
        RebuildTimeline();
        RefreshLook();
        Colors?.Refresh();
        Puppeteer.Refresh();
        Inspector.Inspect(ActiveLayer.Node);
        // The generated setter skips equal values, so this runs OnCurrentFrameChanged only if the
        // frame was not already 0; FollowCameraCut(0) below runs either way.
        CurrentFrame = 0;
        FollowCameraCut(0);
        OnPropertyChanged(nameof(ProjectName));
        NotifySnap();
        NotifyPerspective();
        OnPropertyChanged(nameof(WindowTitle));
    }

    /// <summary>
    /// Busy state gates the file commands, so each one is asked again whether it can run.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        ((IRelayCommand)NewProjectCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)NewFaceSampleCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)NewHeadTurnSampleCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)OpenProjectCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)SaveProjectCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)SaveProjectAsCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)ExportGifCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)ExportMp4Command).NotifyCanExecuteChanged();
        ((IRelayCommand)ExportSequenceCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)ExportAudioCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)ExportStemsCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)ImportCharacterCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)UpdateCharactersCommand).NotifyCanExecuteChanged();
        NotifyAssociationCommands();
    }

    partial void OnSelectedSwatchChanged(Swatch value)
    {
        Colors?.NotifyCurrent();
        OnPropertyChanged(nameof(StrokeBrush));
        OnPropertyChanged(nameof(FillBrush));
    }

    partial void OnToolChanged(ToolKind value)
    {
        // Picking the Morph tool switches the morph preview on; other tools leave it as it is.
        if (value == ToolKind.Morph)
        {
            MorphPreview = true;
        }
        Colors?.ToolChanged(value);
        // The last shape tool is remembered so that ShapeIcon and ShapeName keep showing it after
        // another tool is picked.
        if (ShapeFactory.IsShape(value))
        {
            _lastShape = value;
            OnPropertyChanged(nameof(ShapeIcon));
            OnPropertyChanged(nameof(ShapeName));
        }
        // Each of these flags and texts is computed from Tool, so all of them are re-announced on
        // every tool change.
        foreach (var name in new[]
        {
            nameof(IsBrush), nameof(IsPencil), nameof(IsEraser), nameof(IsBucket), nameof(IsPicker), nameof(IsPen),
            nameof(IsAnchor), nameof(IsSelect), nameof(IsSelectTool), nameof(IsMove), nameof(IsMoveTool), nameof(IsPivot),
            nameof(IsFocus), nameof(IsFocusTool), nameof(IsWidth), nameof(IsMorph), nameof(IsMorphTool), nameof(IsKnife),
            nameof(IsDeform), nameof(IsDeformTool), nameof(IsLine), nameof(IsRectangle), nameof(IsEllipse), nameof(IsTriangle),
            nameof(IsPolygon), nameof(IsStar), nameof(IsPolyline), nameof(IsArc), nameof(IsShapeTool), nameof(ShowSides),
            nameof(SidesText), nameof(ToolHint),
        })
        {
            OnPropertyChanged(name);
        }
        NotifyToolOptions();
    }

    partial void OnShapeFilledChanged(bool value)
    {
        // Keeps at least one of fill and stroke on: turning fill off while stroke is off turns
        // stroke back on.
        if (!value && !ShapeStroke)
        {
            ShapeStroke = true;
        }
    }

    partial void OnSelectAnimateChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectEdit));
        OnPropertyChanged(nameof(ToolHint));
    }

    partial void OnSelectAllLayersChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectActiveLayer));
    }

    partial void OnPolygonSidesChanged(double value)
    {
        OnPropertyChanged(nameof(PolygonSidesInt));
        OnPropertyChanged(nameof(SidesText));
    }

    partial void OnBrushSizeChanged(double value)
    {
        OnPropertyChanged(nameof(SizeText));
        NotifyDash();
        MarkSizeChips();
    }

    partial void OnSmoothingChanged(double value)
    {
        OnPropertyChanged(nameof(SmoothText));
    }

    partial void OnFidelityChanged(double value)
    {
        OnPropertyChanged(nameof(FidelityText));
        // The settings record is copied with the new value and then written out, so the choice
        // persists between sessions.
        SettingsService.Set(s => s with { Fidelity = value });
        SettingsService.SaveAsync();
    }

    partial void OnEditByDrawingChanged(bool value)
    {
        SettingsService.Set(s => s with { EditByDrawing = value });
        SettingsService.SaveAsync();
    }

    partial void OnZoomChanged(double value)
    {
        OnPropertyChanged(nameof(ZoomText));
    }

    partial void OnActiveLayerChanged(Layer value)
    {
        RefreshDepthPanel();
        // While sketching, CanvasLayer is not re-announced, so the canvas keeps its current layer.
        if (!IsSketching)
        {
            OnPropertyChanged(nameof(CanvasLayer));
        }
        Inspector?.Inspect(value.Node);
        RefreshCells();
        Colors?.Refresh();
        RefreshLook();
    }

    partial void OnCurrentFrameChanged(int value)
    {
        // A collapsed selection follows the playhead and a range stays put. For example, with
        // start = end = 3, moving to frame 7 sets the anchor, start and end to 7; a range of 2 to
        // 5 is left unchanged.
        if (SelectionStart == SelectionEnd)
        {
            _selectionAnchor = value;
            SelectionStart = SelectionEnd = value;
        }
        // The sub-frame offset is reset only when stopped, because playback advances it between
        // whole frames.
        if (!IsPlaying && CurrentSubFrame != 0.0)
        {
            CurrentSubFrame = 0.0;
        }
        // The depth panel is refreshed only while stopped, so playback does not rebuild it on
        // every frame.
        if (!IsPlaying)
        {
            RefreshDepthPanel();
        }
        OnPropertyChanged(nameof(FrameText));
        OnPropertyChanged(nameof(CursorSecondsText));
        RefreshChips();
        Puppeteer.OnFrameChanged();
        Inspector?.FrameChangedAll();
        PlacePlayhead();
        if (!IsSketching)
        {
            OnPropertyChanged(nameof(CanvasFrame));
        }
        // The story view may be absent, so it is told of the frame only when it exists.
        _story?.OnFrameChanged(value);
        FollowCameraCut(value);
        RefreshCells(true);
        ScrubSound(value);
    }

    /// <summary>Makes this program the one that opens project files (.a2d) for the user, and says
    /// what was done or why it could not be.</summary>
    [RelayCommand(CanExecute = nameof(CanUseFile))]
    private Task AssociateFiles() => RunBusyAsync(async () => await ReportAssociationAsync(await _association.ApplyAsync()));

    /// <summary>Undoes <see cref="AssociateFiles"/>: project files no longer open with this program.</summary>
    [RelayCommand(CanExecute = nameof(CanUseFile))]
    private Task RemoveFileAssociation() => RunBusyAsync(async () => await ReportAssociationAsync(await _association.RemoveAsync()));

    private Task ReportAssociationAsync(FileAssociationReport report)
    {
        // An empty report shows nothing; otherwise success opens an info dialog titled with the
        // app name and failure opens an error dialog.
        if (string.IsNullOrEmpty(report.Text)) return Task.CompletedTask;
        return report.Success ? _projects.ShowInfoAsync(AppName, report.Text) : _projects.ShowErrorAsync(report.Text);
    }

    /// <summary>The association commands wait while a file job runs, like the other file commands.</summary>
    private void NotifyAssociationCommands()
    {
        // Both association commands share CanUseFile, so each one re-checks it when the busy state
        // changes.
        AssociateFilesCommand.NotifyCanExecuteChanged();
        RemoveFileAssociationCommand.NotifyCanExecuteChanged();
    }
}
