/*
 * Holds the main window's UI state as private fields that the CommunityToolkit source generator
 * turns into public properties, each raising a change notification so bound views update when it
 * is set. The fields cover brush settings, canvas view, tool options, timeline layout and
 * playback, and Swatch pairs a brush kind with an opacity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;

using AppAnimation2d.Core;

using CommunityToolkit.Mvvm.ComponentModel;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// The central view model. UI state lives here as observable properties.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The generator names each property by capitalising its field, so brushKind becomes BrushKind,
    /// and the setter raises no notification when the new value equals the old one.
    /// </summary>
    [ObservableProperty]
    private BrushKind brushKind;

    [ObservableProperty]
    private double brushOpacity;

    [ObservableProperty]
    private double canvasRotation;

    [ObservableProperty]
    private bool canvasMirrored;

    [ObservableProperty]
    private bool showManipulator;

    [ObservableProperty]
    private bool showControls;

    [ObservableProperty]
    private AnimationProject project;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Nullable, unlike the other reference fields, so anything bound to it must handle a missing
    /// workspace view model.
    /// </summary>
    [ObservableProperty]
    private WorkspaceViewModel? workspaces;

    /// <summary>
    /// Assigning a new list raises a change notification for Rows, but changes made inside a list
    /// raise none through this property.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<LayerRowViewModel> rows;

    [ObservableProperty]
    private IReadOnlyList<FrameHeaderViewModel> frameHeaders;

    [ObservableProperty]
    private Thickness playheadColumn;

    [ObservableProperty]
    private Thickness playheadLine;

    [ObservableProperty]
    private Swatch selectedSwatch;

    [ObservableProperty]
    private ToolKind tool;

    [ObservableProperty]
    private bool shapeFilled;

    [ObservableProperty]
    private bool selectAnimate;

    [ObservableProperty]
    private bool selectAllLayers;

    [ObservableProperty]
    private double polygonSides;

    [ObservableProperty]
    private double brushSize;

    [ObservableProperty]
    private double smoothing;

    [ObservableProperty]
    private double fidelity;

    [ObservableProperty]
    private bool penCurvature;

    [ObservableProperty]
    private bool editByDrawing;

    [ObservableProperty]
    private bool pencilSmooth;

    [ObservableProperty]
    private double zoom;

    [ObservableProperty]
    private Layer activeLayer;

    [ObservableProperty]
    private int currentFrame;

    [ObservableProperty]
    private bool onionSkin;

    [ObservableProperty]
    private bool morphPreview;

    [ObservableProperty]
    private bool isPlaying;

    [ObservableProperty]
    private double outputFps;

    [ObservableProperty]
    private double authorFps;

    [ObservableProperty]
    private bool interpolateDrawings;

    [ObservableProperty]
    private double currentSubFrame;

    [ObservableProperty]
    private int selectionStart;

    /// <summary>
    /// Swatch is a record, so two swatches with the same kind and opacity compare equal, and
    /// assigning an equal swatch to SelectedSwatch raises no notification.
    /// </summary>
    public sealed record Swatch(BrushKind Kind, double Opacity);
}
