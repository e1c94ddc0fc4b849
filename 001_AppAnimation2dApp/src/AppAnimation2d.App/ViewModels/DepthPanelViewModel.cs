using System;
using System.Collections.Generic;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

public sealed partial class DepthPanelViewModel : ObservableObject
{
    private readonly MainViewModel main;

    [ObservableProperty] private int revision;

    /// <summary>	The angle the background is turned through. </summary>
    [ObservableProperty] private decimal? turnAngle = 30;

    /// <summary>	The shape of the turn: 1 picks the second shape, anything else the first. </summary>
    [ObservableProperty] private int turnShape;

    public DepthPanelViewModel(MainViewModel main)
    {
        this.main = main;
    }

    private AnimationProject Project => main.Project;
    private CameraSettings? Settings => Project.CameraData?.Settings;
    private int Frame => main.CurrentFrame;

    public bool HasCamera => Project.HasCamera;
    public bool NeedsCamera => !HasCamera;

    public bool DepthOn
    {
        get => Settings?.DepthOn == true;
        set
        {
            // Only a real change is written, and the whole settings record is replaced with the
            // copy. Without a camera the value stays false.
            if (Settings is { } s && s.DepthOn != value)
                Project.SetCameraSettings(s with { DepthOn = value });
        }
    }

    public decimal? Focal
    {
        // Without a camera this reads 100 and is never null.
        get => (decimal)(Settings?.Focal ?? 100);
        // An empty box (null) or a missing camera leaves the settings untouched.
        set { if (value is { } v && Settings is { } s) Project.SetCameraSettings(s with { Focal = (float)v }); }
    }

    /// <summary>The camera's distance at this frame.</summary>
    public float CameraZNow => Project.CameraData is { } cam ? CameraMath.DepthAt(cam.Keys, Frame) : 0f;

    public decimal? CameraZ
    {
        // Shown to one decimal place, so 123.46 reads as 123.5.
        get => (decimal)Math.Round(CameraZNow, 1);
        set { if (value is { } v) Project.SetCameraZ(Frame, (float)v); }
    }

    public decimal? Orbit
    {
        get => (decimal)Math.Round(OrbitNow.Yaw, 1);
        // Yaw and tilt are written together, so the tilt sampled at this frame is passed back
        // unchanged.
        set { if (value is { } v) Project.SetCameraOrbit(Frame, (float)v, OrbitNow.Tilt); }
    }

    public decimal? OrbitTilt
    {
        get => (decimal)Math.Round(OrbitNow.Tilt, 1);
        set { if (value is { } v) Project.SetCameraOrbit(Frame, OrbitNow.Yaw, (float)v); }
    }

    public decimal? OrbitCenter
    {
        get => (decimal?)(Settings?.OrbitPivotZ ?? 0f);
        set { if (value is { } v && Settings is { } s) Project.SetCameraSettings(s with { OrbitPivotZ = (float)v }); }
    }

    public bool OrbitSort
    {
        get => Settings?.OrbitSort ?? true;
        set { if (Settings is { } s && s.OrbitSort != value) Project.SetCameraSettings(s with { OrbitSort = value }); }
    }

    private (float Yaw, float Tilt) OrbitNow =>
        Project.CameraData is { } cam ? CameraMath.OrbitAt(cam.Keys, Frame) : (0f, 0f);

    /// <summary>Whether the layer faces the camera.</summary>
    public bool FacesCamera { get => main.ActiveLayer.FacesCamera; set => main.ActiveLayer.SetFacesCamera(value); }

    /// <summary>
    /// How the layer takes its distance — the Depth panel's "Mode" row.
    /// </summary>
    public int PlaneChoice
    {
        get => (int)main.ActiveLayer.DepthPlane;
        set
        {
            // Negative picks, such as a cleared selection at -1, and repeats of the current plane
            // are ignored.
            if (value < 0 || value == PlaneChoice) return;
            main.ActiveLayer.SetDepthPlane((DepthPlane)value);
            // IsFacing derives from DepthPlane and is raised here because nothing else raises it.
            OnPropertyChanged(nameof(IsFacing));
        }
    }

    /// <summary>Whether the active layer turns toward the camera — the Mode row's first pick.</summary>
    public bool IsFacing => main.ActiveLayer.DepthPlane == DepthPlane.Facing;

    /// <summary>The layer's own name.</summary>
    public string LayerTitle => main.ActiveLayer.Name;

    /// <summary>The layer's own distance, sampled at its own clock.</summary>
    public decimal? LayerDistance
    {
        get => (decimal)Math.Round(DistanceOf(main.ActiveLayer), 1);
        set { if (value is { } v) Drag(main.ActiveLayer, (float)v); }
    }

    /// <summary>Whether the distance is an animated track or a single value.</summary>
    public bool AnimateDistance
    {
        get => main.ActiveLayer.DistanceAnimated;
        set => main.ActiveLayer.SetDistanceAnimated(value);
    }

    /// <summary>The controller the layer rides on, if any.</summary>
    private NodeId Parent => Project.ControllerOf(main.ActiveLayer);

    /// <summary>
    /// A node id can be set without being a controller, so both checks are needed.
    /// </summary>
    public bool HasParent => !Parent.IsNone && Project.IsController(Parent);

    public string ParentName => HasParent ? NodeNames.Of(Project, Parent) : "";

    /// <summary>
    /// The distance of the controller the layer rides on, at the layer's own frame;
    /// 0 when there is none.
    /// </summary>
    public decimal? ParentDistance
    {
        // The controller is sampled at the layer's local frame, not the global one.
        get => HasParent ? (decimal)Math.Round(Project.ControllerMotion(Parent).ZAt(LocalFrame), 1) : 0;
        set { if (value is { } v && HasParent) Project.SetControllerZ(Parent, LocalFrame, (float)v); }
    }

