/*
 * Keeps each layer's deformer node wired between the layer and whatever its output feeds, and
 * projects layers through the active depth camera. ReconcileDeformer inserts a deformer when a
 * layer gains a rig and dissolves it when the rig goes, rewiring cables and shifting placed nodes
 * so the graph stays laid out. Depth methods start from TryDepthAt, then place standing layers
 * with PlaceInDepth and wall or floor layers with PlaneInDepth, both anchored at cached feet.
 * Controller depth offsets are summed up the input chain. The rest covers focus and defocus, the
 * camera-edge check, and a layer's drawing library.
 */
using System.Numerics;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

public sealed partial class AnimationProject
{
    /// <summary>
    /// A layer's own node resolves directly. Any other id resolves through _deformerOwners, but
    /// only while it is alive and its owner still names this exact id as its deformer, so an entry
    /// left behind for that index matches nothing.
    /// </summary>
    public Layer? OwnerLayerOf(NodeId id)
    {
        Layer? layer = FindLayer(id);
        if (layer is not null)
            return layer;
        if (!Graph.IsAlive(id) || !_deformerOwners.TryGetValue(id.Index, out Layer? owner) || owner.DeformerNode != id)
            return null;
        return owner;
    }

    /// <summary>
    /// Downstream cables leave from this node: the deformer once one is inserted, the layer's own
    /// node otherwise.
    /// </summary>
    internal NodeId OutputNodeOf(Layer layer)
        => layer.DeformerNode.IsNone ? layer.Node : layer.DeformerNode;

    public void ReconcileDeformers()
    {
        // Iterates a copy, so StructureChanged handlers raised during reconciliation may change
        // _layers without breaking the loop.
        foreach (Layer layer in _layers.ToArray())
            ReconcileDeformer(layer);
    }

    internal void ReconcileDeformer(Layer layer)
    {
        // Nothing is rewired while order sync is suspended, or for a layer whose node is dead or
        // which has left the project.
        if (OrderSyncSuspended || !Graph.IsAlive(layer.Node) || !_layers.Contains(layer))
            return;
        NodeId deformer = layer.DeformerNode;
        // An id that is set but no longer alive counts as absent, so a rigged layer whose deformer
        // was removed gets a new one.
        bool present = !deformer.IsNone && Graph.IsAlive(deformer);
        if (layer.HasRig && !present)
        {
            InsertDeformer(layer);
            return;
        }
        // A rigless layer with no deformer, or a rigged one that has one, needs no change.
        if (!layer.HasRig && present)
            DissolveDeformer(layer);
    }

    /// <summary>
    /// Records the link both ways; OwnerLayerOf needs the map entry and the layer's DeformerNode to
    /// agree.
    /// </summary>
    internal void AdoptDeformer(Layer layer, NodeId node)
    {
        layer.DeformerNode = node;
        _deformerOwners[node.Index] = layer;
    }

    private void InsertDeformer(Layer layer)
    {
        NodeId node = layer.Node;
        // The cables are listed before the layer-to-deformer cable exists, so that new cable is
        // never rewired onto the deformer itself.
        var cables = CablesFrom(node);
        NodeId deformer = Graph.Add(NodeKind.Deformer, "", 0u, -1);
        AdoptDeformer(layer, deformer);
        // The deformer takes the layer node's parent so both sit in the same group.
        NodeId parent = Graph.ParentOf(node);
        if (!parent.IsNone)
            Graph.SetParent(deformer, parent);
        // Each cable moves to the deformer at its old order among the target port's inputs, so the
        // target's stacking is unchanged.
        foreach ((Edge edge, int order) in cables)
        {
            Graph.Disconnect(node, 0, edge.To, edge.ToPort);
            Graph.TryConnect(deformer, 0, edge.To, edge.ToPort, order);
        }
        // Connected last, after the old cables have left the layer's output.
        Graph.TryConnect(node, 0, deformer, 0, -1);
        // An unplaced layer node leaves the deformer unplaced as well.
        if (Graph.IsPlaced(node))
            PlaceBeside(node, deformer);
        StructureChanged?.Invoke();
    }

    /// <summary>The cables leaving <paramref name="node"/>'s output, each with its place among the cables of the port it
    /// enters; a list taken up front, so the caller may rewire them as it walks it.</summary>
    private List<(Edge Edge, int Order)> CablesFrom(NodeId node)
    {
        // Only output port 0 is collected; cables from any other port stay where they are.
        var cables = new List<(Edge Edge, int Order)>();
        foreach (Edge edge in Graph.Edges)
        {
            if (edge.From == node && edge.FromPort == 0)
                cables.Add((edge, PositionOfCable(edge)));
        }
        return cables;
    }

