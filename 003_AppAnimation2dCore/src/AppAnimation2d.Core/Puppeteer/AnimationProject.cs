using System.Numerics;

using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

public sealed partial class AnimationProject
{
    /// <summary>Record the easing of the key at <paramref name="frame"/> for a pad.</summary>
    public void SetPadCurve(int id, int frame, EaseCurve curve)
    {
        var pad = FindPad(id);
        // Only an existing key can take a curve. With no key at this frame nothing changes and no
        // history step is made.
        if (pad is null || pad.Track.KeyAt(frame) is null) return;
        MutatePad(pad, p => p.Track.SetCurve(frame, curve));
    }

    /// <summary>Remove all of one pad's keys.</summary>
    public void ClearPadKeys(int id)
    {
        var pad = FindPad(id);
        if (pad is null || !pad.Track.HasMotion) return;
        MutatePad(pad, p => p.Track.Clear());
    }

    /// <summary>Set the value a pad shows while it is being dragged, or clear it.</summary>
    public void SetPadPreview(int id, Vector2? value)
    {
        var pad = FindPad(id);
        if (pad is null || pad.Preview == value) return;
        // A stored preview is always normalized by the pad, and null clears it.
        pad.Preview = value is { } v ? pad.Normalize(v) : null;
        AfterPadChange(pad);
    }

    /// <summary>The pad target a node makes, or null when it has nothing a pad could shape.</summary>
    private PadTarget? TargetFor(NodeId node)
    {
        if (IsController(node))
            return new PadTarget(PadTargetKind.Controller, node, 0);
        var layer = FindLayer(node);
        return layer is { HasRig: true }
            ? new PadTarget(PadTargetKind.LayerRig, node, layer.Rig.PoseSize) : null;
    }

    /// <summary>Resolve a pad and the cell and member the caller named, or report failure.</summary>
    private bool TryCell(int id, int cell, PadTargetKind kind, NodeId node,
        out PosePad? pad, out int target)
    {
        pad = FindPad(id);
        // The unsigned cast makes a negative cell fail the same bound check as one past the end. A
        // target of -1 means failure.
        target = pad is null || (uint)cell >= (uint)pad.CellCount ? -1
            : pad.IndexOf(kind, node);
        return target >= 0;
    }

    /// <summary>Shift every animated pad's keys by a frame shift.</summary>
    private void ShiftPads(FrameShift shift)
    {
        foreach (var pad in _pads)
            if (pad.Track.HasMotion)
                MutatePad(pad, p => p.Track.Shift(shift));
    }

    /// <summary>
    /// Add a shape member for a layer, with every cell set to the given shape. False when
    /// the layer already is a member or the shape can't be used.
    /// </summary>
    public bool AddPadShapeTarget(int id, NodeId layer,
        ReadOnlySpan<Vector2> points) => AddPadShapeTarget(id, layer, points, null, 0);

    /// <summary>
    /// Add a shape member with a stroke layout and the drawing it was taken from. False
    /// when the layer already is a member or the shape can't be used.
    /// </summary>
    public bool AddPadShapeTarget(int id, NodeId layer,
        ReadOnlySpan<Vector2> points, int[]? strokes, int templateDrawing)
    {
        var pad = FindPad(id);
        var owner = FindLayer(layer);
        if (pad is null || owner is null || owner.IsRaster
            || pad.IndexOf(PadTargetKind.Shape, layer) >= 0) return false;
        if (points.Length < 3 || points.Length > MaxShapePoints) return false;
        // A span can't be captured by the lambda, so the points are copied to an array first.
        var copy = points.ToArray();
        // A stroke layout that fails validation is dropped to null rather than failing the add. A
        // valid one is cloned, so later changes to the caller's array don't reach the member.
        var layout = PadTarget.ValidStrokes(strokes, copy.Length) ? (int[])strokes!.Clone() : null;
        MutatePad(pad, p =>
        {
            p.AddTarget(new PadTarget(PadTargetKind.Shape, layer, copy.Length, layout,
                Math.Max(0, templateDrawing)));
            // This index assumes AddTarget appends the new member last.
            var target = p.Targets.Count - 1;
            for (var cell = 0; cell < p.CellCount; cell++)
                p.SetCellShape(cell, target, copy, true, markPosed: false);
        });
        return true;
    }

