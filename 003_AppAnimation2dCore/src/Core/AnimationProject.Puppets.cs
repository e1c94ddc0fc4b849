using System;
using System.Collections.Generic;
using System.Numerics;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

public sealed partial class AnimationProject
{
    // ---------------- mirrored partners ----------------

    private NodeId PartnerNode(PadTarget target, string name)
    {
        if (target.Kind == PadTargetKind.Controller)
        {
            // Controllers are found by name over all nodes. The first match wins.
            var all = new NodeId[Graph.NodeCount];
            int n = Graph.CopyNodes(all);
            for (int i = 0; i < n; i++)
                if (IsController(all[i]) && Graph.NameOf(all[i]) == name)
                    return all[i];
            return NodeId.None;
        }
        // For a rig target the partner layer must also have a rig of the same pose size. A layer
        // without a rig never matches.
        foreach (var layer in _layers)
            if (layer.Name == name
                && !(target.Kind == PadTargetKind.LayerRig
                    && layer.Rig?.PoseSize != target.RigSize))
                return layer.Node;
        return NodeId.None;
    }

    // ---------------- evaluation ----------------

    /// <summary>Fills a pad's unposed cells and returns how many were filled.
    /// A pad with nothing to fill records no history step.</summary>
    public int FillPad(int id)
    {
        var pad = FindPad(id);
        if (pad is null) return 0;
        var before = pad.Capture();
        int filled = pad.FillUnposed();
        // Nothing filled means no change, so no history step and no change events.
        if (filled == 0) return 0;
        History.Record(new PadStep(this, pad, before, pad.Capture()));
        AfterPadChange(pad);
        return filled;
    }

    /// <summary>For each target, the index of its mirrored counterpart in the
    /// same pad (a leg's left to its right), or itself when there is none.</summary>
    private int[] PadPartners(PosePad pad)
    {
        var result = new int[pad.Targets.Count];
        for (int row = 0; row < result.Length; row++)
        {
            result[row] = row;
            var target = pad.Targets[row];
            // Dead nodes keep themselves as partner.
            if (!Graph.IsAlive(target.Node)) continue;
            string mine = NameOf(target);
            var partner = PadMirror.Partner(mine);
            if (partner is null) continue;
            // When several targets carry the partner name, the last one found is kept.
            for (int other = 0; other < result.Length; other++)
                if (other != row && pad.Targets[other].Kind == target.Kind
                    && NameOf(pad.Targets[other]) == partner)
                    result[row] = other;
        }
        return result;
    }

    /// <summary>The name a target is known by: its layer's own name for a layer,
    /// otherwise the node's name in the graph.</summary>
    private string NameOf(PadTarget target)
    {
        var layer = FindLayer(target.Node);
        return layer is null ? Graph.NameOf(target.Node) : layer.Name;
    }

    /// <summary>A pad's value at a frame; zero when there is no such pad.</summary>
    public Vector2 PadValueAt(int id, float frame)
        => FindPad(id) is { } pad ? pad.ValueAt(frame) : default;

    /// <summary>The bone transform one controller's pads assign at a
    /// frame, or null when none of them pose it there.</summary>
    /// <remarks>Composed across pads in pad order, each pad's pose taken
    /// about the controller's pivot.</remarks>
    public Matrix3x2? PadMatrix(NodeId controller, float frame)
    {
        // With no pads, the index is never built.
        if (_pads.Count == 0 || !PadIndex().TryGetValue(controller, out var links))
            return null;
        Matrix3x2? acc = null;
        foreach (var link in links)
        {
            if (link.Pad.Targets[link.Target].Kind != PadTargetKind.Controller) continue;
            var pose = link.Pad.SampleController(link.Target, link.Pad.ValueAt(frame));
            // Rest poses are skipped, so a controller whose pads all sit at rest yields null
            // rather than an identity matrix.
            if (pose == ControllerPose.Rest) continue;
            var matrix = pose.ToMatrix(ControllerPivot(controller));
            // With System.Numerics row vectors, a * matrix applies the earlier pad's transform
            // first.
            acc = acc is { } a ? a * matrix : matrix;
        }
        return acc;
    }

