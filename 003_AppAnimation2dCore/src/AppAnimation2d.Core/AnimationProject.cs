using System.Linq;
using System.Numerics;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;


namespace AppAnimation2d.Core;

public sealed partial class AnimationProject
{
    // ---- Character transfer ------------------------------------------------------

    /// <summary>
    /// The wiring of everything inside a character: its layers, its mechanisms, its pose pads and its palettes.
    /// One element per part, keyed by what it is on the source.
    /// </summary>
    private CharacterLink NewCharacterLink(AnimationProject source, CharacterOrigin origin, NodeId group, NodeId master, NodeId[] ids, PosePad[] pads, Dictionary<Guid, Guid> moved)
    {
        // CopyNodes fills this in the source graph's order; ids is read by the same position, so
        // ids must list the copies in that order.
        NodeId[] all = new NodeId[source.Graph.NodeCount];
        source.Graph.CopyNodes(all);
        Dictionary<NodeId, int> index = new(all.Length);
        for (int i = 0; i < all.Length; i++)
        {
            index[all[i]] = i;
        }
        Dictionary<NodeId, string> names = CharacterElements.Keys(source);
        List<CharacterElement> wins = new(names.Count);
        foreach (var (node, key) in names)
        {
            // The master is passed on its own as master, so it gets no element here.
            if (key == "~master")
            {
                continue;
            }
            var (mask, bin) = CharacterElements.Print(source, node);
            // index[node] throws if CharacterElements.Keys names a node missing from the source
            // graph.
            wins.Add(new(key, ids[index[node]], 0, null, mask, bin));
        }
        Dictionary<PosePad, string> padKeys = CharacterElements.PadKeys(source);
        // source.Pads and pads are matched by position; pads beyond the shorter of the two get no
        // element.
        for (int i = 0; i < source.Pads.Count && i < pads.Length; i++)
        {
            var (mask, bin) = CharacterElements.Print(source.Pads[i]);
            wins.Add(new(padKeys[source.Pads[i]], NodeId.None, pads[i].Id, null, mask, bin));
        }
        foreach (Palette palette in source.Palettes.Palettes)
        {
            // A palette that was moved is recorded under its new id, otherwise under its own.
            wins.Add(new(CharacterElements.PaletteKey(palette.Id), NodeId.None, 0,
                moved.GetValueOrDefault(palette.Id, palette.Id), CharacterElements.PalettePrint(palette), 0));
        }
        return new(group, master, origin, CharacterElements.Wiring(source, names, NodeId.None), [.. wins]);
    }



    /// <summary>A copy of the off-graph banks, to put back with <see cref="ApplyCharacterBanks"/>.</summary>
    private CharacterBanks CaptureCharacterBanks() => new(_effects, _guides, new(_attaches), new(_orchestrators), new(_pushes), _notes, [.. _characterLinks]);

    private void ApplyCharacterBanks(CharacterBanks banks)
    {
        _effects = banks.Effects;
        _guides = banks.Guides;
        // The bank's collections go into new ones, so later edits to the live banks never reach
        // the stored bank, and it can be applied again.
        _attaches = new(banks.Attaches);
        _orchestrators = new(banks.Orchestrators);
        _pushes = new(banks.Pushes);
        _notes = banks.Notes;
        _characterLinks = [.. banks.Links];
    }
    public NodeClip CopyNodes(IReadOnlyCollection<NodeId> nodes)
    {
        // Dead nodes and kinds Capture cannot hold are dropped; index maps each kept node to its
        // slot in the clip.
        List<NodeId> live = [];
        List<ClipNode> captured = [];
        foreach (NodeId id in nodes)
        {
            if (Graph.IsAlive(id) && Capture(id) is { } clip)
            {
                live.Add(id);
                captured.Add(clip);
            }
        }
        Dictionary<NodeId, int> index = new(live.Count);
        for (int i = 0; i < live.Count; i++)
        {
            index[live[i]] = i;
        }
        List<ClipEdge> edges = [];
        List<ClipOuterEdge> outer = [];
        foreach (Edge edge in Graph.Edges)
        {
            // A deformer whose owner layer is in the selection stands in for that layer. The edge
            // is flagged so PasteNodes connects it from the copy's output node.
            bool sideIsLayer = Graph.KindOf(edge.From) == NodeKind.Deformer && OwnerLayerOf(edge.From) is { } layer && index.ContainsKey(layer.Node);
            int from = sideIsLayer ? index[OwnerLayerOf(edge.From)!.Node] : index.GetValueOrDefault(edge.From, -1);
            int to = index.GetValueOrDefault(edge.To, -1);
            if (from >= 0 && to >= 0)
            {
                edges.Add(new(from, edge.FromPort, to, edge.ToPort, sideIsLayer));
            }
            else if (from >= 0 && !sideIsLayer)
            {
                outer.Add(new(edge.To, edge.ToPort, from, edge.FromPort, true));
            }
            else if (to >= 0 && Graph.KindOf(edge.From) != NodeKind.Deformer)
            {
                outer.Add(new(edge.From, edge.FromPort, to, edge.ToPort, false));
            }
        }
        return new(this, [.. captured], [.. edges], [.. outer]);
    }

