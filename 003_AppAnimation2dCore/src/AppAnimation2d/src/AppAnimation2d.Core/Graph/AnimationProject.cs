using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

/// <summary>
/// Camera bank and character links.
/// </summary>
public sealed partial class AnimationProject
{
    /// <summary>One-based camera number, zero when the camera is not in the bank.</summary>
    public int CameraNumber(NodeId camera) => EntryOf(camera) + 1;

    /// <summary>The camera cutting to at a moment, "" while there is none.</summary>
    public NodeId ActiveCameraAt(float time)
    {
        // The small nudge lets a time that float rounding left just under a whole frame count as
        // that frame. For example, 11.99995 reads as frame 12, not 11.
        var current = (int)MathF.Floor(time + 0.0001f);
        // The cuts are kept sorted by frame, so scanning from the end finds the latest cut at or
        // before the current frame. A cut whose camera is dead, out of the bank or switched off is
        // passed over, and the next earlier cut is tried.
        for (var c = _bank.Cuts.Length - 1; c >= 0; c--)
        {
            var cut = _bank.Cuts[c];
            if (cut.Frame <= current && Graph.IsAlive(cut.Camera) &&
                EntryOf(cut.Camera) >= 0 && IsNodeOn(cut.Camera))
                return cut.Camera;
        }
        // When no cut applies, the first live camera that is on, in bank order, is used.
        foreach (var entry in _bank.Entries)
        {
            if (Graph.IsAlive(entry.Node) && IsNodeOn(entry.Node)) return entry.Node;
        }
        return NodeId.None;
    }

    /// <summary>What the viewer regards, its effects running.</summary>
    public CameraView ViewAt(float time) => Compute(ActiveCameraAt(time), time, true);

    /// <summary>
    /// What setting a key at this time would record, the motion alone,
    /// without any effect running underneath.
    /// </summary>
    public CameraView RestViewAt(float time) => Compute(CameraNode, time, false);

    private CameraView Compute(NodeId camera, float time, bool effects)
    {
        // With no usable camera the view frames the whole canvas.
        if (camera.IsNone || !IsNodeOn(camera) || StateOf(camera) is not { } state)
            return CameraView.FullSheet(Canvas.Width, Canvas.Height);

        var settings = state.Settings;
        var (cx, cy, zoom, rotation, shake) = CameraMath.PoseAt(
            state.Keys, time, Canvas.Width / 2f, Canvas.Height / 2f);
        // This is the same zoom range that SetCameraKey enforces. It also keeps the division by
        // zoom below away from zero.
        zoom = Math.Clamp(zoom, 0.05f, 20f);
        if (effects)
        {
            if (!settings.FollowTarget.IsNone && settings.FollowAmount > 0f &&
                Graph.IsAlive(settings.FollowTarget))
            {
                var (ox, oy) = FollowOffset(settings, time);
                cx += ox; cy += oy;
            }
            if (settings.ShakeOn && settings.ShakeAmount > 0f && shake > 0f)
            {
                var (px, py, pr) = CameraMath.Shake(
                    time / AuthorFps, settings.ShakeSpeed, settings.ShakeSeed);
                // Positional shake is divided by zoom, so zooming in to 2 halves the sway in sheet
                // units. Rotation shake is not scaled by zoom.
                var sway = shake / zoom;
                cx += px * settings.ShakeAmount * sway;
                cy += py * settings.ShakeAmount * sway;
                rotation += pr * settings.ShakeRotation * shake;
            }
        }
        return new CameraView(
            cx, cy, zoom, rotation, settings.OutputWidth, settings.OutputHeight);
    }

    /// <summary>Where the camera leans by.</summary>
    private (float X, float Y) FollowOffset(CameraSettings s, float time)
    {
        // The offset is measured from where the target stands at frame 0, so a target that has not
        // moved adds nothing.
        var (tx, ty) = PositionOf(s.FollowTarget, 0);
        var x = 0f;
        var y = 0f;
        // With no lag, one sample is taken at the current time. Otherwise four samples are spaced
        // evenly back over the lag and averaged. Lag 6 at time 10 samples 10, 8, 6 and 4.
        var samples = s.FollowLag == 0 ? 1 : 4;
        for (var i = 0; i < samples; i++)
        {
            var at = samples == 1 ? time : time - s.FollowLag * (i / (float)(samples - 1));
            // Samples that would fall before frame 0 are held at frame 0.
            var (px, py) = PositionOf(s.FollowTarget, Math.Max(0, at));
            x += px;
            y += py;
        }
        // For example, an average 40 to the right of the start with FollowAmount 0.5 leans the
        // camera 20.
        return ((x / samples - tx) * s.FollowAmount, (y / samples - ty) * s.FollowAmount);
    }