    /// <summary>
    /// Undoes InsertDeformer: cables go back onto the layer node at their old order, the link is
    /// cleared both ways, and the deformer is removed.
    /// </summary>
    private void DissolveDeformer(Layer layer)
    {
        NodeId deformer = layer.DeformerNode;
        foreach ((Edge edge, int order) in CablesFrom(deformer))
        {
            Graph.Disconnect(deformer, 0, edge.To, edge.ToPort);
            Graph.TryConnect(layer.Node, 0, edge.To, edge.ToPort, order);
        }
        _deformerOwners.Remove(deformer.Index);
        // Cleared before Graph.Remove, so no lookup in between finds a layer pointing at a removed
        // node.
        layer.DeformerNode = NodeId.None;
        Graph.Remove(deformer, out _);
        // Pulls downstream nodes back one column; ShiftDownstream shortens the move if there is
        // less room than that.
        ShiftDownstream(layer.Node, NodeId.None, -(NodeLayout.NodeWidth + NodeLayout.ColumnGap));
        StructureChanged?.Invoke();
    }

    private void PlaceBeside(NodeId layerNode, NodeId deformer)
    {
        (float x, float y) = Graph.PositionOf(layerNode);
        // One column: a node's width plus the gap.
        float step = NodeLayout.NodeWidth + NodeLayout.ColumnGap;
        // The deformer is already wired downstream of the layer, so it is excluded here and then
        // set exactly one column right of the layer, at the same height.
        ShiftDownstream(layerNode, deformer, step);
        Graph.SetPosition(deformer, x + step, y, true);
    }