    private ClipNode? Capture(NodeId id)
    {
        var (x, y) = Graph.PositionOf(id);
        ClipNode node = new(Graph.KindOf(id), Graph.NameOf(id), x, y, Graph.ColorOf(id));
        switch (node.Kind)
        {
            // A drawing node without a layer, or a guide without an entry, falls to default and is
            // not captured.
            case NodeKind.Drawing
            when FindLayer(id) is { } layerOld:
                Layer layerCopy = new(layerOld.Name);
                // The raster mode is set before the content copy, so both layers are of the same
                // kind when CopyContentFrom runs. Rebuild keeps the same order.
                if (layerOld.IsRaster)
                {
                    layerCopy.MakeRaster();
                }
                layerCopy.CopyContentFrom(layerOld);
                return node with { Layer = layerCopy };
            case NodeKind.Peg:
                MotionTrack motion = ControllerMotion(id);
                return node with { Motion = motion.Snapshot(), Pivot = motion.Pivot };
            case NodeKind.Guide when _guides.Of(id) is { } guide:
                return node with { Guide = guide };
            case NodeKind.Effect:
                // An effect without an entry is held as a new entry with null keys; Rebuild writes
                // an entry only when there are keys.
                return node with { Effect = _effects.EntryOf(id) ?? new(id, EffectOf(id), null) };
            case NodeKind.Attach:
                return node with { Attach = AttachOf(id) };
            case NodeKind.Mask:
                return node;
            default:
                return null;
        }
    }


    /// <summary>
    /// Paste captured nodes at an offset, restoring the edges among them. The copies are named by
    /// <paramref name="copyName"/>; the ids of the copies are returned.
    /// </summary>
    public List<NodeId> PasteNodes(NodeClip clip, float dx, float dy, Func<string, string> copyName, bool withOutside = false)
    {
        NodeId[] made = new NodeId[clip.Nodes.Length];
        // The whole paste is one undo group.
        using (History.Group())
        {
            for (int i = 0; i < made.Length; i++)
            {
                ClipNode node = clip.Nodes[i];
                // A drawing's copy is named from its layer's name, other nodes from the node name.
                made[i] = Rebuild(node, copyName(node.Layer?.Name ?? node.Name));
                // Kinds Rebuild cannot make leave NodeId.None in their slot; edges touching such a
                // slot are skipped.
                if (!made[i].IsNone)
                {

                    // A color of 0 leaves the new node's color as it is.
                    if (node.Color != 0)
                    {
                        Graph.SetColor(made[i], node.Color);
                    }
                    // Rebuild places nodes at the origin; here they go to the captured position
                    // plus the offset.
                    MoveNodes([(made[i], node.X + dx, node.Y + dy)]);
                }
            }
            // This runs once, after every node exists and before any edge is restored.
            ReconcileDeformers();
            foreach (ClipEdge edge in clip.Edges)
            {
                if (!made[edge.From].IsNone && !made[edge.To].IsNone)
                {
                    // If the copy is not a layer, the edge starts at the copy itself.
                    NodeId from = edge.FromLayerRig && FindLayer(made[edge.From]) is { } layer ? OutputNodeOf(layer) : made[edge.From];
                    ConnectNodes(from, edge.FromPort, made[edge.To], edge.ToPort);
                }
            }
            // The clip holds its source only weakly. Outside wires are restored only into the same
            // project while it is still alive.
            if (withOutside && clip.Source.TryGetTarget(out AnimationProject? project) && project == this)
            {
                ConnectOutside(clip, made);
            }
        }
        // Copies keep the clip's order; empty slots are left out.
        return [.. made.Where(id => !id.IsNone)];
    }