    /// <summary>Where a followed node stands, its motion given.</summary>
    private (float X, float Y) PositionOf(NodeId target, float time)
    {
        // A node with an owning layer follows that layer; otherwise a controller's offset is used,
        // and anything else stays put.
        if (OwnerLayerOf(target) is { } layer) return layer.TotalOffsetAt(time);
        return IsController(target) ? ControllerOffsetAt(target, time) : (0, 0);
    }

    /// <summary>A project with no camera gains one, already wired and cutting in.</summary>
    public NodeId EnsureCamera() => HasCamera ? CameraNode : AddCamera();

    /// <summary>A camera joins the node graph and the bank, cutting in.</summary>
    /// <remarks>
    /// The add, the camera that eats the frame, and the bank that gives that
    /// frame meaning all land as one step: undone together they leave together.
    /// </remarks>
    public NodeId AddCamera()
    {
        // Every record made until this scope ends becomes a single undo step.
        using var step = History.Group();
        var camera = Graph.Add(NodeKind.Camera, "");
        History.Record(new NodeLifeStep(this, camera, null, added: true));

        // The camera takes the place the display held: between it and whatever
        // that eats the frame, wherever that is, it adds a framing and no more.
        Span<NodeId> feeding = stackalloc NodeId[1];
        // Whatever fed the display on input 0 now feeds the camera instead. When nothing fed it,
        // the composite node is used.
        var composite = Graph.InputsOf(DisplayNode, 0, feeding) > 0
            ? feeding[0] : CompositeNode;
        DisconnectNodes(composite, 0, DisplayNode, 0);
        ConnectNodes(composite, 0, camera, 0);
        ConnectNodes(camera, 0, DisplayNode, 0);

        // Its framing keeps the output size the cameras already have, or the canvas.
        var (width, height) = HasCamera ? OutputSizeOfFirst() : (Canvas.Width, Canvas.Height);

        var bank = _bank with { Entries = [.. _bank.Entries, new CameraEntry(camera,
            new CameraState(CameraSettings.Default(width, height), []))] };
        WriteBank(bank);
        // The new camera becomes the one being edited.
        _editingCamera = camera;
        MakeRoomForCamera(camera);
        return camera;
    }

    private (int Width, int Height) OutputSizeOfFirst()
    {
        var settings = StateOf(FirstAlive())!.Settings;
        return (settings.OutputWidth, settings.OutputHeight);
    }

    /// <summary>
    /// Removes the camera being edited; without one it removes nothing and says so.
    /// </summary>
    public bool RemoveCamera() => RemoveCamera(CameraNode);

    /// <summary>
    /// Removes this camera, and what fed it is wired again to what it fed.
    /// Nothing the frame showed gains a frame of its own: the camera passes it on.
    /// </summary>
    /// <remarks>
    /// The camera's place, its inputs and outputs, and the bank that gave the
    /// frame its meaning all land as one step: undone together the camera is
    /// back where it stood, wired to what fed it.
    /// </remarks>
    public bool RemoveCamera(NodeId camera)
    {
        // These checks come before the history group opens, so a refused removal records nothing.
        if (camera.IsNone || !Graph.IsAlive(camera) || EntryOf(camera) < 0) return false;
        using var step = History.Group();

        Span<NodeId> feeding = stackalloc NodeId[1];
        Span<NodeId> shown = stackalloc NodeId[1];
        // Both neighbours are read while the camera is still wired. The composite and display
        // nodes stand in when a side is empty.
        var composite = Graph.InputsOf(camera, 0, feeding) > 0 ? feeding[0] : CompositeNode;
        var display = Graph.OutputsOf(camera, shown) > 0 ? shown[0] : DisplayNode;

        // The camera's cuts leave with it, so playback falls back to earlier cuts or to the first
        // camera.
        var entries = _bank.Entries.Where(e => e.Node != camera).ToArray();
        var cuts = _bank.Cuts.Where(c => c.Camera != camera).ToArray();
        WriteBank(new CameraBank(entries, cuts));

        if (_editingCamera == camera) _editingCamera = NodeId.None;
        // The snapshot lets undo bring the node back as it stood.
        Graph.Remove(camera, out var snapshot);
        History.Record(new NodeLifeStep(this, camera, snapshot, added: false));
        ConnectNodes(composite, 0, display, 0);
        // When the last camera goes, the display moves back one column, reversing
        // MakeRoomForCamera.
        if (!HasCamera && Graph.IsPlaced(DisplayNode))
            Graph.SetPosition(DisplayNode,
                Graph.PositionOf(DisplayNode).Item1 - (NodeLayout.NodeWidth + NodeLayout.ColumnGap),
                Graph.PositionOf(DisplayNode).Item2);
        return true;
    }