    /// <summary>Set one shape member's shape for one cell.</summary>
    public bool SetPadCellShape(int id, int cell, NodeId layer,
        ReadOnlySpan<Vector2> points, bool visible = true)
    {
        if (!TryCell(id, cell, PadTargetKind.Shape, layer, out var pad, out var target))
            return false;
        // The point count must equal the member's RigSize exactly.
        if (points.Length != pad!.Targets[target].RigSize) return false;
        var copy = points.ToArray();
        MutatePad(pad, p => p.SetCellShape(cell, target, copy, visible));
        return true;
    }

    /// <summary>Set the axis a pad's turn inbetweens fold about.</summary>
    public void SetPadTurnAxis(int id, float axis)
    {
        var pad = FindPad(id);
        // float.Equals treats NaN as equal to NaN, so setting the same NaN axis again is a no-op.
        if (pad is null || pad.TurnAxis.Equals(axis)) return;
        MutatePad(pad, p => p.TurnAxis = axis);
    }

    /// <summary>A shape member's shape in one cell, and whether the member shows there.</summary>
    public (Vector2[] Points, bool Visible)? PadCellShape(int id, int cell, NodeId layer)
    {
        var pad = FindPad(id);
        if (pad is null || (uint)cell >= (uint)pad.CellCount) return null;
        var target = pad.IndexOf(PadTargetKind.Shape, layer);
        if (target < 0) return null;
        var points = new Vector2[pad.Targets[target].RigSize];
        var visible = pad.CellShape(cell, target, points);
        return (points, visible);
    }

    /// <summary>
    /// What <paramref name="layer"/> draws at this second: a shape, a hidden shape, or
    /// nothing at all. <paramref name="count"/> is the shape's point count on any answer.
    /// </summary>
    public PadShapeResult PadShapeAt(NodeId layer, float time,
        Span<Vector2> dest, out int count)
    {
        var owner = FindLayer(layer);
        var result = owner is null
            ? None(out var none)
            : PadShapeAt(owner, time, dest, out none);
        // Both branches fill the same layout variable, so the count comes from it either way.
        count = none.Count;
        return result;
    }

    /// <summary>
    /// What <paramref name="layer"/> draws at this second, with <paramref name="layout"/>
    /// naming the shape's layout — <see cref="PadShapeLayout.Empty"/> when no shape member
    /// applies.
    /// </summary>
    public PadShapeResult PadShapeAt(Layer layer, float time,
        Span<Vector2> dest, out PadShapeLayout layout)
    {
        layout = PadShapeLayout.Empty;
        // With no pads there is nothing to look up, so the index is never built.
        if (_pads.Count == 0
            || !PadIndex().TryGetValue(layer.Node, out var links)) return PadShapeResult.None;
        var result = PadShapeResult.None;
        // When several shape members link to this layer, the last usable one decides both the
        // layout and the result.
        foreach (var link in links)
        {
            var target = link.Pad.Targets[link.Target];
            // A member with more points than dest can hold is skipped and does not stop the loop.
            if (target.Kind != PadTargetKind.Shape || target.RigSize > dest.Length) continue;
            // The layout applies whether or not the shape is showing.
            layout = new PadShapeLayout(target.RigSize,
                target.Strokes, TemplateOf(layer, target.TemplateDrawing));
            // Slicing dest to RigSize means sampling writes only that many points.
            result = link.Pad.SampleShape(link.Target, link.Pad.ValueAt(time),
                dest[..target.RigSize]) ? PadShapeResult.Shape : PadShapeResult.Hidden;
        }
        return result;
    }

    /// <summary>The drawing a fit shape came off, or null once it is gone.</summary>
    private DrawingDocument? TemplateOf(Layer layer, int drawing)
    {
        var cels = AlternateCelsOf(layer);
        // The unsigned cast also turns a negative drawing index into null.
        return (uint)drawing < (uint)cels.Length ? cels[drawing] : null;
    }