    /// <summary>The rig offset the pads add to a layer's own pose at a frame: the
    /// sum of every rig target on it sized to its rig, or null when none drives it.</summary>
    private RigPose? PadRigOffset(Layer layer, float frame)
    {
        if (_pads.Count == 0 || layer.Rig is not { IsEmpty: false } rig
            || !PadIndex().TryGetValue(layer.Node, out var links))
            return null;
        Vector2[]? sum = null;
        // One sample buffer is reused across all links.
        var sample = new Vector2[rig.PoseSize];
        foreach (var link in links)
        {
            var target = link.Pad.Targets[link.Target];
            // Targets sized for another rig length are ignored, so a rig whose pose size changed
            // is not driven by stale data.
            if (target.Kind != PadTargetKind.LayerRig || target.RigSize != rig.PoseSize) continue;
            link.Pad.SampleRig(link.Target, link.Pad.ValueAt(frame), sample);
            // Allocated only on the first matching target, so null means no pad drives this rig.
            sum ??= new Vector2[rig.PoseSize];
            for (int i = 0; i < sum.Length; i++) sum[i] += sample[i];
        }
        return sum is null ? null : new RigPose(sum);
    }

    /// <summary>The drawing the pads pick for a layer at a frame, the last
    /// pad that picks one winning; -1 when none does.</summary>
    public int PadDrawingAt(NodeId layer, float frame)
    {
        if (!PadIndex().TryGetValue(layer, out var links)) return -1;
        int current = -1;
        foreach (var link in links)
        {
            if (link.Pad.Targets[link.Target].Kind != PadTargetKind.Drawing) continue;
            int step = link.Pad.SampleDrawing(link.Target, link.Pad.ValueAt(frame));
            // Negative means this pad picks nothing, so an earlier pick stands.
            if (step >= 0) current = step;
        }
        return current;
    }

    /// <summary>Whether any pad drives a node at all.</summary>
    public bool HasPads(NodeId node)
        => PadIndex().ContainsKey(node);

    /// <summary>Which pad drives which node, built on first use; also notes
    /// whether any pad drives a layer's depth.</summary>
    private Dictionary<NodeId, PadLink[]> PadIndex()
    {
        // The cache is cleared whenever a pad changes or is restored, so every lookup sees the
        // current pad list.
        if (_padIndex is not null) return _padIndex;
        var grouped = new Dictionary<NodeId, List<PadLink>>();
        // Reset before every rebuild, so removing the last depth target clears the flag.
        _anyPadDepth = false;
        foreach (var pad in _pads)
            for (int t = 0; t < pad.Targets.Count; t++)
            {
                var node = pad.Targets[t].Node;
                if (!grouped.TryGetValue(node, out var links)) grouped[node] = links = [];
                links.Add(new PadLink(pad, t));
                _anyPadDepth |= pad.Targets[t].Kind == PadTargetKind.Depth;
            }
        var built = new Dictionary<NodeId, PadLink[]>(grouped.Count);
        foreach (var (node, links) in grouped) built[node] = [.. links];
        return _padIndex = built;
    }

    // ---------------- the library itself ----------------

    /// <summary>Applies one whole-pad change as a history step, marking every
    /// controlled node dirty so the next re-evaluation recomputes what that
    /// pose can move without the caller knowing the set.</summary>
    private void MutatePad(PosePad pad, Action<PosePad> change)
    {
        var before = pad.Capture();
        // Captured before the change so a pad whose folder moved can raise StructureChanged.
        var folderBefore = TimelineFolders.PadFolder(Graph, pad);
        change(pad);
        History.Record(new PadStep(this, pad, before, pad.Capture()));
        AfterPadChange(pad);
        AfterPadMoved(pad, folderBefore);
    }