    /// <summary>
    /// Re-attach the wires that crossed the old selection's border, to the same outside nodes but to the
    /// copies. Outside nodes that are gone are skipped.
    /// </summary>
    private void ConnectOutside(NodeClip clip, NodeId[] made)
    {
        foreach (ClipOuterEdge wire in clip.Outer)
        {
            if (!made[wire.Inside].IsNone && Graph.IsAlive(wire.Outside))
            {
                if (wire.InsideIsSource)
                {
                    ConnectNodes(made[wire.Inside], wire.InsidePort, wire.Outside, wire.OutsidePort);
                }
                else
                {
                    ConnectNodes(wire.Outside, wire.OutsidePort, made[wire.Inside], wire.InsidePort);
                }
            }
        }
    }

    /// <summary>Rebuild a captured node under new name.</summary>
    private NodeId Rebuild(ClipNode node, string name)
    {
        switch (node.Kind)
        {
            case NodeKind.Drawing when node.Layer is { } layerOld:
                Layer layerNew = NewLayer(name);
                if (layerOld.IsRaster)
                {
                    layerNew.MakeRaster();
                }
                // The new layer goes after all existing layers.
                InsertLayer(_layers.Count, layerNew);
                layerNew.CopyContentFrom(layerOld);
                return layerNew.Node;
            case NodeKind.Peg:
                NodeId controller = AddNode(NodeKind.Peg, name, 0, 0);
                MutateController(controller, track =>
                {
                    // A peg captured without motion gets an empty track.
                    track.Restore(node.Motion ?? []);
                    track.Pivot = node.Pivot;
                });
                return controller;
            case NodeKind.Guide when node.Guide is { } guideOld:
                NodeId guide = AddGuideNode(guideOld.Guide.Kind, name, 0, 0);
                // The guide entry is re-pointed at the new node.
                WriteGuides(_guides.With(guideOld with { Node = guide }));
                return guide;
            case NodeKind.Effect when node.Effect is { } effectOld:
                NodeId effect = AddEffectNode(effectOld.Settings, name, 0, 0);
                if (effectOld.Keys is { Length: > 0 })
                {
                    WriteEntry(effectOld with { Node = effect });
                }
                return effect;
            case NodeKind.Attach:
                NodeId attach = AddNode(NodeKind.Attach, name, 0, 0);
                WriteAttach(attach, node.Attach ?? new(0, 0, -1, 1, 0));
                return attach;
            case NodeKind.Mask:
                return AddNode(NodeKind.Mask, name, 0, 0);
            default:
                return NodeId.None;
        }
    }

    // ---- Rig controllers --------------------------------------------
    // A controller is a node (NodeKind.Peg); its keys and pivot live in _controllerTracks,
    // and changes to them undo through ControllerMotionStep.

    /// <summary>
    /// What a <see cref="Box"/> covers once a matrix maps it: the corners pushed through, re-boxed.
    /// </summary>
    private static Box Transformed(Box box, Matrix3x2 m)
    {
        // All four corners are needed once there is rotation. A 10 × 10 box turned 45° re-boxes to
        // about 14.14 × 14.14.
        Vector2 a = Vector2.Transform(new(box.Left, box.Top), m);
        Vector2 b = Vector2.Transform(new(box.Right, box.Top), m);
        Vector2 c = Vector2.Transform(new(box.Right, box.Bottom), m);
        Vector2 d = Vector2.Transform(new(box.Left, box.Bottom), m);
        return new(MathF.Min(MathF.Min(a.X, b.X), MathF.Min(c.X, d.X)),
                   MathF.Min(MathF.Min(a.Y, b.Y), MathF.Min(c.Y, d.Y)),
                   MathF.Max(MathF.Max(a.X, b.X), MathF.Max(c.X, d.X)),
                   MathF.Max(MathF.Max(a.Y, b.Y), MathF.Max(c.Y, d.Y)));
    }