    /// <summary>Adopts the camera bank a read handed over.</summary>
    internal void AdoptCameras(CameraBank bank)
    {
        // Adopting records no history step and raises no Changed.
        _bank = bank;
        _editingCamera = NodeId.None;
    }

    internal CameraBank Bank => _bank;

    /// <summary>A camera sits to the left of what it frames.</summary>
    private void MakeRoomForCamera(NodeId camera)
    {
        // An unplaced display leaves the camera unplaced too.
        if (!Graph.IsPlaced(DisplayNode)) return;
        var (x, y) = Graph.PositionOf(DisplayNode);
        Graph.SetPosition(camera, x, y);
        // The camera takes the display's spot and the display shifts one column right.
        Graph.SetPosition(DisplayNode, x + NodeLayout.NodeWidth + NodeLayout.ColumnGap, y);
    }

    /// <summary>Puts a camera to work from a moment, replacing any already there.</summary>
    public bool SetCameraCut(int frame, NodeId camera)
    {
        // A cut needs a non-negative frame and a live camera that is in the bank.
        if (frame < 0 || EntryOf(camera) < 0 || !Graph.IsAlive(camera)) return false;
        // There is at most one cut per frame; one already at this frame is replaced.
        var cuts = new List<CameraCut>(_bank.Cuts.Where(c => c.Frame != frame));
        cuts.Add(new CameraCut(frame, camera));
        // Keeping the cuts sorted is what ActiveCameraAt's backward scan relies on.
        WriteBank(_bank with { Cuts = SortedCuts(cuts) });
        return true;
    }

    /// <summary>Removes the camera running from a moment, if any runs there.</summary>
    public bool RemoveCameraCut(int frame)
    {
        if (!_bank.Cuts.Any(c => c.Frame == frame)) return false;
        WriteBank(_bank with { Cuts = [.. _bank.Cuts.Where(c => c.Frame != frame)] });
        return true;
    }

    /// <summary>
    /// Carries the cut held at a moment to another one, replacing any held
    /// there.
    /// </summary>
    public bool MoveCameraCut(int from, int to)
    {
        var cut = _bank.Cuts.FirstOrDefault(c => c.Frame == from);
        if (cut is null || from == to || to < 0) return false;
        // A cut already at the destination is dropped, so the moved cut overwrites it.
        var cuts = new List<CameraCut>(_bank.Cuts.Where(c => c.Frame != from && c.Frame != to));
        cuts.Add(cut with { Frame = to });
        WriteBank(_bank with { Cuts = SortedCuts(cuts) });
        return true;
    }

    /// <summary>The cut filed at a moment exactly, null when none is.</summary>
    public CameraCut? CutAt(int frame) => _bank.Cuts.FirstOrDefault(c => c.Frame == frame);

    private static CameraCut[] SortedCuts(IEnumerable<CameraCut> cuts) =>
        [.. cuts.OrderBy(c => c.Frame)];

    /// <summary>What this camera is set to run.</summary>
    public void SetCameraSettings(CameraSettings settings)
    {
        var current = CameraData;
        if (current is null) return;
        var clean = settings.Sanitized();
        // Settings that come out identical after sanitising write nothing and leave no undo step.
        if (clean == current.Settings) return;

        // A change of output size is copied to every camera in the bank.
        var sizeChanged = clean.OutputWidth != current.Settings.OutputWidth
                       || clean.OutputHeight != current.Settings.OutputHeight;
        var editing = CameraNode;
        WriteBank(_bank with
        {
            Entries = [.. _bank.Entries.Select(e =>
            {
                if (e.Node == editing)
                    return e with { State = e.State with { Settings = clean } };
                // Every camera takes the same output size: one rectangle cuts it all.
                return sizeChanged
                    ? e with { State = e.State with { Settings = e.State.Settings with
                        { OutputWidth = clean.OutputWidth, OutputHeight = clean.OutputHeight } } }
                    : e;
            })],
        });
    }