    /// <summary>Announces a structure change when the pad's timeline folder
    /// differs from the one it had before the change.</summary>
    private void AfterPadMoved(PosePad pad, NodeId folderBefore)
    {
        if (TimelineFolders.PadFolder(Graph, pad) != folderBefore)
            StructureChanged?.Invoke();
    }

    /// <summary>Puts a pad at <paramref name="index"/>: a restore at its
    /// recorded position, or a fresh pad at the end.</summary>
    private void InsertPad(PosePad pad, int index)
    {
        // Clamped so a recorded position beyond the current list still inserts, at the end.
        _pads.Insert(Math.Clamp(index, 0, _pads.Count), pad);
        AfterPadChange(pad);
        StructureChanged?.Invoke();
    }

    private void TakePad(PosePad pad)
    {
        // Posing ends first, so _posing never refers to a pad outside the list.
        if (_posing?.pad == pad) EndPosing();
        _pads.Remove(pad);
        AfterPadChange(pad);
        StructureChanged?.Invoke();
    }

    private void AfterPadChange(PosePad pad)
    {
        _padIndex = null;
        MarkTargetsDirty(pad);
        Changed?.Invoke();
    }

    /// <summary>Marks every node the pad drives, and a driven layer's deformer, for re-evaluation.</summary>
    private void MarkTargetsDirty(PosePad pad)
    {
        foreach (var target in pad.Targets)
        {
            Engine.MarkDirty(target.Node);
            var layer = FindLayer(target.Node);
            if (layer is not null && !layer.DeformerNode.IsNone)
                Engine.MarkDirty(layer.DeformerNode);
        }
    }

    internal PosePad RestorePad(int id, PadKind kind, PadState state)
    {
        // An unset or already used id is replaced with a fresh one.
        if (id < 1 || FindPad(id) is not null) id = _nextPadId;
        var pad = new PosePad(id, state.Name, kind, state.Columns, state.Rows);
        LinkPadToCamera(pad);
        // The state is restored with the pad's own dimensions, not the recorded ones.
        pad.Restore(state with { Columns = pad.Columns, Rows = pad.Rows });
        _pads.Add(pad);
        // Keeps the next id above every id in use, including restored ones.
        _nextPadId = Math.Max(_nextPadId, id + 1);
        // Restoring records no history and raises no events. The index is only invalidated.
        _padIndex = null;
        return pad;
    }

    /// <summary>Bytes a pad's state holds, for the history budget.</summary>
    /// <remarks>An estimate, not a measurement.</remarks>
    private static long CostOf(PadState state)
        => 96
            + (long)state.Values.Length * sizeof(float)
            + state.Posed.Length
            + (long)state.Keys.Length * 40;

    // ---------------- a layer's opacity and depth, across a pad ----------------

    /// <summary>Sets one <see cref="PadTargetKind.Opacity"/> target at a cell, adding
    /// the target first when the pad lacks it. False when the pad, the cell or the
    /// layer is missing.</summary>
    public bool SetPadCellOpacity(int id, int cell, NodeId layer, float opacity)
        => SetPadLayerScalar(id, cell, layer, PadTargetKind.Opacity,
            float.IsFinite(opacity) ? Math.Clamp(opacity, 0f, 1f) : 1f);

    /// <summary>Sets one <see cref="PadTargetKind.Depth"/> target at a cell: a
    /// layer's depth offset, clamped to plus or minus <see cref="MaxDepth"/>.</summary>
    public bool SetPadCellDepth(int id, int cell, NodeId layer, float depth)
        => SetPadLayerScalar(id, cell, layer, PadTargetKind.Depth,
            float.IsFinite(depth) ? Math.Clamp(depth, -MaxDepth, MaxDepth) : 0f);

    /// <summary>Where the cell holds one layer's opacity, or 1 when the pad does not
    /// drive it there: a layer a pad never names is untouched, never zeroed.</summary>
    public float PadCellOpacity(int id, int cell, NodeId layer)
        => PadLayerScalar(id, cell, layer, PadTargetKind.Opacity, rest: 1);

