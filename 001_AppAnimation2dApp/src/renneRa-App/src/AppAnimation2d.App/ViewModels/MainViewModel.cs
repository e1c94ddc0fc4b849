using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.ViewModels;

/// <summary>The editor: project, timeline, selection, and the tool state.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private StrokeCap brushEndCap;

    [ObservableProperty]
    private int brushProfileIndex;

    [ObservableProperty]
    private bool autoTaperStrokes;

    [ObservableProperty]
    private StrokeJoin brushJoin;

    [ObservableProperty]
    private int brushDashIndex;

    [ObservableProperty]
    private bool blobBrush;

    [ObservableProperty]
    private TimelineLook look;

    [ObservableProperty]
    private bool pressureSensitive;

    [ObservableProperty]
    private double stabilizerLength;

    [ObservableProperty]
    private bool simplifyStrokes;

    [ObservableProperty]
    private bool snapToStrokes;

    [ObservableProperty]
    private EaseCurve pressureCurve;

    [ObservableProperty]
    private double anchorTolerance;

    [ObservableProperty]
    private bool polylineSmooth;

    [ObservableProperty]
    private bool eraserWholeStroke;

    [ObservableProperty]
    private bool shapeStroke;

    [ObservableProperty]
    private Swatch strokeSwatch;

    [ObservableProperty]
    private Swatch fillSwatch;

    [ObservableProperty]
    private double rasterHardness;

    [ObservableProperty]
    private double rasterOpacity;

    [ObservableProperty]
    private bool tourButtonVisible;

    [ObservableProperty]
    private bool rigHoldPose;

    private void OnAnimaticViewChanged(bool value)
    {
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

    private void OnAnimaticLoopChanged(bool value)
    {
        NotifyAnimatic();
    }

    private void OnDimOtherArtsChanged(bool value)
    {
        ShowNote(Loc.T(value ? "art.dim.on" : "art.dim.off"));
    }

    private void OnAudioRowsChanged(IReadOnlyList<AudioTrackRowViewModel> value)
    {
        OnPropertyChanged(nameof(HasAudioRows));
        OnPropertyChanged(nameof(ShowAudioFooter));
    }

    private void OnAudioSelectionChanged(AudioSelection? value)
    {
        OnPropertyChanged(nameof(ShowNodeInspector));
        AudioInspector.Refresh();
        foreach (var row in AudioRows)
        {
            row.Refresh();
        }
    }

    private void OnBrushKindChanged(BrushKind value)
    {
        OnPropertyChanged(nameof(BrushStyle));
    }

    private void OnBrushOpacityChanged(double value)
    {
        OnPropertyChanged(nameof(OpacityPercentText));
    }

    private void OnCanvasRotationChanged(double value)
    {
        OnPropertyChanged(nameof(IsCanvasRotated));
        OnPropertyChanged(nameof(ViewRotationText));
    }

    private void OnProjectChanging(AnimationProject? oldValue, AnimationProject newValue)
    {
        if (oldValue is not null)
        {
            Unsubscribe(oldValue);
        }
    }

    private void OnProjectChanged(AnimationProject? oldValue, AnimationProject newValue)
    {
        Subscribe(newValue);
        AudioSelection = null;
        PrepareSoundAsync(newValue);
        ApplyProfile(SettingsService.Current.Profile);
        IsPlaying = false;
        InterpolateDrawings = newValue.InterpolateDrawings;
        OutputFps = newValue.OutputFps;
        AuthorFps = newValue.AuthorFps;
        SelectionStart = SelectionEnd = _selectionAnchor = 0;
        RebuildTimeline();
        RefreshLook();
        Colors?.Refresh();
        Puppeteer.Refresh();
        Inspector.Inspect(ActiveLayer.Node);
        CurrentFrame = 0;
        FollowCameraCut(0);
        OnPropertyChanged(nameof(ProjectName));
        NotifySnap();
        NotifyPerspective();
        OnPropertyChanged(nameof(WindowTitle));
    }

    private void OnIsBusyChanged(bool value)
    {
        ((IRelayCommand)NewProjectCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)NewFaceSampleCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)NewHeadTurnSampleCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)OpenProjectCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)SaveProjectCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)SaveProjectAsCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)ExportGifCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)ExportMp4Command).NotifyCanExecuteChanged();
        ((IRelayCommand)ExportAudioCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)ExportStemsCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)ImportCharacterCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)UpdateCharactersCommand).NotifyCanExecuteChanged();
        NotifyAssociationCommands();
    }

    private void OnSelectedSwatchChanged(Swatch value)
    {
        Colors?.NotifyCurrent();
        OnPropertyChanged(nameof(StrokeBrush));
        OnPropertyChanged(nameof(FillBrush));
    }

    private void OnToolChanged(ToolKind value)
    {
        if (value == ToolKind.Morph)
        {
            MorphPreview = true;
        }
        Colors?.ToolChanged(value);
        if (ShapeFactory.IsShape(value))
        {
            _lastShape = value;
            OnPropertyChanged(nameof(ShapeIcon));
            OnPropertyChanged(nameof(ShapeName));
        }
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

    private void OnShapeFilledChanged(bool value)
    {
        if (!value && !ShapeStroke)
        {
            ShapeStroke = true;
        }
    }

    private void OnSelectAnimateChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectEdit));
        OnPropertyChanged(nameof(ToolHint));
    }

    private void OnSelectAllLayersChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectActiveLayer));
    }

    private void OnPolygonSidesChanged(double value)
    {
        OnPropertyChanged(nameof(PolygonSidesInt));
        OnPropertyChanged(nameof(SidesText));
    }

    private void OnBrushSizeChanged(double value)
    {
        OnPropertyChanged(nameof(SizeText));
        NotifyDash();
        MarkSizeChips();
    }

    private void OnSmoothingChanged(double value)
    {
        OnPropertyChanged(nameof(SmoothText));
    }

    private void OnFidelityChanged(double value)
    {
        OnPropertyChanged(nameof(FidelityText));
        SettingsService.Set(s => s with { Fidelity = value });
        SettingsService.SaveAsync();
    }

    private void OnEditByDrawingChanged(bool value)
    {
        SettingsService.Set(s => s with { EditByDrawing = value });
        SettingsService.SaveAsync();
    }

    private void OnZoomChanged(double value)
    {
        OnPropertyChanged(nameof(ZoomText));
    }

    private void OnActiveLayerChanged(Layer value)
    {
        RefreshDepthPanel();
        if (!IsSketching)
        {
            OnPropertyChanged(nameof(CanvasLayer));
        }
        Inspector?.Inspect(value.Node);
        RefreshCells();
        Colors?.Refresh();
        RefreshLook();
    }

    private void OnCurrentFrameChanged(int value)
    {
        if (SelectionStart == SelectionEnd)
        {
            _selectionAnchor = value;
            SelectionStart = SelectionEnd = value;
        }
        if (!IsPlaying && CurrentSubFrame != 0.0)
        {
            CurrentSubFrame = 0.0;
        }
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
        _story?.OnFrameChanged(value);
        FollowCameraCut(value);
        RefreshCells(true);
        ScrubSound(value);
    }
}