    /// <summary>What this camera holds at a moment, built from what it resolves to there.</summary>
    public CameraKey KeyFromPose(int frame)
    {
        // The rest view leaves out follow and shake, so effects are never baked into a key.
        var view = RestViewAt(frame);
        // An existing key keeps its shake, easing and curves. A new key eases in and out, and
        // takes its shake from the resolved pose.
        var existing = FindKey(frame);
        var (focusM, yawDeg) = CameraData is { } d
            ? CameraMath.FocusAt(d.Keys, frame) : (0f, 0f);
        var depth = CameraData is { } de ? CameraMath.DepthAt(de.Keys, frame) : 0f;
        var (orbitX, orbitY) = CameraData is { } dd ? CameraMath.OrbitAt(dd.Keys, frame) : (0f, 0f);
        return new CameraKey(frame, view.CenterX, view.CenterY, view.Zoom, view.Rotation,
            existing?.Shake ?? PoseShakeAt(frame), existing?.Easing ?? Easing.EaseInOut,
            existing?.CustomCurve, existing?.ZoomCurve, existing?.RotationCurve,
            focusM, yawDeg, depth, existing?.ZCurve, orbitX, orbitY);
    }

    private float PoseShakeAt(int frame)
    {
        var state = CameraData;
        // With no camera data, shake defaults to full strength.
        if (state is null) return 1f;
        // The centre passed in is irrelevant here, since only shake is read.
        var (_, _, _, _, shake) = CameraMath.PoseAt(state.Keys, frame, 0, 0);
        return shake;
    }

    private CameraKey? FindKey(int frame)
    {
        var state = CameraData;
        if (state is null) return null;
        foreach (var candidate in state.Keys)
        {
            if (candidate.Frame == frame) return candidate;
        }
        return null;
    }

    /// <summary>The key held at a moment exactly, null when only the resolved motion is there.</summary>
    public CameraKey? CameraKeyAt(int frame) => FindKey(frame);

    /// <summary>Writes the key as given, replacing any key already at its moment.</summary>
    public void SetCameraKey(CameraKey key)
    {
        var state = CameraData;
        if (state is null || key.Frame < 0) return;
        key = key with
        {
            X = Math.Clamp(key.X, -32768f, 32768f),
            Y = Math.Clamp(key.Y, -32768f, 32768f),
            Zoom = Math.Clamp(key.Zoom, 0.05f, 20f),
            Rotation = Math.Clamp(key.Rotation, -3600f, 3600f),
            Shake = Math.Clamp(key.Shake, 0f, 1f),
            Z = CameraDepth.CleanZ(key.Z),
            Yaw = CameraDepth.CleanYaw(key.Yaw),
            Pitch = CameraDepth.CleanPitch(key.Pitch),
        };
        var keys = state.Keys;
        // A first key placed after frame 0 is preceded by a frame-0 key holding the current pose.
        // This way the frames before it keep what they showed.
        if (keys.Length == 0 && key.Frame > 0)
            keys = CameraMath.With(keys, KeyFromPose(0));
        SetCameraData(state with { Keys = CameraMath.With(keys, key) });
    }

    /// <summary>Removes the key at a moment, the camera holds wherever it now finds itself.</summary>
    public bool RemoveCameraKey(int frame)
    {
        var state = CameraData;
        if (state is null || FindKey(frame) is null) return false;
        SetCameraData(state with { Keys = CameraMath.Without(state.Keys, frame) });
        return true;
    }

    /// <summary>Carries the key held at a moment to another one, replacing any held there.</summary>
    public bool MoveCameraKey(int from, int to)
    {
        var state = CameraData;
        if (state is null || from == to || to < 0) return false;
        if (FindKey(from) is not { } key) return false;
        // The key is removed before being re-added, so any key already at the destination is
        // replaced.
        var rest = CameraMath.Without(state.Keys, from);
        SetCameraData(state with { Keys = CameraMath.With(rest, key with { Frame = to }) });
        return true;
    }

    /// <summary>Sweeps every key away: the camera holds one pose at every moment.</summary>
    public void ClearCameraKeys()
    {
        if (CameraData is { Keys.Length: > 0 } state)
            SetCameraData(state with { Keys = [] });
    }

    /// <summary>Shapes the key at a moment's half into it; a key without one is unchanged.</summary>
    public void SetCameraEasing(int frame, Easing easing) =>
        SetCameraCurve(frame, EaseCurve.FromLegacy(easing));

    /// <summary>Sets the shape of the key at a moment, family and intensity.</summary>
    public void SetCameraCurve(int frame, EaseCurve curve)
    {
        // An unchanged curve writes nothing.
        if (FindKey(frame) is { } key && key.Curve != curve)
            SetCameraKey(key.WithCurve(curve));
    }