    private static PadShapeResult None(out PadShapeLayout layout)
    {
        layout = PadShapeLayout.Empty;
        return PadShapeResult.None;
    }

    /// <summary>Point count of the largest shape member on this layer, or 0.</summary>
    public int PadShapePoints(NodeId layer)
    {
        if (!PadIndex().TryGetValue(layer, out var links)) return 0;
        var count = 0;
        foreach (var link in links)
            if (link.Pad.Targets[link.Target].Kind == PadTargetKind.Shape)
                count = Math.Max(count, link.Pad.Targets[link.Target].RigSize);
        return count;
    }

    /// <summary>
    /// Rebuild a cycling pad's drawing swaps as shape members that morph pose by pose.
    /// Returns how many layers were converted; 0 when the pad isn't cyclic or no layer
    /// picks between drawings.
    /// </summary>
    public int SmoothTurn(int id)
    {
        var pad = FindPad(id);
        if (pad is null || !pad.IsCyclic) return 0;
        var jobs = new List<SmoothJob>();
        for (var t = 0; t < pad.Targets.Count; t++)
        {
            if (pad.Targets[t].Kind != PadTargetKind.Drawing) continue;
            if (JobFor(pad, t) is { } job) jobs.Add(job);
        }
        if (jobs.Count == 0) return 0;
        var done = 0;
        // The axis change and every layer conversion undo as one step.
        using (History.Group())
        {
            // One axis for every layer that changes.
            var axis = AxisOf(jobs);
            // The axis is set before any layer converts, so all of them share it.
            SetPadTurnAxis(id, axis);
            foreach (var job in jobs)
                if (SmoothLayer(pad, job, axis)) done++;
        }
        return done;
    }

    /// <summary>The pad's work for one layer, or null when it has nothing to smooth.</summary>
    private SmoothJob? JobFor(PosePad pad, int target)
    {
        var layer = FindLayer(pad.Targets[target].Node);
        if (layer is null || layer.IsRaster) return null;
        var cels = AlternateCelsOf(layer);
        if (cels.Length < 2) return null;
        var drawing = new int[pad.CellCount];
        var hidden = new bool[pad.CellCount];
        // Cell 0's drawing, clamped into range, is the fallback for any cell whose own drawing is
        // out of range.
        var publishedDrawing = Math.Clamp(pad.CellDrawing(0, target), 0, cels.Length - 1);
        var varies = false;
        for (var cell = 0; cell < pad.CellCount; cell++)
        {
            var own = pad.CellDrawing(cell, target);
            drawing[cell] = own < 0 || own >= cels.Length ? publishedDrawing : own;
            // The job is kept only when at least one cell shows a different drawing than the
            // fallback.
            varies |= drawing[cell] != publishedDrawing;
            // A cell counts as hidden when its opacity is at or below HiddenOpacity, or when its
            // drawing has no strokes.
            hidden[cell] = PadCellOpacity(pad.Id, cell, layer.Node) <= HiddenOpacity
                || cels[drawing[cell]].Strokes.Count == 0;
        }
        return varies ? new SmoothJob(layer, cels, drawing, hidden) : null;
    }

    /// <summary>
    /// The column a turn's layers fold about: the middle of the bounds, across all its
    /// cels, of the layer covering the largest area.
    /// </summary>
    private static float AxisOf(List<SmoothJob> jobs)
    {
        var axis = 0f;
        var widest = -1f;
        foreach (var job in jobs)
        {
            // Starting min and max at the extremes means a layer with no bounded cel leaves min.X
            // above max.X, and the check below skips it.
            var min = new Vector2(float.MaxValue);
            var max = new Vector2(float.MinValue);
            foreach (var cel in job.Cels)
                if (cel.Bounds() is { } box)
                {
                    min = Vector2.Min(min, new Vector2(box.Left, box.Top));
                    max = Vector2.Max(max, new Vector2(box.Right, box.Bottom));
                }
            var area = (max.X - min.X) * (max.Y - min.Y);
            // Ties keep the earlier job. Because widest starts at -1, a zero-area box still
            // qualifies. If no job has bounds, the axis stays 0. For example, bounds from 0 to 100
            // wide and 0 to 50 high give area 5000 and axis 50.
            if (min.X > max.X || area <= widest) continue;
            widest = area;
            axis = (min.X + max.X) / 2f;
        }
        return axis;
    }