    /// <summary>Where the cell holds one layer's depth, or 0 when the pad does not
    /// drive it there.</summary>
    public float PadCellDepth(int id, int cell, NodeId layer)
        => PadLayerScalar(id, cell, layer, PadTargetKind.Depth, rest: 0);

    /// <summary>The opacity the pads give a layer at a time: the product of every
    /// opacity target on it, each clamped to [0, 1]; 1 when none drives it.</summary>
    public float PadOpacityAt(Layer layer, float time)
    {
        if (_pads.Count == 0 || !PadIndex().TryGetValue(layer.Node, out var links))
            return 1;
        // Opacities multiply, so two pads at 0.5 give 0.25 and any pad at 0 hides the layer.
        float opacity = 1;
        foreach (var link in links)
            if (link.Pad.Targets[link.Target].Kind == PadTargetKind.Opacity)
                opacity *= Math.Clamp(link.Pad.SampleScalar(link.Target, link.Pad.ValueAt(time)), 0f, 1f);
        return opacity;
    }

    /// <summary>The depth offset the pads give a layer at a time: the sum over
    /// every depth target on it; 0 when none drives it.</summary>
    public float PadDepthAt(Layer layer, float time)
    {
        if (_pads.Count == 0 || !PadIndex().TryGetValue(layer.Node, out var links))
            return 0;
        float depth = 0;
        foreach (var link in links)
            if (link.Pad.Targets[link.Target].Kind == PadTargetKind.Depth)
                depth += link.Pad.ThresholdScalar(link.Target, link.Pad.ValueAt(time));
        return depth;
    }

    /// <summary>The layers in the order they are drawn at a time. Without pad
    /// depth or orbit sorting this is the layer list itself; otherwise each layer
    /// is sorted by its index plus its pad depth and orbit offset.</summary>
    public IReadOnlyList<Layer> LayersInDrawOrder(float time)
    {
        // Called for its side effect: _anyPadDepth is only current once the index has been built.
        PadIndex();
        bool orbit = OrbitSortsAt(time);
        // Returns the live layer list itself, not a copy.
        if (!_anyPadDepth && !orbit) return _layers;
        var keys = new float[_layers.Count];
        for (int i = 0; i < keys.Length; i++)
            keys[i] = i + PadDepthAt(_layers[i], time) + (orbit ? OrbitSortAt(_layers[i], time) : 0f);
        var ordered = new Layer[_layers.Count];
        _layers.CopyTo(ordered);
        DepthOrder.Sort<Layer>(keys, ordered);
        return ordered;
    }

    /// <summary>The layers a click can pick at a time, topmost first: visible,
    /// unlocked, and soloed while any solo is active.</summary>
    public List<Layer> LayersToPick(float time)
    {
        var drawn = LayersInDrawOrder(time);
        var result = new List<Layer>(drawn.Count);
        // Walks from the last drawn to the first, so the topmost layer comes first.
        for (int i = drawn.Count - 1; i >= 0; i--)
        {
            var layer = drawn[i];
            if (layer.IsVisible && !layer.IsLocked && (!SoloActive || layer.IsSolo))
                result.Add(layer);
        }
        return result;
    }

    /// <summary>Sets one layer scalar target at a cell as a history step, adding
    /// the target when the pad lacks it.</summary>
    private bool SetPadLayerScalar(int id, int cell, NodeId layer, PadTargetKind kind, float value)
    {
        var pad = FindPad(id);
        // The unsigned cast rejects negative and too-large cells in one compare.
        if (pad is null || (uint)cell >= (uint)pad.CellCount || FindLayer(layer) is null)
            return false;
        MutatePad(pad, p =>
        {
            int t = p.IndexOf(kind, layer);
            // AddTarget appends, so the new target sits at the last index.
            if (t < 0) { p.AddTarget(new PadTarget(kind, layer)); t = p.Targets.Count - 1; }
            p.SetCellScalar(cell, t, value);
        });
        return true;
    }