    /// <summary>Shapes one channel's half, the rest keep their own.</summary>
    public void SetCameraChannelCurve(int frame, CameraChannel channel, EaseCurve curve)
    {
        if (FindKey(frame) is { } key && key.CurveOf(channel) != curve)
            SetCameraKey(key.WithChannelCurve(channel, curve));
    }

    private void ShiftCamera(FrameShift shift)
    {
        if (_bank.Entries.Length == 0) return;
        // Keys of every camera shift, not only the one being edited.
        CameraEntry[] entries = [.. _bank.Entries.Select(e => e with
        {
            State = e.State with { Keys = CameraMath.Shifted(e.State.Keys, shift) },
        })];
        // Cuts mapped before frame 0 are dropped.
        CameraCut[] cuts = [..
            from cut in _bank.Cuts
            let moved = shift.Map(cut.Frame)
            where moved >= 0
            select cut with { Frame = moved }];
        WriteBank(new CameraBank(entries, cuts));
    }

    private void SetCameraData(CameraState next)
    {
        var editing = CameraNode;
        if (editing.IsNone) return;
        WriteBank(_bank with
        {
            Entries = [.. _bank.Entries.Select(e =>
                e.Node == editing ? e with { State = next } : e)],
        });
    }

    /// <summary>
    /// Every bank change is recorded and raises Changed. Inside a group these records merge into
    /// one undo step.
    /// </summary>
    private void WriteBank(CameraBank next)
    {
        var before = _bank;
        _bank = next;
        History.Record(new CameraStep(this, before, next));
        Changed?.Invoke();
    }

    /// <summary>
    /// Writes the motion of a camera move over a range of frames, keeping
    /// where the move starts when it starts not from rest.
    /// </summary>
    public bool ApplyCameraMove(CameraMove move, int frame, int frames)
    {
        var current = CameraData;
        if (current is null || frame < 0 || frames < 1) return false;
        // The move starts from the pose the camera resolves to at this frame.
        var (start, end) = CameraMoves.Build(move, KeyFromPose(frame), frames,
            current.Settings.OutputWidth, current.Settings.OutputHeight,
            current.Settings.Focal);
        using var step = History.Group();
        // The frame count grows so the end key falls inside the animation.
        if (end.Frame >= FrameCount) SetFrameCount(end.Frame + 1);
        // This loops over the keys captured before any removal. Keys strictly between start and
        // end go, while keys at start and end are overwritten below.
        foreach (var existing in current.Keys)
        {
            if (existing.Frame > start.Frame && existing.Frame < end.Frame)
                RemoveCameraKey(existing.Frame);
        }
        // Settings are re-read here because the removals above have rewritten the bank.
        if (move == CameraMove.Impact && CameraData is { Settings.ShakeOn: false } held)
            SetCameraSettings(held.Settings with { ShakeOn = true });
        if (CameraMoves.NeedsDepth(move)
            && CameraData is { Settings.DepthOn: false } aimed)
            SetCameraSettings(aimed.Settings with { DepthOn = true });
        // The start is written first, so on an empty camera the frame-0 key is taken before any
        // move key exists.
        SetCameraKey(start);
        SetCameraKey(end);
        return true;
    }

    /// <summary>The character links the project holds.</summary>
    public IReadOnlyList<CharacterLink> CharacterLinks => _characterLinks;

    /// <summary>The links that still reach a group in the graph.</summary>
    public IEnumerable<CharacterLink> LiveCharacterLinks =>
        _characterLinks.Where(l => Graph.IsAlive(l.Group));

    internal void AdoptCharacterLinks(IEnumerable<CharacterLink> links) =>
        _characterLinks = [.. links];

    /// <summary>Whether the file a link names is still what the link copied.</summary>
    public static CharacterLinkState StateOf(CharacterLink link)
    {
        // Only length and timestamp are compared; the file's contents are not read.
        if (!File.Exists(link.Origin.Path)) return CharacterLinkState.Missing;
        var now = CharacterOrigin.Of(link.Origin.Path);
        return now.Length == link.Origin.Length && now.Ticks == link.Origin.Ticks
            ? CharacterLinkState.Current : CharacterLinkState.Changed;
    }

    /// <summary>Writes a relative origin against the project's directory.</summary>
    internal void ResolveCharacterPaths(string folder) =>
        _characterLinks = [.. _characterLinks.Select(l => l with
        {
            Origin = l.Origin with
            { Path = System.IO.Path.GetFullPath(l.Origin.Path, folder) },
        })];
}