    /// <summary>
    /// Convert one layer of a turn pad from drawing swaps to a shape member fitted to each
    /// cell's drawing. False when nothing could be fitted or the member couldn't be added.
    /// </summary>
    private bool SmoothLayer(PosePad pad, SmoothJob job, float axis)
    {
        var source = job.BaseCell;
        // A negative base cell means there is no source drawing to fit against.
        if (source < 0) return false;
        // The source cel's snapshot is the template that every cell is fitted against.
        var snap = job.Cels[job.Drawing[source]].Snapshot();
        var layout = ShapeFit.Layout(snap);
        // Nothing to fit without a layout.
        if (layout.Length == 0) return false;
        var neutral = ShapeFit.Points(snap, layout);
        var poses = new Vector2[pad.CellCount][];
        // Which bodies show in each cell.
        var bodies = new bool[pad.CellCount][];
        for (var cell = 0; cell < pad.CellCount; cell++)
        {
            poses[cell] = new Vector2[neutral.Length];
            bodies[cell] = new bool[layout.Length];
            // Hidden cells keep zeroed poses and all-false bodies and are not fitted.
            if (job.Hidden[cell]) continue;
            var drawn = job.Cels[job.Drawing[cell]].Snapshot();
            ShapeFit.Fit(snap, layout, neutral, drawn, poses[cell], bodies[cell]);
        }
        TurnShapeFill.Fill(poses, bodies, layout, axis);
        var node = job.Layer.Node;
        // If the layer is already a shape member the add fails here, before anything else changes,
        // so the drawing swap stays.
        if (!AddPadShapeTarget(pad.Id, node, neutral, layout, job.Drawing[source])) return false;
        for (var cell = 0; cell < pad.CellCount; cell++)
        {
            // Each pose has the neutral point count, which matches the member's RigSize.
            SetPadCellShape(pad.Id, cell, node, poses[cell], true);
            // Hidden cells stay hidden.
            if (job.Hidden[cell])
                SetPadCellOpacity(pad.Id, cell, node, 0f);
        }
        // The shape member replaces the drawing swap.
        RemovePadTarget(pad.Id, pad.IndexOf(PadTargetKind.Drawing, node));
        return true;
    }

    /// <summary>
    /// The nodes a pad rooted at <paramref name="root"/> can shape: the root, the
    /// controllers hanging from it, and the rigged layers under it.
    /// </summary>
    public IReadOnlyList<NodeId> PadTargetsUnder(NodeId root)
    {
        // A root that is not a controller can shape only itself, and only when it is rigged.
        if (!IsController(root))
            return FindLayer(root) is { HasRig: true }
                ? new[] { root } : Array.Empty<NodeId>();
        // The root itself, then each controller that hangs from it.
        var hangers = new List<NodeId> { root };
        // The array is sized to the node count, but only the count CopyNodes reports is read.
        Span<NodeId> snapshot = new NodeId[Graph.NodeCount];
        var snapshotted = Graph.CopyNodes(snapshot);
        // ParentOf reuses this one-slot buffer.
        Span<NodeId> buffer = stackalloc NodeId[1];
        for (var i = 0; i < snapshotted; i++)
        {
            var controller = snapshot[i];
            if (controller != root && IsController(controller)
                && ControllerHangsFrom(controller, root, buffer))
                hangers.Add(controller);
        }
        // Then every rigged layer that hangs from it.
        foreach (var layer in _layers)
            if (layer.HasRig && HangsFrom(layer, root)) hangers.Add(layer.Node);
        return hangers;
    }