    /// <summary>
    /// One layer's drawing at one frame, in the layer's own coordinates, joined with its exported image if any —
    /// <see langword="null"/> for an empty cel without one.
    /// </summary>
    private static Box? CelBox(Layer layer, int frame)
    {
        // An empty cel gives null, for raster and vector layers alike.
        Box? box = layer.IsRaster
            ? layer.PeekRaster(frame)?.Bounds() is var (left, top, right, bottom) ? new Box(left, top, right, bottom) : default(Box?)
            : layer.PeekCel(frame)?.Bounds();
        if (!layer.ExportImage || layer.Image is not { } image)
        {
            return box;
        }
        // The rotation counts CylinderMaxAngle as a half turn, π radians. The image is turned
        // about its own origin, then moved to X, Y.
        Matrix3x2 placement = Matrix3x2.CreateRotation(image.Rotation * MathF.PI / CylinderMaxAngle) * Matrix3x2.CreateTranslation(image.X, image.Y);
        return Join(box, Transformed(new Box(0, 0, image.Width * image.Scale, image.Height * image.Scale), placement));
    }

    /// <summary>The union of a possibly-empty box and a box.</summary>
    private static Box Join(Box? a, Box b) => a is { } joined
        ? new(MathF.Min(joined.Left, b.Left), MathF.Min(joined.Top, b.Top), MathF.Max(joined.Right, b.Right), MathF.Max(joined.Bottom, b.Bottom))
        : b;


    public bool IsController(NodeId id) => Graph.IsAlive(id) && Graph.KindOf(id) == NodeKind.Peg;

    /// <summary>A controller's motion, created empty on first need.</summary>
    public MotionTrack ControllerMotion(NodeId controller) => _controllerTracks.TryGetValue(controller, out MotionTrack? track) ? track : _controllerTracks[controller] = new();

    /// <summary>
    /// A controller's local transform at a frame: its pose, then its pad and test turn on top; identity when disabled.
    /// </summary>
    public Matrix3x2 ControllerLocalMatrix(NodeId controller, float frame)
    {
        // A disabled controller adds no transform of its own; controllers above it still apply.
        if (Graph.IsAlive(controller) && Graph.HasFlag(controller, NodeFlags.Disabled))
        {
            return Matrix3x2.Identity;
        }
        // Without a track there is no pose, so this is the identity.
        Matrix3x2 matrix = _controllerTracks.TryGetValue(controller, out MotionTrack? track)
            ? track.PoseAt(frame).ToMatrix(track.Pivot ?? Vector2.Zero)
            : Matrix3x2.Identity;
        // System.Numerics uses row vectors, so the left factor acts first: points go through the
        // test turn, then the pad, then the pose.
        if (PadMatrix(controller, frame) is { } padMatrix)
        {
            matrix = padMatrix * matrix;
        }
        return PoseTestTurn(controller) is { } testTurn
            ? testTurn * matrix
            : matrix;
    }

    /// <summary>
    /// A controller's full transform at a frame: its own local transform, then each controller above it,
    /// then the attach it hangs from, if any.
    /// </summary>
    public Matrix3x2 ControllerMatrixAt(NodeId controller, float frame)
    {
        Matrix3x2 acc = Matrix3x2.Identity;
        NodeId[] buffer = new NodeId[1];
        NodeId c = controller;
        // The walk follows input port 0 upward. Each controller's local matrix goes after those
        // below it, so the parent acts last. It stops at the first node that is not a controller.
        for (; IsController(c); c = Graph.InputsOf(c, 0, buffer) > 0 ? buffer[0] : NodeId.None)
        {
            acc *= ControllerLocalMatrix(c, frame);
        }
        return IsAttach(c)
            ? acc * AttachMatrixAt(c, frame)
            : acc;
    }

    /// <summary>
    /// How far <see cref="ControllerMatrixAt(NodeId,float)"/> moves the controller's pivot at the frame.
    /// </summary>
    public (float dx, float dy) ControllerOffsetAt(NodeId controller, float frame)
    {
        Vector2 pivot = ControllerPivot(controller);
        // With pivot (10, 0) and a quarter turn about the origin, the pivot moves to (0, 10),
        // giving (-10, 10).
        Vector2 moved = Vector2.Transform(pivot, ControllerMatrixAt(controller, frame));
        return (moved.X - pivot.X, moved.Y - pivot.Y);
    }