    /// <summary>The layer's clock — its own animation may run at another rate.</summary>
    private int LocalFrame => Project.LocalFrameOf(main.ActiveLayer, Frame);

    /// <summary>
    /// Each layer is sampled at its own local frame.
    /// </summary>
    public float DistanceOf(Layer layer) => Project.DistanceAt(layer, Project.LocalFrameOf(layer, Frame));

    /// <summary>Whether the layer keeps its size when the distance changes.</summary>
    public bool KeepSize { get => main.ActiveLayer.KeepSize; set => main.ActiveLayer.SetKeepSize(value); }

    /// <summary>The scale the active layer draws at now.</summary>
    public string LayerSpeed
    {
        get
        {
            // With depth off this is empty. With depth on, a missing view or a layer behind the
            // camera both show the "behind" text.
            if (!DepthOn || !Project.TryDepthAt(Frame, out DepthView view)
                || view.IsBehind(DistanceOf(main.ActiveLayer)))
                return DepthOn ? Loc.T("depth.behind") : "";
            // The scale shows as a whole percent, so 0.756 becomes 76.
            return Loc.F("depth.speed", (int)MathF.Round(view.ScaleOf(DistanceOf(main.ActiveLayer)) * 100f));
        }
    }

    /// <summary>Which layer meets the stage edge as it travels — an about-to-vanish warning.</summary>
    public string EdgeWarning
    {
        get
        {
            (bool cut, Layer? layer) = Project.DepthEdgesOf(Project.FrameCount);
            // A named layer takes precedence over the sheet-cut warning.
            if (layer is not null) return Loc.F("depth.edge.layer", layer.Name);
            return cut ? Loc.T("depth.edge.sheet") : "";
        }
    }

    /// <summary>
    /// The warning is worked out again on every read.
    /// </summary>
    public bool HasEdgeWarning => EdgeWarning.Length > 0;

    /// <summary>The stack with the topmost layer first — the order the Layers panel lists.</summary>
    public IReadOnlyList<Layer> Layers => [.. System.Linq.Enumerable.Reverse(Project.Layers)];

    /// <summary>The layer the numbers below are about — bound to the panel's layer picker.</summary>
    public Layer Active => main.ActiveLayer;

    /// <summary>Switches the layer the panel edits.</summary>
    public void Select(Layer layer) => main.ActiveLayer = layer;

    /// <summary>Whether the layer currently sits behind the camera this frame.</summary>
    public bool IsBehind(Layer layer) =>
        DepthOn && Project.IsBehindCamera(layer, Frame, Project.LocalFrameOf(layer, Frame));

    /// <summary>
    /// Opens an undo group for a live drag — every step through it becomes one undo
    /// entry instead of one per pixel.
    /// Dispose the returned token when the gesture ends.
    /// </summary>
    public IDisposable BeginDrag() => Project.History.Group();

    /// <summary>
    /// Applies one dragged distance from inside a drag group.
    /// </summary>
    public void Drag(Layer layer, float z) => Project.SetDistanceAt(layer, Project.LocalFrameOf(layer, Frame), z);

    /// <summary>Moves the camera while a drag is in progress.</summary>
    public void DragCamera(float z) => Project.SetCameraZ(Frame, z);

    /// <summary>Re-reads every readout after something outside the panel changed the depth.</summary>
    public void Refresh()
    {
        // An empty property name tells bindings that every property changed, so each readout above
        // is read again.
        OnPropertyChanged(string.Empty);
        // Bumping Revision also refreshes bindings that call methods such as IsBehind or
        // DistanceOf, which no property name covers.
        Revision++;
    }

    [RelayCommand]
    private void CreateCamera() => main.AddOrSelectCameraCommand.Execute(null);

    [RelayCommand]
    private void Spread() => Project.SpreadDepth();

    [RelayCommand]
    private void SortLayers() => Project.SortLayersByDistance();

    /// <summary>
    /// Turns the active layer from the current frame (or the first, at the end) to the
    /// last by the set angle, and reports whether it was done.
    /// </summary>
    [RelayCommand]
    private void TurnBackground()
    {
        int last = Project.FrameCount - 1;
        // At or past the last frame the turn starts from 0 instead. With FrameCount 24, last is
        // 23, so at frame 23 the turn runs from 0 to 23.
        int frame = Frame >= last ? 0 : Frame;
        // The TurnShape property shadows the enum type inside this class, so the enum members need
        // the global-qualified names.
        TurnShape shape = TurnShape == 1
            ? global::AppAnimation2d.Core.Deform.TurnShape.Flex
            : global::AppAnimation2d.Core.Deform.TurnShape.Pin;
        // A locked layer never reaches ApplyBackgroundTurn and gets the "none" note.
        bool done = !main.ActiveLayer.IsLocked
                    && Project.ApplyBackgroundTurn(main.ActiveLayer, frame, last,
                        (float)(TurnAngle ?? 30), shape);
        main.ShowNote(Loc.T(done ? "depth.turn.done" : "depth.turn.none"));
    }

    [RelayCommand]
    private void MoveCamera()
    {
        main.Inspector.Inspect(Project.EnsureCamera());
        main.Tool = ToolKind.CameraMove;
    }

    /// <summary>Sets the point the depth scale is read against to the centre of the camera's rest view.</summary>
    [RelayCommand]
    private void UseReference()
    {
        // Without a camera this does nothing.
        if (Settings is not { } settings)
            return;

        CameraView view = Project.RestViewAt(Frame);
        Project.SetCameraSettings(settings with { DepthReference = new(view.CenterX, view.CenterY) });
    }
}