    /// <summary>
    /// The controller feeding a layer's first input, else the layer itself when it is
    /// rigged, else <see cref="NodeId.None"/>.
    /// </summary>
    public NodeId PadRootFor(Layer layer)
    {
        if (!Graph.IsAlive(layer.Node)) return NodeId.None;
        Span<NodeId> buffer = stackalloc NodeId[1];
        // Only the first node on input slot 0 is checked.
        if (Graph.InputsOf(layer.Node, 0, buffer) > 0 && IsController(buffer[0]))
            return buffer[0];
        // A rigged layer is its own root.
        return layer.HasRig ? layer.Node : NodeId.None;
    }

    /// <summary>Whether a controller's parent chain leads to the given root.</summary>
    private bool ControllerHangsFrom(NodeId controller, NodeId root, Span<NodeId> buffer)
    {
        // The walk stops at the first ancestor that is not a controller.
        for (var parent = ParentOf(controller, buffer); IsController(parent);
            parent = ParentOf(parent, buffer))
            if (parent == root) return true;
        return false;
    }

    /// <summary>Key a full turn forward or back over <paramref name="frames"/> on a cyclic pad.</summary>
    public bool TurnAround(int id, int frame, int frames, bool forward = true)
    {
        var pad = FindPad(id);
        // Both keys must land within the sheet. For example, frame 10 with 12 frames puts keys at
        // 10 and 22, which needs FrameCount of at least 23.
        if (pad is null || !pad.IsCyclic || frame < 0 || frames < 1
            || frame + frames > FrameCount - 1) return false;
        // The turn is read before the keys in the span are cleared, so it reflects the keying that
        // existed.
        var turn = KeyedTurn(pad, frame);
        using (History.Group())
        {
            ClearPadKeysBetween(pad, frame, frame + frames);
            SetPadKey(id, frame, new Vector2(turn, 0), false);
            // The end key is exactly one full turn on from the start, up or down.
            SetPadKey(id, frame + frames, new Vector2(turn + (forward ? 1 : -1), 0), false);
        }
        return true;
    }

    /// <summary>
    /// Drop a pad's keys from <paramref name="from"/> to <paramref name="to"/>, both ends
    /// included, as one history step. Nothing is recorded when no key sits there.
    /// </summary>
    private void ClearPadKeysBetween(PosePad pad, int from, int to)
    {
        // Frames are collected first so the track is not changed while its keys are being
        // enumerated.
        var doomed = new List<int>();
        foreach (var key in pad.Track.Keys)
            if (key.Frame >= from && key.Frame <= to) doomed.Add(key.Frame);
        if (doomed.Count == 0) return;
        MutatePad(pad, p =>
        {
            foreach (var frame in doomed) p.Track.Remove(frame);
        });
    }

    /// <summary>
    /// Re-express a turn reading as the equivalent value nearest the turn keyed at this
    /// frame.
    /// </summary>
    private static float NearestTurn(PosePad pad, int frame, float value)
    {
        // A non-finite reading falls back to the keyed turn itself.
        if (!float.IsFinite(value)) return KeyedTurn(pad, frame);
        var turn = KeyedTurn(pad, frame);
        var wrapped = PosePad.Wrap(value);
        // This keeps the wrapped fraction and takes the whole turns nearest the keyed one. For
        // example, wrapped 0.1 with keyed turn 2.3 gives 0.1 + round(2.2) = 2.1.
        return wrapped + MathF.Round(turn - wrapped);
    }

    /// <summary>A turn pad's turn at this frame: its rest plus its keyed offset.</summary>
    private static float KeyedTurn(PosePad pad, int frame)
    {
        return pad.Rest.X + pad.Track.OffsetAt(frame).Item1;
    }

    /// <summary>The group a layer sits in, which its patch flag applies to, or none.</summary>
    public NodeId PatchTargetOf(Layer layer)
    {
        if (!Graph.IsAlive(layer.Node)) return NodeId.None;
        var group = Graph.ParentOf(layer.Node);
        // Only a parent of kind Group counts as a patch target.
        return !group.IsNone && Graph.KindOf(group) == NodeKind.Group ? group : NodeId.None;
    }