    /// <summary>
    /// Transform which layer gets from the controller or attach it hangs from.
    /// </summary>
    public Matrix3x2 ParentMatrixOf(Layer layer, float frame)
    {
        if (!Graph.IsAlive(layer.Node))
        {
            return Matrix3x2.Identity;
        }
        NodeId[] buffer = new NodeId[1];
        // Only the first input on port 0 counts as the parent.
        if (Graph.InputsOf(layer.Node, 0, buffer) == 0)
        {
            return Matrix3x2.Identity;
        }
        NodeId parent = buffer[0];
        return IsController(parent)
            ? ControllerMatrixAt(parent, frame) : IsAttach(parent)
            ? AttachMatrixAt(parent, frame)
            : Matrix3x2.Identity;
    }

    /// <summary>A controller's pivot, or the origin while it has none.</summary>
    public Vector2 ControllerPivot(NodeId controller) =>
        _controllerTracks.TryGetValue(controller, out MotionTrack? track) && track.Pivot is { } pivot ? pivot : Vector2.Zero;

    /// <summary>Whether a controller has a pivot of its own (set by hand, by a joint, or on the first pose).</summary>
    public bool HasControllerPivot(NodeId controller) =>
        _controllerTracks.TryGetValue(controller, out MotionTrack? track) && track.Pivot is not null;

    /// <summary>
    /// Set a controller's pivot, undoably; ignored off a controller or for a point that is not finite.
    /// </summary>
    public void SetControllerPivot(NodeId controller, Vector2 pivot)
    {
        if (!IsController(controller) || !float.IsFinite(pivot.X) || !float.IsFinite(pivot.Y))
        {
            return;
        }
        MutateController(controller, track => track.Pivot = pivot);
    }

    /// <summary>
    /// Give a controller without a pivot one: the center of the content hanging from it at the frame,
    /// or the canvas center when there is none.
    /// </summary>
    private void EnsureControllerPivot(NodeId controller, int frame)
    {
        if (HasControllerPivot(controller))
        {
            return;
        }
        Box? content = ControllerContentBox(controller, frame);
        // The content box is in the controller's pivot space, so its center is in the same space
        // as the pivot.
        SetControllerPivot(controller, content is { } box ? new(box.CenterX, box.CenterY) : new(Canvas.Width / 2f, Canvas.Height / 2f));
    }

    private NodeId ParentOf(NodeId node, Span<NodeId> buffer) => Graph.InputsOf(node, 0, buffer) > 0 ? buffer[0] : NodeId.None;
    public bool HangsFrom(Layer layer, NodeId controller)
    {
        if (!IsController(controller) || !Graph.IsAlive(layer.Node))
        {
            return false;
        }
        NodeId[] buffer = new NodeId[1];
        // The walk passes only through controllers; an attach or any other node ends it.
        for (NodeId p = ParentOf(layer.Node, buffer); IsController(p); p = ParentOf(p, buffer))
        {
            if (p == controller)
            {
                return true;
            }
        }
        return false;
    }
    public Box? ControllerContentBox(NodeId controller, int frame)
    {
        // A matrix that cannot be inverted, such as one with zero scale, gives null.
        if (!IsController(controller) || !Matrix3x2.Invert(ControllerMatrixAt(controller, frame), out Matrix3x2 worldToPivot))
        {
            return null;
        }
        Box? acc = null;
        foreach (Layer drawing in _layers)
        {

            if (drawing.IsVisible && HangsFrom(drawing, controller) && CelBox(drawing, frame) is {} box
                && drawing.TotalTransformAt(frame) * worldToPivot is { } m
            )
            {
                acc = Join(acc, Transformed(box, m));
            }
        }
        return acc;
    }
    public void SetControllerKey(NodeId controller, int frame, float x, float y)
    {
        if (frame < 0 || !IsController(controller))
        {
            return;
        }
        // While posing, the edit pose keeps its other channels and only X and Y change. The track
        // is used only when posing does not take the key.
        if (IsPosing && TryPoseController(controller, frame, ControllerEditPose(controller, frame) with { X = x, Y = y }))
        {
            return;
        }
        MutateController(controller, track => track.Set(frame, x, y));
    }