    /// <summary>One layer's scalar at a cell, or <paramref name="rest"/> when the
    /// pad does not drive it there.</summary>
    private float PadLayerScalar(int id, int cell, NodeId layer, PadTargetKind kind, float rest)
    {
        var pad = FindPad(id);
        if (pad is null || (uint)cell >= (uint)pad.CellCount) return rest;
        int t = pad.IndexOf(kind, layer);
        return t < 0 ? rest : pad.CellScalar(cell, t);
    }

    // ---------------- posing a control for one cell ----------------

    /// <summary>The pad being posed, or 0 when none is; its cell, or -1.</summary>
    public int PosingPadId => _posing?.pad.Id ?? 0;
    public int PosingCell => _posing?.cell ?? -1;

    /// <summary>Whether a cell is being posed, so controller edits go to it rather than to the keys.</summary>
    public bool IsPosing => _posing is not null;

    /// <summary>Starts posing a cell: the pad's preview moves to the cell's
    /// position, and manipulator edits go to that cell until
    /// <see cref="EndPosing"/>.</summary>
    public bool BeginPosing(int id, int cell)
    {
        var pad = FindPad(id);
        if (pad is null || (uint)cell >= (uint)pad.CellCount) return false;
        // Ends any earlier posing so that pad's preview is cleared before the new one is set.
        EndPosing();
        _posing = (pad, cell);
        pad.Preview = pad.CellPosition(cell);
        // Moving the preview changes the pad's value, so its targets must be re-evaluated.
        AfterPadChange(pad);
        return true;
    }

    /// <summary>Stops posing, clearing the pad's preview.</summary>
    public void EndPosing()
    {
        if (_posing is not var (pad, _)) return;
        _posing = null;
        pad.Preview = null;
        AfterPadChange(pad);
    }

    /// <summary>The controller's evaluated pose at a frame, with the cell being
    /// posed laid over it when that cell drives the controller.</summary>
    public ControllerPose ControllerEditPose(NodeId controller, int frame)
    {
        var pose = ControllerMotion(controller).PoseAt(frame);
        if (_posing is not var (pad, cell)) return pose;
        int t = pad.IndexOf(PadTargetKind.Controller, controller);
        // The posed cell's controller offset is laid over the keyed pose only when this pad
        // targets the controller.
        return t < 0 ? pose : pose.Plus(pad.CellController(cell, t));
    }

    /// <summary>A controller manipulator's inverse solve while a puppet cell is
    /// being posed: the offset that makes the rendered controller reach the cell's
    /// target is what the pad STORES.</summary>
    private bool TryPoseController(NodeId controller, int frame, ControllerPose pose)
    {
        // A pad still held in _posing but no longer in the list takes no edits.
        if (_posing is not var (pad, cell) || !_pads.Contains(pad)) return false;
        var now = ControllerMotion(controller).PoseAt(frame);
        // The pad stores a difference from the keyed pose. ControllerEditPose adds it back, so
        // keyed 10 plus stored 5 shows the requested 15.
        var offset = pose.Minus(now);
        MutatePad(pad, p =>
        {
            int t = p.IndexOf(PadTargetKind.Controller, controller);
            if (t < 0) { p.AddTarget(new PadTarget(PadTargetKind.Controller, controller)); t = p.Targets.Count - 1; }
            p.SetCellController(cell, t, offset);
        });
        return true;
    }

    /// <summary>The pads' rig offset for a layer at a frame while a cell is being
    /// posed; null otherwise.</summary>
    private RigPose? RigEditOffset(Layer layer, float frame)
        => _posing is null ? null : RigPoseForLayer(layer, frame);