    /// <summary>Whether a layer's patch is on, on the layer itself or on its group.</summary>
    public bool IsPatchOn(Layer layer) => IsJoinedBelow(layer)
        || PatchTargetOf(layer) is { IsNone: false } group && Graph.HasFlag(group, NodeFlags.Patch);

    /// <summary>Whether the layer itself carries the patch flag.</summary>
    public bool IsJoinedBelow(Layer layer) =>
        Graph.IsAlive(layer.Node) && Graph.HasFlag(layer.Node, NodeFlags.Patch);

    /// <summary>The nearest layer below this one that isn't a color card.</summary>
    public Layer? PieceBelow(Layer layer)
    {
        // A lower index is below. For a layer not in the list, IndexOf gives -1, the loop never
        // runs and the result is null.
        for (var i = _layers.IndexOf(layer) - 1; i >= 0; i--)
            if (!_layers[i].IsColorCard) return _layers[i];
        return null;
    }

    /// <summary>
    /// Switch a layer's patch, on its group when it has one, else on the layer itself.
    /// False when turning it on with nothing below to patch over.
    /// </summary>
    public bool SetPatch(Layer layer, bool on)
    {
        var group = PatchTargetOf(layer);
        if (!group.IsNone)
        {
            SetNodeFlag(group, NodeFlags.Patch, on);
            return true;
        }
        // Only a layer with no group needs a piece below. Switching on a group always succeeds.
        if (on && PieceBelow(layer) is null) return false;
        SetNodeFlag(layer.Node, NodeFlags.Patch, on);
        return true;
    }

    /// <summary>Join pieces by setting the patch flag on all but the lowest of them.</summary>
    public void JoinPieces(IReadOnlyList<Layer> pieces)
    {
        var ordered = new List<Layer>(pieces);
        // The pieces are sorted by stack index, so the lowest comes first and stays unflagged. A
        // layer not in the stack sorts first.
        ordered.Sort((a, b) => _layers.IndexOf(a).CompareTo(_layers.IndexOf(b)));
        using var group = History.Group();
        for (var i = 1; i < ordered.Count; i++)
            SetNodeFlag(ordered[i].Node, NodeFlags.Patch, true);
    }

    /// <summary>
    /// Whether the layer of <paramref name="source"/>, or the layer owning a deformer node,
    /// carries the patch flag.
    /// </summary>
    private bool JoinsBelow(NodeId source)
    {
        if (!Graph.IsAlive(source)) return false;
        // A deformer node resolves to its owning layer.
        var layer = FindLayer(source)
            ?? (Graph.KindOf(source) == NodeKind.Deformer ? OwnerLayerOf(source) : null);
        return layer is not null && Graph.HasFlag(layer.Node, NodeFlags.Patch);
    }

    /// <summary>The controller of a live layer, or <see cref="NodeId.None"/>.</summary>
    public NodeId PivotControllerOf(Layer layer)
    {
        if (!Graph.IsAlive(layer.Node)) return NodeId.None;
        return ControllerOf(layer);
    }

    /// <summary>
    /// A layer's controller, creating a peg for it when it has none and no input. Returns
    /// <see cref="NodeId.None"/> when the layer already has an input or the peg couldn't be
    /// connected.
    /// </summary>
    public NodeId GiveController(Layer layer)
    {
        var existing = PivotControllerOf(layer);
        // A dead layer returns None here, because PivotControllerOf gives None for it.
        if (!existing.IsNone || !Graph.IsAlive(layer.Node)) return existing;
        Span<NodeId> probe = stackalloc NodeId[1];
        // A layer that already has an input but no controller gets no peg.
        if (Graph.InputsOf(layer.Node, 0, probe) > 0) return NodeId.None;
        using var group = History.Group();
        var peg = Graph.Add(NodeKind.Peg, layer.Name);
        History.Record(new NodeLifeStep(this, peg, null, added: true));
        // Place the peg just off the layer's node.
        var (px, py) = Graph.PositionOf(layer.Node);
        // The peg is placed 70 units above the layer's node in the graph layout.
        Graph.SetPosition(peg, px, py - 70);
        if (ConnectNodes(peg, 0, layer.Node, 0) != ConnectResult.Ok) return NodeId.None;
        // Keep the layer's place in its hierarchy by parenting the peg where the layer was.
        var parent = Graph.ParentOf(layer.Node);
        // The peg takes the layer's parent so the layer keeps its place in the hierarchy.
        if (!parent.IsNone) SetParentRecorded(peg, parent);
        return peg;
    }