    /// <summary>
    /// Moves every placed node downstream of <paramref name="source"/> sideways; a move to the left stops before
    /// the moved nodes would run into the others.
    /// </summary>
    private void ShiftDownstream(NodeId source, NodeId except, float dx)
    {
        // The buffer is sized to the node count and only the first count entries are read.
        NodeId[] nodes = new NodeId[Graph.NodeCount];
        int count = Graph.CopyNodes(nodes);
        List<NodeId> moved = new List<NodeId>();
        // fixedRight tracks the right edge of the nodes that stay put, the source included;
        // movedLeft tracks the left edge of those that move.
        float fixedRight = float.MinValue;
        float movedLeft = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            // Unplaced nodes neither move nor limit the move.
            if (nodes[i] == except || !Graph.IsPlaced(nodes[i]))
                continue;
            float x = Graph.PositionOf(nodes[i]).Item1;
            if (nodes[i] != source && Graph.Reaches(source, nodes[i]))
            {
                moved.Add(nodes[i]);
                movedLeft = MathF.Min(movedLeft, x);
            }
            else
            {
                fixedRight = MathF.Max(fixedRight, x + NodeLayout.NodeWidth);
            }
        }
        if (moved.Count == 0)
            return;
        // Only a move to the left is limited. For example, if the moved nodes start at 600, the
        // fixed ones end at 400 and the gap were 40, the room is 160, so a shift of -200 becomes
        // -160; with no room the shift is zero.
        if (dx < 0f)
            dx = -MathF.Min(-dx, MathF.Max(0f, movedLeft - fixedRight - NodeLayout.ColumnGap));
        if (dx == 0f)
            return;
        foreach (NodeId node in moved)
        {
            (float x, float y) = Graph.PositionOf(node);
            Graph.SetPosition(node, x + dx, y, true);
        }
    }

    private bool RemoveDeformerNode(NodeId id)
    {
        // OwnerLayerOf also answers for a layer's own node, so in that case the rig of that layer
        // is cleared too; any other id returns false.
        Layer? owner = OwnerLayerOf(id);
        if (owner is null)
            return false;
        owner.SetRig(null);
        return true;
    }

    /// <summary>
    /// Bypass is the node's Disabled flag; a disabled controller also drops out of the depth chain
    /// through OwnZ.
    /// </summary>
    public void SetDeformerBypass(NodeId id, bool bypass)
        => SetNodeFlag(id, NodeFlags.Disabled, bypass);

    public bool UsesDepth
    {
        get
        {
            foreach (CameraEntry entry in _bank.Entries)
            {
                // Only a live camera node that is switched on and has depth enabled counts.
                if (entry.State.Settings.DepthOn && Graph.IsAlive(entry.Node) && IsNodeOn(entry.Node))
                    return true;
            }
            return false;
        }
    }

    public bool TryDepthAt(float time, out DepthView view)
    {
        view = default;
        NodeId camera = ActiveCameraAt(time);
        // Fails when no camera is active at this time, or when the active one has no depth
        // settings on.
        if (camera.IsNone || this.StateOf(camera) is not { Settings.DepthOn: true } state)
            return false;
        CameraView cameraView = ViewAt(time);
        // Without a set reference point, depth is measured about the canvas centre.
        Vector2 reference = state.Settings.DepthReference ?? new Vector2(Canvas.Width / 2f, Canvas.Height / 2f);
        (float yaw, float pitch) = CameraMath.OrbitAt(state.Keys, time);
        view = new DepthView(new Vector2(cameraView.CenterX, cameraView.CenterY), reference, state.Settings.Focal,
            CameraMath.DepthAt(state.Keys, time), yaw, pitch, state.Settings.OrbitPivotZ, state.Settings.OrbitSort,
            MathF.Max(Canvas.Width, 1f) / 115.47f);
        return true;
    }

    /// <summary>Whether the layer lies on a plane in depth (a wall or the floor) and is seen from the side when the camera
    /// orbits, rather than standing up to face the camera.</summary>
    public static bool IsPlaneIn(Layer layer) => layer.DepthPlane is DepthPlane.Wall or DepthPlane.Floor;

    /// <summary>
    /// A plane layer's projection through the camera: the map from the sheet (where <paramref name="placed"/> puts the
    /// layer) to the image, laid on the layer's wall or floor through its feet at its distance. <paramref name="home"/>
    /// is the feet on the sheet and that distance, which <see cref="OrbitSortOf"/> sorts by.
    /// </summary>
    internal PlaneMatrix PlaneInDepth(in DepthView view, Layer layer, in Matrix3x2 placed, float time, out Vector3 home)
    {
        // The plane passes through the layer's feet at its distance, so the layer meets its wall
        // or floor where it stands.
        float z = DistanceAt(layer, time);
        Vector2 feet = OrbitAnchorOf(layer, in placed, time);
        home = new Vector3(feet, z);
        return DepthPlanes.MatrixOf(in view, layer.DepthPlane, feet, z, layer.KeepSize, out _);
    }

    /// <summary>
    /// A standing layer's place in depth: the matrix that follows its own placement, scaling it by its distance and, with
    /// the camera turned, carrying it round the orbit about its feet (found through <paramref name="placed"/>, which is
    /// only read then). <paramref name="behind"/> says the layer is at or behind the eye and is not drawn.
    /// <paramref name="home"/> is the feet on the sheet and the distance, which <see cref="OrbitSortOf"/> sorts by.
    /// </summary>
    internal Matrix3x2 PlaceInDepth(in DepthView view, Layer layer, in Matrix3x2 placed, float time, out bool behind,
        out Vector3 home)
    {
        float z = DistanceAt(layer, time);
        // Without an orbit, placed is never read; callers then pass identity, and home uses the
        // view reference rather than the layer's feet.
        if (!view.HasOrbit)
        {
            home = new Vector3(view.Reference, z);
            behind = view.IsBehind(z);
            return view.MatrixOf(z, layer.KeepSize);
        }
        Vector2 feet = OrbitAnchorOf(layer, in placed, time);
        home = new Vector3(feet, z);
        return view.MatrixAt(feet, z, layer.KeepSize, out behind, out _);
    }

    /// <summary>
    /// How far the orbit moves a layer in the drawing order: the depth its feet lose (or gain) going round the orbit, so
    /// what turns away from the eye is drawn earlier and what turns towards it later. Zero without an orbit, or when the
    /// camera keeps the stacking (<see cref="DepthView.SortByOrbit"/> off).
    /// </summary>
    internal float OrbitSortOf(in DepthView view, Layer layer, Vector3 home)
    {
        // With an orbit, the feet are projected around it and the sort is the depth they lose: a
        // home depth of 100 ending at 80 gives 20.
        if (!view.HasOrbit || !view.SortByOrbit)
            return 0f;
        view.MatrixAt(new Vector2(home.X, home.Y), home.Z, layer.KeepSize, out _, out float finalZ);
        return home.Z - finalZ;
    }

    /// <summary>Whether the layers are sorted by the orbit at <paramref name="time"/>: a depth camera turned, and sorting.</summary>
    private bool OrbitSortsAt(float time) => TryDepthAt(time, out DepthView view) && view.HasOrbit && view.SortByOrbit;

    /// <summary>The layer's <see cref="OrbitSortOf"/> at <paramref name="time"/>, its feet found through its whole transform.</summary>
    private float OrbitSortAt(Layer layer, float time)
    {
        // Evaluates the camera afresh, so calling this per layer repeats TryDepthAt for each one.
        if (!TryDepthAt(time, out DepthView view))
            return 0f;
        Matrix3x2 total = layer.TotalTransformAt(time);
        return OrbitSortOf(in view, layer, new Vector3(OrbitAnchorOf(layer, in total, time), DistanceAt(layer, time)));
    }

    /// <summary>
    /// Where the layer stands on the sheet: the bottom centre of everything it draws over all its frames, carried by
    /// <paramref name="placed"/>. Measured once per layer until the project changes, so a layer's feet do not jump with
    /// each drawing; the canvas centre while it draws nothing.
    /// </summary>
    internal Vector2 OrbitAnchorOf(Layer layer, in Matrix3x2 placed, float time)
    {
        // Two caches keyed by the node index: _floorBoxes holds the layer's box and _orbitAnchors
        // its feet in its own coordinates. Only the transform by placed is done on every call.
        Vector2 feet = _orbitAnchors.GetOrAdd(layer.Node.Index, _ =>
            _floorBoxes.GetOrAdd(layer.Node.Index, _ => FloorBoxOf(layer)) is { } box
                ? new Vector2(box.CenterX, box.Bottom)
                : CanvasCenter);
        return Vector2.Transform(feet, placed);
    }

    /// <summary>The union of the layer's drawings over all its frames, in its own coordinates; null when it draws nothing.</summary>
    private static Box? FloorBoxOf(Layer layer)
    {
        Box? box = null;
        // Frames whose cel has no box add nothing to the union.
        foreach (int frame in layer.CelFrames)
        {
            if (CelBox(layer, frame) is { } cel)
                box = Join(box, cel);
        }
        return box;
    }

    /// <summary>Hands a pad the camera's turn, as a fraction of a whole turn, which a pad that follows the camera adds to its
    /// own; one function shared by every pad.</summary>
    private void LinkPadToCamera(PosePad pad)
        => pad.CameraTurn = _yawTurns ??= time => TryDepthAt(time, out DepthView view) ? view.Yaw / 360f : 0f;

    /// <summary>
    /// The layer's base distance, plus its animated offset, plus the offsets of the controllers
    /// feeding it.
    /// </summary>
    public float DistanceAt(Layer layer, float time)
        => layer.Distance + layer.ZOffsetAt(time) + ChainZ(layer.Node, time);

    /// <summary>
    /// A controller's own offset plus those of the controllers above it in the chain.
    /// </summary>
    public float ControllerDistanceAt(NodeId controller, float time)
        => OwnZ(controller, time) + ChainZ(controller, time);

    public Matrix3x2 DepthMatrixOf(Layer layer, float time, float? layerTime = null)
    {
        if (!TryDepthAt(time, out DepthView view))
            return Matrix3x2.Identity;
        // time chooses the camera pose; layerTime, when given, is the time at which the layer
        // itself is evaluated.
        float at = layerTime ?? time;
        if (IsPlaneIn(layer))
        {
            Matrix3x2 total = layer.TotalTransformAt(at);
            // A plane layer's PlaneMatrix is collapsed into a Matrix3x2 by Tangent at the layer's
            // feet.
            return PlaneInDepth(in view, layer, in total, at, out _).Tangent(FeetAt(layer, at));
        }
        // The layer's transform is only needed to find its feet around an orbit; otherwise
        // identity is passed and ignored.
        Matrix3x2 placed = view.HasOrbit ? layer.TotalTransformAt(at) : Matrix3x2.Identity;
        return PlaceInDepth(in view, layer, in placed, at, out _, out _);
    }

    public PlaneMatrix DepthPlaneOf(Layer layer, float time, float? layerTime = null)
    {
        // With no depth camera the result is the identity for every layer.
        if (!TryDepthAt(time, out DepthView view))
        {
            Matrix3x2 identity = Matrix3x2.Identity;
            return PlaneMatrix.Of(in identity);
        }
        float at = layerTime ?? time;
        if (!IsPlaneIn(layer))
        {
            // Standing layers wrap the same affine matrix DepthMatrixOf gives.
            Matrix3x2 matrix = DepthMatrixOf(layer, time, layerTime);
            return PlaneMatrix.Of(in matrix);
        }
        Matrix3x2 total = layer.TotalTransformAt(at);
        return PlaneInDepth(in view, layer, in total, at, out _);
    }

    private Vector2 FeetAt(Layer layer, float time)
    {
        Matrix3x2 total = layer.TotalTransformAt(time);
        return OrbitAnchorOf(layer, in total, time);
    }

    public bool IsBehindCamera(Layer layer, float time, float? layerTime = null)
    {
        // Plane layers are never reported behind the camera, and without depth no layer is.
        if (!TryDepthAt(time, out DepthView view) || IsPlaneIn(layer))
            return false;
        float at = layerTime ?? time;
        Matrix3x2 placed = view.HasOrbit ? layer.TotalTransformAt(at) : Matrix3x2.Identity;
        PlaceInDepth(in view, layer, in placed, at, out bool behind, out _);
        return behind;
    }

    public void SetCameraOrbit(int frame, float yaw, float pitch)
    {
        if (CameraData is null)
            return;
        // The key starts from the pose at this frame, so only yaw and pitch change.
        SetCameraKey(KeyFromPose(frame) with { Yaw = yaw, Pitch = pitch });
    }

    public Matrix3x2 ControllerDepthMatrix(NodeId controller, float time)
    {
        if (!TryDepthAt(time, out DepthView view))
            return Matrix3x2.Identity;
        // Starts from the controller's chain depth; the first layer driven by this controller then
        // adds its own base distance.
        float distance = ControllerDistanceAt(controller, time);
        foreach (Layer layer in _layers)
        {
            if (ControllerOf(layer) != controller)
                continue;
            distance += layer.Distance;
            // Without an orbit only that distance matters, so the search stops after the first
            // such layer.
            if (!view.HasOrbit)
                break;
            Matrix3x2 total = layer.TotalTransformAt(time);
            // With an orbit, the matrix turns about that layer's feet, keeping size.
            return view.MatrixAt(OrbitAnchorOf(layer, in total, time), distance, true, out _, out _);
        }
        // Also reached when no layer is driven by this controller; then only the controller's
        // depth is used.
        return view.MatrixOf(distance, true);
    }

    public void SetDistanceAt(Layer layer, int frame, float wanted)
    {
        // Works back from the total distance the user wants. For example, wanted 120 with
        // controllers adding 20 and a base of 50 gives 100; an animated layer gets a key of 50 so
        // that DistanceAt returns 120 again.
        float distance = wanted - ChainZ(layer.Node, frame);
        if (layer.DistanceAnimated)
        {
            layer.SetZKey(frame, distance - layer.Distance);
            return;
        }
        layer.SetDistance(distance);
    }

    public void SetControllerZ(NodeId controller, int frame, float z)
    {
        // Negative frames and nodes that are not controllers are ignored.
        if (frame < 0 || !IsController(controller))
            return;
        float clean = CameraDepth.CleanZ(z);
        MutateController(controller, track => track.SetZ(frame, clean));
    }

    private float OwnZ(NodeId controller, float time)
    {
        // A controller without a track, or one that is bypassed, adds no depth.
        if (!_controllerTracks.TryGetValue(controller, out MotionTrack? track) || Graph.HasFlag(controller, NodeFlags.Disabled))
            return 0f;
        return track.ZAt(time);
    }

    /// <summary>The depth offsets of the controllers feeding <paramref name="node"/>, summed up the chain.</summary>
    private float ChainZ(NodeId node, float time)
    {
        // There is nothing to walk without controller tracks or when the node is dead.
        if (_controllerTracks.Count == 0 || !Graph.IsAlive(node))
            return 0f;
        Span<NodeId> input = stackalloc NodeId[1];
        float z = 0f;
        NodeId current = node;
        // Follows the first input on port 0 while it is a controller, at most 64 steps, so the
        // walk always ends. The starting node's own offset is not included.
        for (int depth = 0; depth < 64 && Graph.InputsOf(current, 0, input) > 0 && IsController(input[0]); depth++)
        {
            current = input[0];
            z += OwnZ(current, time);
        }
        return z;
    }

    public void SetCameraZ(int frame, float z)
    {
        if (CameraData is null)
            return;
        SetCameraKey(KeyFromPose(frame) with { Z = CameraDepth.CleanZ(z) });
    }

    internal void ActiveCameraReset(int width, int height)
    {
        // EnsureCamera runs first, so CameraData is taken as present on the next line.
        EnsureCamera();
        SetCameraSettings(CameraData!.Settings with { OutputWidth = width, OutputHeight = height });
    }

    private void RefreshDepth()
    {
        bool uses = UsesDepth;
        // Layers are marked dirty while depth is in use, and once more on the refresh where it
        // stops, so they redraw without depth.
        if (!uses && !_depthEvaluated)
            return;
        _depthEvaluated = uses;
        foreach (Layer layer in _layers)
            Engine.MarkDirty(layer.Node);
    }

    /// <summary>Spreads the layers out in depth, the topmost at zero and each one further back twice as far.</summary>
    public void SpreadDepth()
    {
        // The whole spread is one undo step.
        using (this.History.Group())
        {
            float distance = 0f;
            // Walks from the end of the list, the topmost layer, backwards.
            for (int i = _layers.Count - 1; i >= 0; i--)
            {
                Layer layer = _layers[i];
                // Color cards keep their distance and take no step in the sequence.
                if (layer.IsColorCard)
                    continue;
                layer.SetDistance(distance);
                // Distances run 0, 50, 100, 200, 400 and so on.
                distance = distance == 0f ? 50f : distance * 2f;
            }
        }
    }

    public void SortLayersByDistance()
    {
        // Color cards first, then the farthest layers, so the nearest end up last (topmost);
        // layers at equal distance keep their current order. The order is fixed before any move.
        Layer[] order = _layers
            .Select((layer, index) => (Layer: layer, Index: index))
            .OrderByDescending(entry => entry.Layer.IsColorCard)
            .ThenByDescending(entry => entry.Layer.Distance)
            .ThenBy(entry => entry.Index)
            .Select(entry => entry.Layer)
            .ToArray();
        using (this.History.Group())
        {
            // Each layer is moved to its final index in turn, all as one undo step.
            for (int i = 0; i < order.Length; i++)
                MoveLayer(order[i], i);
        }
    }

    /// <summary>
    /// Whether the camera view leaves the canvas at any sampled time, and the first visible layer that covers the
    /// view at some times but not at others.
    /// </summary>
    public (bool, Layer?) DepthEdgesOf(int frameCount)
    {
        CameraState? state = CameraData;
        if (state is not { Settings.DepthOn: true })
            return (false, null);
        List<float> samples = EdgeSamples(state.Keys, frameCount);
        bool outside = false;
        foreach (float time in samples)
        {
            (float left, float top, float right, float bottom) = ViewRectAt(time);
            // A half-pixel tolerance, so a view touching the canvas edge counts as inside.
            if (left < -0.5f || top < -0.5f || right > Canvas.Width + 0.5f || bottom > Canvas.Height + 0.5f)
                outside = true;
        }
        foreach (Layer layer in _layers)
        {
            // Returns the first such layer in list order; hidden layers, color cards and guides
            // are skipped.
            if (layer.IsVisible && !layer.IsColorCard && !layer.IsGuide && LosesCover(layer, samples))
                return (outside, layer);
        }
        return (outside, null);
    }

    private bool LosesCover(Layer layer, IReadOnlyList<float> samples)
    {
        bool covered = false;
        bool uncovered = false;
        foreach (float time in samples)
        {
            // Times at which the layer has no cel are skipped, so they count neither as covered
            // nor as uncovered.
            if (LayerRectAt(layer, time) is not { } rect)
                continue;
            (float left, float top, float right, float bottom) = ViewRectAt(time);
            if (rect.Item1 <= left && rect.Item2 <= top && rect.Item3 >= right && rect.Item4 >= bottom)
                covered = true;
            else
                uncovered = true;
        }
        // True only when the layer covers the whole view at one sample and falls short at another.
        return covered && uncovered;
    }

    private static List<float> EdgeSamples(ReadOnlySpan<CameraKey> keys, int frameCount)
    {
        // Samples are frame 0, every key, three evenly spaced points between each pair of keys,
        // and the last frame. Keys at 0 and 8 with 10 frames give 0, 0, 2, 4, 6, 8, 9; repeats are
        // kept.
        List<float> samples = new List<float> { 0f };
        for (int i = 0; i < keys.Length; i++)
        {
            samples.Add(keys[i].Frame);
            if (i + 1 < keys.Length)
            {
                for (int step = 1; step < 4; step++)
                    samples.Add(keys[i].Frame + (keys[i + 1].Frame - keys[i].Frame) * step / 4f);
            }
        }
        // A frame count of 0 or less gives 0 here.
        samples.Add(Math.Max(frameCount - 1, 0));
        return samples;
    }

    private (float, float, float, float) ViewRectAt(float time)
    {
        float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
        // The axis-aligned bounds of the view's corners, so a rotated view is measured by its
        // bounding box.
        foreach ((float x, float y) in ViewAt(time).Corners())
        {
            left = MathF.Min(left, x);
            top = MathF.Min(top, y);
            right = MathF.Max(right, x);
            bottom = MathF.Max(bottom, y);
        }
        return (left, top, right, bottom);
    }

    private (float, float, float, float)? LayerRectAt(Layer layer, float time)
    {
        // The small epsilon absorbs float error: 2.99995 becomes frame 3, not frame 2.
        int frame = (int)MathF.Floor(time + 0.0001f);
        if (CelBox(layer, frame) is not { } box)
            return null;
        // The layer's transform is applied first, then the depth projection at the same time.
        Matrix3x2 matrix = layer.TotalTransformAt(time) * DepthMatrixOf(layer, time);
        float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
        ReadOnlySpan<Vector2> corners =
        [
            new Vector2(box.Left, box.Top),
            new Vector2(box.Right, box.Top),
            new Vector2(box.Right, box.Bottom),
            new Vector2(box.Left, box.Bottom),
        ];
        foreach (Vector2 corner in corners)
        {
            Vector2 point = Vector2.Transform(corner, matrix);
            left = MathF.Min(left, point.X);
            top = MathF.Min(top, point.Y);
            right = MathF.Max(right, point.X);
            bottom = MathF.Max(bottom, point.Y);
        }
        return (left, top, right, bottom);
    }

    /// <summary>The focus distance and aperture of the active camera, or zeros when there is none.</summary>
    public (float, float) CameraFocusAt(float time)
    {
        // When the camera is switched off, layers get no defocus.
        if (!IsCameraOn)
            return (0f, 0f);
        NodeId camera = ActiveCameraAt(time);
        if (camera.IsNone || CameraDataOf(camera) is not { } state)
            return (0f, 0f);
        return CameraMath.FocusAt(state.Keys, time);
    }

    public float DefocusOf(Layer layer, float time)
    {
        (float focus, float aperture) = CameraFocusAt(time);
        if (aperture <= 0f)
            return 0f;
        // Blur grows with aperture times the distance from focus, capped at 200; aperture 6,
        // distance 100 and focus 80 give 120.
        float blur = MathF.Min(aperture * MathF.Abs(DistanceAt(layer, time) - focus), 200f);
        // Blur below Reached is dropped to zero.
        return blur < Reached ? 0f : blur;
    }

    public void SetCameraFocus(int frame, float focus, float aperture)
    {
        if (CameraData is null)
            return;
        SetCameraKey(KeyFromPose(frame) with
        {
            Focus = CameraFocus.CleanFocus(focus),
            Aperture = CameraFocus.CleanAperture(aperture),
        });
    }

    public void FocusOn(Layer layer, int from, int to)
    {
        CameraState? state = CameraData;
        if (state is null)
            return;
        (float focus, float aperture) = CameraMath.FocusAt(state.Keys, from);
        // A camera without an aperture gets 6, so the new focus keys are not left without blur.
        if (aperture <= 0f)
            aperture = 6f;
        // When there is no range, one key at from focuses on the layer there.
        if (to <= from)
        {
            SetCameraFocus(from, DistanceAt(layer, from), aperture);
            return;
        }
        using (this.History.Group())
        {
            // Otherwise the focus at from is kept and then pulled to the layer's distance at to,
            // as one undo step.
            SetCameraFocus(from, focus, aperture);
            SetCameraFocus(to, DistanceAt(layer, to), aperture);
        }
    }

    public void PullFocus(Layer first, Layer second, int from, int to)
    {
        if (CameraData is null || from == to)
            return;
        // Item2 is the aperture; through CameraFocusAt it reads zero when the camera is off, and 6
        // is used then.
        float current = CameraFocusAt(from).Item2;
        float aperture = current > 0f ? current : 6f;
        // The range is put in order, so first is always keyed at the earlier frame and second at
        // the later one.
        int start = Math.Min(from, to);
        int end = Math.Max(from, to);
        using (this.History.Group())
        {
            SetCameraFocus(start, DistanceAt(first, start), aperture);
            SetCameraFocus(end, DistanceAt(second, end), aperture);
        }
    }

    /// <summary>
    /// The layer's library drawings, then the exposed drawings that are not in the library yet.
    /// </summary>
    public IReadOnlyList<LayerDrawing> LayerDrawings(NodeId layer)
    {
        Layer? owner = FindLayer(layer);
        // Raster layers have no drawings; an unknown id gets an empty list too.
        if (owner is null || owner.IsRaster)
            return Array.Empty<LayerDrawing>();
        List<int> exposed = ExposedDrawings(owner);
        List<LayerDrawing> drawings = new List<LayerDrawing>(owner.DrawingLibrary.Count + exposed.Count);
        for (int i = 0; i < owner.DrawingLibrary.Count; i++)
        {
            LibraryDrawing entry = owner.DrawingLibrary[i];
            // Each library entry carries the exposed frame showing it, or -1 when no exposed frame
            // does.
            int shown = IndexOfDrawing(owner, exposed, entry.Strokes);
            drawings.Add(new LayerDrawing(entry.Name, i, shown >= 0 ? exposed[shown] : -1, entry.Strokes));
        }
        foreach (int frame in exposed)
        {
            IReadOnlyList<Stroke> strokes = owner.PeekCel(frame).Strokes;
            // Exposed strokes the library already holds were listed above and are not repeated.
            if (owner.DrawingLibraryIndexOf(strokes) < 0)
                drawings.Add(new LayerDrawing(null, -1, frame, strokes));
        }
        return drawings;
    }

    public int DrawingAt(NodeId layer, int frame)
    {
        Layer? owner = FindLayer(layer);
        // -1 when the frame has no drawing or the layer is raster; otherwise the index is into the
        // LayerDrawings list.
        if (owner is null || owner.IsRaster || !owner.HasDrawing(frame))
            return -1;
        IReadOnlyList<Stroke> strokes = owner.PeekCel(frame).Strokes;
        IReadOnlyList<LayerDrawing> drawings = LayerDrawings(layer);
        for (int i = 0; i < drawings.Count; i++)
        {
            if (Layer.SameStrokes(drawings[i].Strokes, strokes))
                return i;
        }
        return -1;
    }

    public bool PinDrawings(NodeId layer)
    {
        Layer? owner = FindLayer(layer);
        if (owner is null || owner.IsRaster)
            return false;
        IReadOnlyList<LayerDrawing> drawings = LayerDrawings(layer);
        // An equal count means no exposed drawing sits outside the library, so nothing is pinned.
        if (drawings.Count == owner.DrawingLibrary.Count)
            return false;
        LibraryDrawing[] library = new LibraryDrawing[drawings.Count];
        // The new library follows LayerDrawings order, so indexes into that list stay valid after
        // pinning; entries added from exposed frames have no name.
        for (int i = 0; i < library.Length; i++)
            library[i] = new LibraryDrawing(drawings[i].Name, drawings[i].Strokes.ToArray());
        owner.SetDrawingLibrary(library);
        return true;
    }

    public int ApplyDrawing(NodeId layer, int index, int from, int to)
    {
        Layer? owner = FindLayer(layer);
        if (owner is null || owner.IsRaster)
            return 0;
        IReadOnlyList<LayerDrawing> drawings = LayerDrawings(layer);
        // The unsigned cast also rejects negative indexes.
        if ((uint)index >= (uint)drawings.Count)
            return 0;
        // The strokes are copied before pinning, from the list the index was checked against.
        Stroke[] strokes = drawings[index].Strokes.ToArray();
        // The range is put in order and clamped to the project's frames.
        int start = Math.Clamp(Math.Min(from, to), 0, FrameCount - 1);
        int end = Math.Clamp(Math.Max(from, to), 0, FrameCount - 1);
        int changed = 0;
        using (this.History.Group())
        {
            // Pinning first keeps every drawing in the library while frames are overwritten.
            PinDrawings(layer);
            for (int frame = start; frame <= end; frame++)
            {
                // Frames that already show these strokes are left alone and are not counted.
                if (!owner.HasDrawing(frame) || !Layer.SameStrokes(owner.PeekCel(frame).Strokes, strokes))
                {
                    owner.Cel(frame).ReplaceWith(strokes);
                    changed++;
                }
            }
        }
        return changed;
    }

    public bool RenameDrawing(NodeId layer, int index, string name)
    {
        Layer? owner = FindLayer(layer);
        // The index is checked against the full drawing list, which pinning then turns into the
        // library at the same positions.
        if (owner is null || owner.IsRaster || (uint)index >= (uint)LayerDrawings(layer).Count)
            return false;
        // A blank name clears the name, stored as null.
        string? trimmed = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        using (this.History.Group())
        {
            PinDrawings(layer);
            LibraryDrawing[] library = owner.DrawingLibrary.ToArray();
            // Returns false when the name is unchanged, even if pinning has just added entries.
            if (library[index].Name == trimmed)
                return false;
            library[index] = library[index] with { Name = trimmed };
            owner.SetDrawingLibrary(library);
        }
        return true;
    }

    public bool ForgetDrawing(NodeId layer, int index)
    {
        Layer? owner = FindLayer(layer);
        // Only library entries can be forgotten; frames showing the strokes are not changed, so
        // LayerDrawings still lists them while they are exposed.
        if (owner is null || owner.IsRaster || (uint)index >= (uint)owner.DrawingLibrary.Count)
            return false;
        List<LibraryDrawing> library = new List<LibraryDrawing>(owner.DrawingLibrary);
        library.RemoveAt(index);
        owner.SetDrawingLibrary(library.ToArray());
        return true;
    }
}