    /// <summary>Consumes a rig solve while a cell is being posed: stores the offset
    /// that leaves the solved pose in the viewport, with the cell's own earlier
    /// contribution taken out of the pads' baseline.</summary>
    private bool TryPoseRig(Layer layer, int frame, RigPose pose)
    {
        if (_posing is not var (pad, cell) || !_pads.Contains(pad)
            || layer.Rig is not { IsEmpty: false } rig || pose.Length != rig.PoseSize)
            return false;
        var cellPad = pad;
        int t = cellPad.IndexOf(PadTargetKind.LayerRig, layer.Node);
        // A missing target, or one sized for a different rig, contributes nothing. Its old values
        // do not match the rig's current pose length.
        var p = t < 0 || cellPad.Targets[t].RigSize != rig.PoseSize
            ? RigPose.Zero(rig.PoseSize)
            : cellPad.CellRig(cell, t);
        var rest = RigEditOffset(layer, frame);
        // The baseline takes this cell's earlier value out of the pads' total. Otherwise the cell
        // would count its own old offset as someone else's and drift on every drag.
        var baseline = rest is null ? RigPose.Zero(rig.PoseSize) : RigPose.Add(rest, Negate(p));
        // The stored offset is the solved pose minus the layer's own keyed pose minus what the
        // other pads already add. For example, solved 5, keyed 3, pads total 1.5 of which this
        // cell holds 0.5: the baseline is 1 and the cell stores 1, so 3 + 1 + 1 renders 5.
        var offset = RigPose.Add(RigPose.Add(pose, Negate(rig.PoseAt(frame))), Negate(baseline));
        MutatePad(cellPad, p =>
        {
            int t = p.IndexOf(PadTargetKind.LayerRig, layer.Node);
            // A target sized for an older rig is dropped and re-added at the current size. Its
            // stored cells are lost rather than reinterpreted.
            if (t >= 0 && p.Targets[t].RigSize != rig.PoseSize) { p.RemoveTarget(t); t = -1; }
            if (t < 0) { p.AddTarget(new PadTarget(PadTargetKind.LayerRig, layer.Node, rig.PoseSize)); t = p.Targets.Count - 1; }
            p.SetCellRig(cell, t, offset);
        });
        return true;
    }

    private static RigPose Negate(RigPose pose)
    {
        var values = new Vector2[pose.Length];
        for (int i = 0; i < values.Length; i++) values[i] = -pose.Values[i];
        return new RigPose(values);
    }

    public IReadOnlyList<PosePad> Pads => _pads;

    public PosePad? FindPad(int id)
    {
        foreach (var pad in _pads)
            if (pad.Id == id)
                return pad;
        return null;
    }

    // ---------------- structure ----------------

    public PosePad AddPad(string name, PadKind kind, int columns, int rows = 1, params IEnumerable<NodeId> nodes)
    {
        var pad = new PosePad(_nextPadId++, name, kind, columns, rows);
        LinkPadToCamera(pad);
        // Unknown nodes and targets already in the pad are skipped.
        foreach (var node in nodes)
            if (TargetFor(node) is { } target && pad.IndexOf(target.Kind, target.Node) < 0)
                pad.AddTarget(target);
        InsertPad(pad, _pads.Count);
        // InsertPad put the pad at the end, so its index is Count - 1.
        History.Record(new PadListStep(this, pad, _pads.Count - 1, Adding: true));
        return pad;
    }

    public bool RemovePad(int id)
    {
        if (FindPad(id) is not { } pad) return false;
        // The position is taken before removal so undo can put the pad back where it was.
        int index = _pads.IndexOf(pad);
        TakePad(pad);
        History.Record(new PadListStep(this, pad, index, Adding: false));
        return true;
    }

    /// <summary>Adds the target a node stands for. False for an unknown node
    /// or one already in the pad.</summary>
    public bool AddPadTarget(int id, NodeId node)
    {
        if (FindPad(id) is not { } pad
            || TargetFor(node) is not { } target
            || pad.IndexOf(target.Kind, target.Node) >= 0)
            return false;
        MutatePad(pad, p => p.AddTarget(target));
        return true;
    }