    /// <summary>
    /// A layer's controller pivot as a point on the sheet at this frame — its content
    /// centre when no pivot is set — or null for a layer with no controller.
    /// </summary>
    public Vector2? PivotOnSheet(Layer layer, int frame)
    {
        var controller = PivotControllerOf(layer);
        if (controller.IsNone) return null;
        var pivot = HasControllerPivot(controller)
            ? ControllerPivot(controller) : ContentCenter(controller, frame);
        return Vector2.Transform(pivot, ControllerMatrixAt(controller, frame));
    }

    /// <summary>
    /// Place a layer's controller pivot so it sits on a sheet point at this frame — the
    /// inverse of <see cref="PivotOnSheet"/>.
    /// </summary>
    public bool SetPivotOnSheet(Layer layer, Vector2 sheet, int frame)
    {
        var controller = PivotControllerOf(layer);
        // A singular controller matrix can't be inverted, so the pivot is left unchanged.
        if (controller.IsNone
            || !Matrix3x2.Invert(ControllerMatrixAt(controller, frame), out var inverse))
            return false;
        SetControllerPivot(controller, Vector2.Transform(sheet, inverse));
        return true;
    }

    /// <summary>
    /// The points a pivot could snap to, best first: the joint with what the layer sits
    /// on, the centre of every ring-like outline, then the centre of the layer's bounds.
    /// Empty when the layer has no shapes.
    /// </summary>
    public IReadOnlyList<PivotSnap> PivotSnaps(Layer layer, int frame)
    {
        var snaps = new List<PivotSnap>();
        var body = SheetShapes(layer, frame);
        if (body.Count == 0) return snaps;
        if (JointPoint(layer, frame) is { } joint)
            snaps.Add(new PivotSnap(joint, PivotSnapKind.Joint));
        foreach (var point in PivotRings(body))
            snaps.Add(new PivotSnap(point, PivotSnapKind.Ring));
        if (BoxOf(body) is { } box)
            snaps.Add(new PivotSnap(new Vector2(box.CenterX, box.CenterY), PivotSnapKind.Center));
        return snaps;
    }

    /// <summary>
    /// The joint between a layer and what it sits on: the centroid of the points both
    /// cover within the overlap of their bounds. Null when either has no shapes or the two
    /// don't overlap.
    /// </summary>
    public Vector2? JointPoint(Layer layer, int frame)
    {
        var body = SheetShapes(layer, frame);
        var above = ParentShapes(layer, frame);
        if (body.Count == 0 || above.Count == 0
            || BoxOf(body) is not { } a || BoxOf(above) is not { } b) return null;
        var left = MathF.Max(a.Left, b.Left);
        var top = MathF.Max(a.Top, b.Top);
        var right = MathF.Min(a.Right, b.Right);
        var bottom = MathF.Min(a.Bottom, b.Bottom);
        // Bounds that only touch count as no overlap.
        if (right <= left || bottom <= top) return null;
        // Sample a 48 by 48 grid over the overlap and average the points both cover.
        const int cells = 48;
        var sum = Vector2.Zero;
        var hits = 0;
        for (var row = 0; row < cells; row++)
            for (var column = 0; column < cells; column++)
            {
                var p = new Vector2(left + (right - left) * (column + .5f) / cells,
                    top + (bottom - top) * (row + .5f) / cells);
                if (!Covers(body, p) || !Covers(above, p)) continue;
                sum += p;
                hits++;
            }
        return hits == 0 ? null : sum / hits;
    }