    /// <summary>
    /// A full transform key — rotation/scale included. Unless it only moves, the controller gets a pivot first;
    /// posing takes the key when it can, otherwise it goes on the controller's own track.
    /// </summary>
    public void SetControllerPose(NodeId controller, int frame, ControllerPose pose)
    {
        if (frame < 0 || !IsController(controller))
        {
            return;
        }
        // Moving alone does not need a pivot; rotation and scale turn about one.
        if (!pose.OnlyMoves)
        {
            EnsureControllerPivot(controller, frame);
        }
        if (!TryPoseController(controller, frame, pose))
        {
            MutateController(controller, track => track.SetPose(frame, pose));
        }
    }


    /// <summary>Remove the key at a frame, if any; <see langword="false"/> when there was none to remove.</summary>
    public bool RemoveControllerKey(NodeId controller, int frame)
    {
        // ControllerMotion adds an empty track for a controller that had none, even when false is
        // returned.
        if (IsController(controller) && ControllerMotion(controller).KeyAt(frame) is not null)
        {
            MutateController(controller, track => track.Remove(frame));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Re-time one key (the timeline drag). <see langword="false"/> when there is no key at the source frame,
    /// or the target frame is the same or negative.
    /// </summary>
    public bool MoveControllerKey(NodeId controller, int from, int to)
    {
        if (IsController(controller) && from != to && to >= 0 && ControllerMotion(controller).KeyAt(from) is not null)
        {
            MutateController(controller, track => track.Move(from, to));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Drop every key of a controller. Undoable.
    /// </summary>
    public void ClearControllerMotion(NodeId controller)
    {
        if (IsController(controller) && ControllerMotion(controller).HasMotion)
        {
            MutateController(controller, track => track.Clear());
        }
    }

    /// <summary>Set the easing of the interval that starts at a key. Undoable; ignored off a key.</summary>
    public void SetControllerEasing(NodeId controller, int frame, Easing easing)
    {
        if (IsController(controller) && ControllerMotion(controller).KeyAt(frame) is not null)
        {
            MutateController(controller, track => track.SetEasing(frame, easing));
        }
    }
    /// <summary>Shape the interval that starts at a key. Undoable; ignored off a key.</summary>
    public void SetControllerCurve(NodeId controller, int frame, EaseCurve curve)
    {
        if (IsController(controller) && ControllerMotion(controller).KeyAt(frame) is not null)
        {
            MutateController(controller, track => track.SetCurve(frame, curve));
        }
    }
    /// <summary>Shape one channel of one interval. Undoable; ignored off a key interval.</summary>
    public void SetControllerChannelCurve(NodeId controller, int frame, MotionChannel channel, EaseCurve curve)
    {
        if (IsController(controller) && ControllerMotion(controller).KeyAt(frame) is not null)
        {
            MutateController(controller, track => track.SetChannelCurve(frame, channel, curve));
        }
    }
    /// <summary>
    /// Captures one controller's motion and pivot (<see cref="TrackState"/>) around a change to it and records the step.
    /// </summary>
    private void MutateController(NodeId controller, Action<MotionTrack> change)
    {
        // The track is created here if missing. The change runs first, then one step records both
        // states, so undo and redo can set either.
        MotionTrack track = ControllerMotion(controller);
        TrackState before = new(track.Snapshot(), track.Pivot);
        change(track);
        History.Record(new ControllerMotionStep(this, controller, before, new(track.Snapshot(), track.Pivot)));
        AfterControllerChange(controller);
    }

    private void AfterControllerChange(NodeId controller)
    {
        // The engine is marked dirty before listeners hear of the change.
        Engine.MarkDirty(controller);
        Changed?.Invoke();
    }

    /// <summary>History steps undo through these two.</summary>
    internal void RestoreControllerKeys(NodeId controller, IEnumerable<MotionKey> keys) => ControllerMotion(controller).Restore(keys);
    /// <summary>
    /// These set state directly: no history step is recorded and no change is announced.
    /// </summary>
    internal void RestoreControllerPivot(NodeId controller, Vector2 pivot) => ControllerMotion(controller).Pivot = pivot;
}