    public bool AddPadDrawingTarget(int id, NodeId layer)
    {
        if (FindPad(id) is not { } pad
            || FindLayer(layer) is not { IsRaster: false }
            || pad.IndexOf(PadTargetKind.Drawing, layer) >= 0)
            return false;
        MutatePad(pad, p => p.AddTarget(new PadTarget(PadTargetKind.Drawing, layer)));
        return true;
    }

    public bool RemovePadTarget(int id, int target)
    {
        if (FindPad(id) is not { } pad || (uint)target >= (uint)pad.Targets.Count)
            return false;
        // Marks the targets dirty before the removal. Once the target is gone, MutatePad's own
        // dirty pass no longer sees its node, which would then keep its stale driven pose.
        MarkTargetsDirty(pad);
        MutatePad(pad, p => p.RemoveTarget(target));
        return true;
    }

    public void RenamePad(int id, string name)
    {
        if (FindPad(id) is { } pad && pad.Name != name)
            MutatePad(pad, p => p.Name = name);
    }

    public void SetPadInterpolation(int id, PadInterpolation mode)
    {
        if (FindPad(id) is { } pad && pad.Interpolation != mode)
            MutatePad(pad, p => p.Interpolation = mode);
    }

    public void SetPadDrawingThreshold(int id, float threshold)
    {
        // Clamped before comparing, so a threshold that clamps to the current one records no step.
        var clamped = PosePad.ClampThreshold(threshold);
        if (FindPad(id) is { } pad && pad.DrawingThreshold != clamped)
            MutatePad(pad, p => p.DrawingThreshold = clamped);
    }

    // ---------------- cells ----------------

    public bool SetPadCellController(int id, int cell, NodeId controller, ControllerPose pose)
    {
        if (!TryCell(id, cell, PadTargetKind.Controller, controller, out var pad, out var t)) return false;
        MutatePad(pad, p => p.SetCellController(cell, t, pose));
        return true;
    }

    public bool SetPadCellRig(int id, int cell, NodeId layer, RigPose pose)
    {
        if (!TryCell(id, cell, PadTargetKind.LayerRig, layer, out var pad, out var t)
            || pose.Length != pad.Targets[t].RigSize)
            return false;
        MutatePad(pad, p => p.SetCellRig(cell, t, pose));
        return true;
    }

    public bool SetPadCellDrawing(int id, int cell, NodeId layer, int alternate)
    {
        if (!TryCell(id, cell, PadTargetKind.Drawing, layer, out var pad, out var t)) return false;
        MutatePad(pad, p => p.SetCellDrawing(cell, t, alternate));
        return true;
    }

    public bool ResetPadCell(int id, int cell)
    {
        if (FindPad(id) is not { } pad || (uint)cell >= (uint)pad.CellCount) return false;
        MutatePad(pad, p => p.ResetCell(cell));
        return true;
    }

    public void SetPadKey(int id, int frame, Vector2 value, bool nearestTurn = true)
    {
        // Negative frames are ignored.
        if (frame < 0 || FindPad(id) is not { } pad) return;
        // A cyclic pad keeps only X, moved to the turn nearest the frame, and its Y is zeroed.
        if (pad.IsCyclic && nearestTurn)
            value = new Vector2(NearestTurn(pad, frame, value.X), 0);
        // Keys are stored as an offset from the pad's rest after normalizing.
        var offset = pad.Normalize(value) - pad.Rest;
        MutatePad(pad, p => p.Track.Set(frame, offset.X, offset.Y));
    }

    public bool RemovePadKey(int id, int frame)
    {
        if (FindPad(id) is not { } pad || pad.Track.KeyAt(frame) is null) return false;
        MutatePad(pad, p => p.Track.Remove(frame));
        return true;
    }

    public bool MovePadKey(int id, int from, int to)
    {
        // A move onto the same frame is refused, so it records no history step.
        if (FindPad(id) is not { } pad || from == to || to < 0 || pad.Track.KeyAt(from) is null)
            return false;
        MutatePad(pad, p => p.Track.Move(from, to));
        return true;
    }
}