    /// <summary>The controller's content centre at this frame, else the canvas centre.</summary>
    private Vector2 ContentCenter(NodeId controller, int frame)
    {
        if (ControllerContentBox(controller, frame) is not { } box)
            return new Vector2(Canvas.Width / 2f, Canvas.Height / 2f);
        return new Vector2(box.CenterX, box.CenterY);
    }

    /// <summary>
    /// The shapes of what a layer sits on: every other visible layer driven by the
    /// controller above its own, else the layer below it. Empty when nothing is there.
    /// </summary>
    private List<StrokePoint[]> ParentShapes(Layer layer, int frame)
    {
        var shapes = new List<StrokePoint[]>();
        var controller = PivotControllerOf(layer);
        Span<NodeId> buffer = stackalloc NodeId[1];
        // When the controller's parent is not itself a controller, no sibling layers are gathered
        // and the piece below is used.
        var above = controller.IsNone ? NodeId.None : ParentOf(controller, buffer);
        if (IsController(above))
            foreach (var other in _layers)
            {
                if (ReferenceEquals(other, layer) || !other.IsVisible) continue;
                if (ControllerOf(other) != above) continue;
                shapes.AddRange(SheetShapes(other, frame));
            }
        if (shapes.Count == 0 && PieceBelow(layer) is { } under)
            shapes.AddRange(SheetShapes(under, frame));
        return shapes;
    }

    /// <summary>
    /// A layer's filled or closed shapes at this frame, moved through its total transform.
    /// A raster layer gives its silhouettes.
    /// </summary>
    private static List<StrokePoint[]> SheetShapes(Layer layer, int frame)
    {
        var shapes = new List<StrokePoint[]>();
        var total = layer.TotalTransformAt(frame);
        if (layer.IsRaster)
        {
            var cel = layer.PeekRaster(frame);
            if (cel is not null)
                foreach (var shape in Raster.RasterSilhouette.Of(cel))
                    shapes.Add(PatchCompose.MovePoints(shape.Points, total));
            return shapes;
        }
        foreach (var stroke in layer.Snapshot(frame, deformed: true))
        {
            // Erasers and strokes with fewer than 3 points enclose nothing. Open strokes count
            // only when nearly closed.
            if (stroke.IsEraser || stroke.Points.Count < 3) continue;
            if (!stroke.Fill && !stroke.Closed
                && !FillGeometry.IsNearlyClosed(stroke.Points)) continue;
            shapes.Add(PatchCompose.MovePoints(stroke.Points, total));
        }
        return shapes;
    }

    /// <summary>Whether any shape covers a point.</summary>
    private static bool Covers(List<StrokePoint[]> shapes, Vector2 p)
    {
        foreach (var shape in shapes)
            if (FillGeometry.Inside(shape, p.X, p.Y)) return true;
        return false;
    }

    /// <summary>
    /// The centres of ring-like outlines: at least eight points, each no nearer their
    /// centroid than four fifths of the farthest one's distance, which is under 120.
    /// </summary>
    private static IEnumerable<Vector2> PivotRings(List<StrokePoint[]> shapes)
    {
        foreach (var points in shapes)
        {
            // The centroid of the outline, then how far every vertex sits from it.
            var centre = Vector2.Zero;
            foreach (var p in points) centre += new Vector2(p.X, p.Y);
            centre /= points.Length;
            var min = float.MaxValue;
            var max = 0f;
            foreach (var p in points)
            {
                var r = Vector2.Distance(centre, new Vector2(p.X, p.Y));
                min = MathF.Min(min, r);
                max = MathF.Max(max, r);
            }
            // For example, with a farthest vertex at 50 every vertex must be farther than 40 from
            // the centroid. Max above 2 rules out dots. An empty outline always fails here, since
            // max stays 0.
            if (points.Length >= 8 && max > 2 && min > max * .8f && max < 120)
                yield return centre;
        }
    }
}
