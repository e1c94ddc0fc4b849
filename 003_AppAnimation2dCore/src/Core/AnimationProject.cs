using System;
using System.Collections.Generic;
using System.Linq;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;

namespace AppAnimation2d.Core;

/// <summary>A 2D animation project — a stack of layers over a frame count.</summary>
public sealed partial class AnimationProject
{
    /// <summary>Duplicate a set of nodes — each alive drawing, controller, guide, mask or effect — offset by (dx,dy), with names from `copyName`. An edge between two duplicates is rewired between the copies; an edge with one end outside the set joins the copy to that outside node, unless that node is a deformer. Returns the copies.</summary>
    public List<NodeId> DuplicateNodes(IReadOnlyCollection<NodeId> nodes, float dx, float dy, Func<string, string> copyName)
    {
        var map = new Dictionary<NodeId, NodeId>();
        // One history group, so the copies, their moves and their edges undo as a single step.
        using (History.Group())
        {
            foreach (var id in nodes)
            {
                if (!Graph.IsAlive(id)) continue;
                NodeId copy = DuplicateOne(id, copyName);
                // Kinds DuplicateOne refuses yield None. They get no map entry, so they are
                // neither moved nor wired.
                if (copy.IsNone) continue;
                map[id] = copy;
                var (x, y) = Graph.PositionOf(id);
                // Most copies are created at (0,0), so the copy is placed at the original's
                // position plus the offset.
                MoveNodes([(copy, x + dx, y + dy)]);
            }
            // Edges are copied only after every copy exists. That way an edge between two members
            // of the set is remapped whatever order `nodes` came in.
            CopyEdges(map);
        }
        return [.. map.Values];
    }

    private NodeId DuplicateOne(NodeId id, Func<string, string> copyName)
    {
        string name = copyName(Graph.NameOf(id));
        switch (Graph.KindOf(id))
        {
            case NodeKind.Drawing:
                var layer = FindLayer(id);
                // A drawing node with no layer cannot be duplicated.
                return layer is null ? NodeId.None : DuplicateLayer(layer, name).Node;
            case NodeKind.Peg:
                var peg = AddNode(NodeKind.Peg, name, 0, 0);
                var source = ControllerMotion(id);   // deep copy through Snapshot, never aliased
                // The pivot is set separately from the restored snapshot.
                MutateController(peg, t => { t.Restore(source.Snapshot()); t.Pivot = source.Pivot; });
                return peg;
            case NodeKind.Guide:
                if (_guides.Of(id) is { } g)
                {
                    var copy = AddGuideNode(g.Guide.Kind, name, 0, 0);
                    WriteGuides(_guides.With(g with { Node = copy }));
                    return copy;
                }
                return NodeId.None;
            case NodeKind.Mask:
                return AddNode(NodeKind.Mask, name, 0, 0);
            case NodeKind.Effect:
                var fx = AddEffectNode(EffectOf(id), name, 0, 0);
                // AddEffectNode already wrote the resting settings; only keys remain to be copied.
                CopyEffectKeys(id, fx);
                return fx;
            default:
                return NodeId.None;
        }
    }

    /// <summary>Insert a new layer right above `source` and copy its content into it.</summary>
    private Layer DuplicateLayer(Layer source, string name)
    {
        var copy = NewLayer(name);
        if (source.IsRaster) copy.MakeRaster();   // before the content copy
        InsertLayer(_layers.IndexOf(source) + 1, copy);
        copy.CopyContentFrom(source);
        return copy;
    }

    /// <summary>Copy every non-deformer edge touching the source set, remapped where its other endpoint was also duplicated.</summary>
    private void CopyEdges(Dictionary<NodeId, NodeId> map)
    {
        // Snapshot the edges first, because ConnectNodes adds edges during the loop and those new
        // edges must not be visited or change the enumeration.
        foreach (var e in Graph.Edges.ToArray())
        {
            bool fromCopied = map.TryGetValue(e.From, out var fromCopy);
            bool toCopied = map.TryGetValue(e.To, out var toCopy);
            if (!fromCopied && !toCopied) continue;
            // This checks the endpoint that stays outside the set. Deformers are never duplicated,
            // so when both ends were copied neither end is a deformer.
            if (Graph.KindOf(fromCopied ? e.To : e.From) == NodeKind.Deformer) continue;
            ConnectNodes(fromCopied ? fromCopy : e.From, e.FromPort, toCopied ? toCopy : e.To, e.ToPort);
        }
    }

    // ---- Effect nodes: live image-filter nodes in the compositing graph ----

    /// <summary>An effect node's settings at time `time` — the resting settings, or the keyed track's value there when it has keys; the default blur settings for a node without an entry.</summary>
    public EffectSettings EffectAt(NodeId id, float time)
    {
        var entry = _effects.EntryOf(id);
        return entry is null ? EffectSettings.Default(EffectKind.Blur) : entry.HasKeys ? EffectTrack.At(entry.Keys, time) : entry.Settings;
    }

    /// <summary>An effect's keys; empty when it has none.</summary>
    public IReadOnlyList<EffectKey> EffectKeys(NodeId id) => _effects.EntryOf(id)?.Keys ?? NoEffectKeys;

    /// <summary>Does a node's effect entry carry keys?</summary>
    public bool HasEffectKeys(NodeId id)
        => _effects.EntryOf(id)?.HasKeys == true;

    /// <summary>The effect track's key at exactly `frame`; null when that frame carries no key.</summary>
    public EffectKey EffectKeyAt(NodeId id, int frame)
    {
        foreach (var key in EffectKeys(id))
        {
            // Returns the first key found at that frame.
            if (key.Frame == frame) return key;
        }
        return null;
    }

    /// <summary>The key whose outgoing segment covers `frame` — the key at the frame itself, else the one before it; null before the track's first key and after its last.</summary>
    public EffectKey EffectSegmentStart(NodeId id, int frame)
    {
        // This assumes keys in ascending frame order. With keys at 0, 10 and 20: frame 5 gives key
        // 0, frame 10 gives key 10, and frame 25 runs off the end and gives null.
        EffectKey start = null;
        foreach (var key in EffectKeys(id))
        {
            if (key.Frame == frame) return key;
            if (key.Frame > frame) return start;
            start = key;
        }
        return null;
    }

    /// <summary>Key `settings` at `frame`. A non-effect node or a negative frame does nothing.</summary>
    public void SetEffectKey(NodeId id, int frame, EffectSettings settings, string coalesce = null)
    {
        // Only negative frames are rejected; frames past FrameCount are still keyed.
        if (!IsEffect(id) || frame < 0) return;
        var entry = EntryFor(id);
        // Settings are normalized before storing so WriteEntry's equality check compares
        // normalized values.
        WriteEntry(entry with { Keys = EffectTrack.With(entry.Keys, frame, settings.Normalized()) }, coalesce);
    }

    /// <summary>The pad edit verb: keyed effects re-key the frame; an unkeyed effect adopts the settings as its resting settings.</summary>
    public void EditEffect(NodeId id, int frame, EffectSettings settings, string coalesce = null)
    {
        if (HasEffectKeys(id))
            SetEffectKey(id, frame, settings, coalesce);
        else
            SetEffect(id, settings, coalesce);
    }

    /// <summary>Reset: drop the keys and adopt `settings` as the resting ones, in one step.</summary>
    public void ResetEffect(NodeId id, EffectSettings settings)
    {
        if (IsEffect(id))
            WriteEntry(new EffectEntry(id, settings.Normalized()));
    }

    /// <summary>Delete the key at `frame`.</summary>
    public bool RemoveEffectKey(NodeId id, int frame)
    {
        var key = EffectKeyAt(id, frame);
        if (key is null) return false;
        var rest = EffectTrack.Without(EntryFor(id).Keys, frame);
        // An emptied track keeps its last settings as the resting ones.
        var entry = rest.Length > 0 ? EntryFor(id) with { Keys = rest } : new EffectEntry(id, key.Settings);
        WriteEntry(entry);
        return true;
    }

    /// <summary>Move the key at `from` to frame `to`.</summary>
    public bool MoveEffectKey(NodeId id, int from, int to)
    {
        if (from == to || to < 0 || EffectKeyAt(id, from) is null) return false;
        WriteEntry(EntryFor(id) with { Keys = EffectTrack.Moved(EntryFor(id).Keys, from, to) });
        return true;
    }

    /// <summary>Set the easing of the segment leaving the key at `frame`; no-op when there is no key there or the curve is unchanged.</summary>
    public void SetEffectKeyCurve(NodeId id, int frame, EaseCurve curve)
    {
        var key = EffectKeyAt(id, frame);
        // Comparing against CurveOrDefault makes setting the default curve on a key with no curve
        // a no-op.
        if (key is null || key.CurveOrDefault == curve) return;
        WriteEntry(EntryFor(id) with
        {
            Keys = EffectKeys(id).Select(k => k.Frame != frame ? k : k with { Curve = curve }).ToArray()
        });
    }

    /// <summary>Drop ALL effect keys, leaving the settings at `frame` as the resting ones — one undo step; nothing to clear is a no-op.</summary>
    public void ClearEffectKeys(NodeId id, int frame)
    {
        if (HasEffectKeys(id))
            WriteEntry(new EffectEntry(id, EffectAt(id, frame)));
    }

    /// <summary>The node's bank entry — live, else a default blur entry without keys.</summary>
    private EffectEntry EntryFor(NodeId id)
        => _effects.EntryOf(id) ?? new EffectEntry(id, EffectSettings.Default(EffectKind.Blur));

    private void ShiftEffects(FrameShift shift)
    {
        // Each WriteEntry assigns a new bank to _effects. The foreach keeps enumerating the
        // Entries it read when the loop started.
        foreach (var entry in _effects.Entries)
        {
            // Unkeyed entries have nothing to shift, and entries of dead or non-effect nodes are
            // left alone.
            if (!entry.HasKeys || !IsEffect(entry.Node)) continue;
            var keys = EffectTrack.Shifted(entry.Keys, shift);
            // A track shifted empty keeps the settings at the shift point as its resting ones.
            var shifted = keys.Length > 0 ? entry with { Keys = keys } : new EffectEntry(entry.Node, EffectAt(entry.Node, shift.From));
            WriteEntry(shifted);
        }
    }

    private void CopyEffectKeys(NodeId from, NodeId to)
    {
        var entry = _effects.EntryOf(from);
        // An unkeyed source leaves the copy with just the resting settings AddEffectNode wrote.
        if (entry is not null && entry.HasKeys)
            WriteEntry(entry with { Node = to });
    }

    /// <summary>Key a preset over the frames `from`..`to` (clamped to the timeline): keys inside the range are replaced by an on/off transition — In, Out, or a pulse that peaks a quarter of the way in. One undo step.</summary>
    public void ApplyEffectRecipe(NodeId id, EffectRecipe recipe, int from, int to)
    {
        if (!IsEffect(id)) return;
        // Order and clamp the range; `from` is kept until `to` has been computed from it. With
        // from 30, to 5 and 20 frames, the range becomes 5..19.
        int start = Math.Clamp(Math.Min(from, to), 0, FrameCount - 1);
        to = Math.Clamp(Math.Max(from, to), 0, FrameCount - 1);
        from = start;
        // A range that collapses to one frame, including both ends clamping to the same edge, keys
        // nothing.
        if (to == from) return;
        using (History.Group())
        {
            // Copy the keys first, because RemoveEffectKey rewrites the track being read.
            foreach (var key in EffectKeys(id).ToArray())
                if (key.Frame >= from && key.Frame <= to)
                    RemoveEffectKey(id, key.Frame);
            // Read after the removals, so the settings at `from` no longer reflect keys inside the
            // range.
            var on = EffectOn(EffectAt(id, from));
            var off = EffectOff(on);
            switch (recipe)
            {
                case EffectRecipe.In:
                    Keyed(id, from, on, EaseCurve.EaseOut);
                    Keyed(id, to, off, null);
                    break;
                case EffectRecipe.Out:
                    Keyed(id, from, off, EaseCurve.EaseIn);
                    Keyed(id, to, on, null);
                    break;
                default:
                    // The peak falls a quarter of the way in but at least one frame after `from`.
                    // For example, 0..20 peaks at 5 and 0..3 peaks at 1.
                    int peak = from + Math.Max(1, (to - from) / 4);
                    Keyed(id, from, off, EaseCurve.EaseOut);
                    Keyed(id, peak, on, EaseCurve.EaseInOut);
                    Keyed(id, to, off, null);
                    break;
            }
        }
    }

    private void Keyed(NodeId id, int frame, EffectSettings settings, EaseCurve curve)
    {
        SetEffectKey(id, frame, settings);
        // The curve is applied after the key exists, since SetEffectKeyCurve ignores frames
        // without a key. A null curve leaves the key's own.
        if (curve is not null) SetEffectKeyCurve(id, frame, curve);
    }

    /// <summary>Settings with a visible effect: `now` itself when it already shows, else the kind's defaults carrying over what they share with `now`, its center, and — for glow, shadow and shade — its color.</summary>
    private static EffectSettings EffectOn(EffectSettings now)
    {
        if (!IsOff(now)) return now;
        // A blur keeps its mode by taking that mode's defaults.
        var fresh = now.Kind == EffectKind.Blur ? EffectSettings.Blur(now.Mode) : EffectSettings.Default(now.Kind);
        return EffectTrack.SharedFrom(fresh, now) with
        {
            CenterX = now.CenterX,
            CenterY = now.CenterY,
            Color = fresh.Kind is EffectKind.Glow or EffectKind.Shadow or EffectKind.Shade ? now.Color : fresh.Color,
        };
    }

    /// <summary>The same settings with the kind's visible parameters zeroed.</summary>
    public static EffectSettings EffectOff(EffectSettings s) => s.Kind switch
    {
        EffectKind.Blur => s.Mode switch
        {
            BlurMode.Radial => s with { Amount = 0 },
            BlurMode.Spin => s with { Angle = 0 },
            _ => s with { Radius = 0 },
        },
        EffectKind.Glow or EffectKind.Shadow => s with { Strength = 0 },
        EffectKind.Shade => s with { Strength = 0, Light = 0 },
        EffectKind.Color => s with { Brightness = 0, Contrast = 0, Saturation = 0 },
        _ => s with { Opacity = 1 },
    };

    /// <summary>
    /// EffectSettings is a record, so == compares values. Settings count as off when zeroing the
    /// visible parameters changes nothing.
    /// </summary>
    private static bool IsOff(EffectSettings s) => EffectOff(s) == s;

    /// <summary>Create an effect node of any kind with its default settings.</summary>
    public NodeId AddEffectNode(EffectKind kind, string name, float x, float y)
        => AddEffectNode(EffectSettings.Default(kind), name, x, y);

    /// <summary>Create an effect node with explicit settings — one step covering the node's settings write, so an undo removes the node and its settings together.</summary>
    public NodeId AddEffectNode(EffectSettings settings, string name, float x, float y)
    {
        using (History.Group())
        {
            // A null name falls back to "Effect".
            var id = AddNode(NodeKind.Effect, name ?? "Effect", x, y);
            WriteEffect(id, settings.Normalized());
            return id;
        }
    }

    /// <summary>An effect node's resting settings; the default blur settings when the node has none.</summary>
    public EffectSettings EffectOf(NodeId id)
        => _effects.Of(id) ?? EffectSettings.Default(EffectKind.Blur);

    /// <summary>Set an effect's settings — a no-op for a non-effect node or an unchanged value. Writes sharing a `coalesce` key fold into one history step.</summary>
    public void SetEffect(NodeId id, EffectSettings settings, string coalesce = null)
    {
        if (!IsEffect(id)) return;
        WriteEffect(id, settings.Normalized(), coalesce);
    }

    /// <summary>The effect bank, and adopting a whole one — the snapshot-restore path.</summary>
    internal EffectBank Effects => _effects;
    /// <summary>
    /// The bank is replaced outright. No history step is recorded and Changed is not raised.
    /// </summary>
    internal void AdoptEffects(EffectBank bank) => _effects = bank;

    // The single settings write: an unchanged value writes nothing, anything else is recorded as an effect-bank step.
    private void WriteEffect(NodeId id, EffectSettings settings, string coalesce = null)
    {
        // An unchanged value writes nothing, so no history step is recorded.
        if (_effects.Of(id) == settings) return;
        Record(_effects.With(id, settings), id, coalesce);
    }

    /// <summary>Write a grouped entry (settings plus keys) as an effect-bank step; a value-identical repeat writes nothing.</summary>
    private void WriteEntry(EffectEntry entry, string coalesce = null)
    {
        var current = _effects.EntryOf(entry.Node);
        // A node without an entry is always written.
        if (current is not null && current.Settings == entry.Settings && SameKeys(current.Keys, entry.Keys)) return;
        Record(_effects.With(entry), entry.Node, coalesce);
    }

    private static bool SameKeys(EffectKey[] a, EffectKey[] b)
        => (a ?? []).AsSpan().SequenceEqual(b ?? []);

    /// <summary>The one effect-bank record tail: advance the bank, record the step, fan the change.</summary>
    private void Record(EffectBank next, NodeId id, string coalesce)
    {
        // The bank is swapped before the step is recorded, so the step holds both banks. Listeners
        // run afterward and see the new bank.
        var prev = _effects;
        _effects = next;
        History.Record(new EffectBankStep(this, prev, _effects, coalesce));
        AfterEffectChange(id);
    }
    private void AfterEffectChange(NodeId id)
    {
        // A dead node is not marked dirty, but Changed still fires.
        if (Graph.IsAlive(id)) Engine.MarkDirty(id);
        Changed?.Invoke();
    }

    // ---- Node bypass: the unified disable model ----

    /// <summary>Whether a live node carries the Disabled flag.</summary>
    public bool IsBypassed(NodeId id)
        => Graph.IsAlive(id) && Graph.HasFlag(id, NodeFlags.Disabled);

    /// <summary>Bypass or restore a node through its Disabled flag; no-op for a node that cannot be bypassed.</summary>
    public void SetBypass(NodeId id, bool bypass)
    {
        if (CanBypass(id)) SetNodeFlag(id, NodeFlags.Disabled, bypass);
    }

    /// <summary>Whether a node is the unified effect primitive.</summary>
    public bool IsEffect(NodeId id)
        => Graph.IsAlive(id) && Graph.KindOf(id) == NodeKind.Effect;

    /// <summary>Whether a node is one of the layer-wrapper primitives (Effect, Mask).</summary>
    public bool IsWrapper(NodeId id)
        => Graph.IsAlive(id) && (Graph.KindOf(id) == NodeKind.Effect || Graph.KindOf(id) == NodeKind.Mask);

    /// <summary>Whether a node can be bypassed: live peg, deformer, camera, mask, effect and attach nodes.</summary>
    public bool CanBypass(NodeId id)
        => Graph.IsAlive(id) && Graph.KindOf(id) is NodeKind.Peg or NodeKind.Deformer or NodeKind.Camera
            or NodeKind.Mask or NodeKind.Effect or NodeKind.Attach;

    /// <summary>The first blur effect in a layer's wrapper chain; None when there is none.</summary>
    public NodeId FocusEffectOf(Layer layer)
    {
        foreach (var id in WrapperChainOf(layer))
            if (IsEffect(id) && EffectAt(id, 0).Kind == EffectKind.Blur)
                return id;
        return NodeId.None;
    }

    /// <summary>The layer's blur effect, adding one with `mode` when it has none.</summary>
    public NodeId EnsureFocusEffect(Layer layer, BlurMode mode, string name = null)
    {
        var existing = FocusEffectOf(layer);
        if (!existing.IsNone) return existing;
        return AddEffectToLayer(layer, EffectSettings.Blur(mode), name);
    }

    /// <summary>Insert a new effect node on the cable leading from the layer's output toward the display; None when there is no such cable or the insert fails.</summary>
    public NodeId AddEffectToLayer(Layer layer, EffectSettings settings, string name = null)
    {
        // With no cable, return before anything enters history.
        if (OutputCable(layer) is not { } cable) return NodeId.None;
        using (History.Group())
        {
            var (x, y) = Graph.PositionOf(OutputNodeOf(layer));
            var id = AddEffectNode(settings, name, x + 40, y - GuideQuarter);
            if (InsertOnCable(id, cable)) return id;
            // A failed insert removes the new node inside the same group, so no stray node
            // survives an undo.
            RemoveNode(id);
            return NodeId.None;
        }
    }

    private Edge? OutputCable(Layer layer)
    {
        var output = OutputNodeOf(layer);
        // When several edges qualify, the first in Graph.Edges order wins.
        foreach (var edge in Graph.Edges)
            if (edge.From == output && Graph.Reaches(edge.To, DisplayNode))
                return edge;
        return null;
    }

    public event Action FrameRatesChanged;

    /// <summary>Set the authoring and output frame rates (clamped) as one undo step; no-op when both are unchanged.</summary>
    public void SetFrameRates(int authorFps, int outputFps)
    {
        var next = (ProjectTime.ClampFps(authorFps), ProjectTime.ClampFps(outputFps));
        var prev = (AuthorFps, OutputFps);
        if (next == prev) return;
        var step = new FrameRateStep(this, prev, next);
        // Applied through the step's own Redo, so doing and redoing share one path.
        step.Redo();
        History.Record(step);
    }

    private void ApplyFrameRates((int, int) rates)
    {
        AuthorFps = rates.Item1;
        OutputFps = rates.Item2;
        FrameRatesChanged?.Invoke();
    }

    /// <summary>Insert `count` frames at `at`, shifting later frames along. Returns false when out of range or past the frame limit.</summary>
    public bool InsertFrames(int at, int count)
    {
        // The long cast keeps FrameCount + count from overflowing int when count is huge. `at ==
        // FrameCount` appends at the end.
        if (count < 1 || at < 0 || at > FrameCount || (long)FrameCount + count > 100000) return false;
        Shift(new FrameShift(at, count), FrameCount + count);
        return true;
    }

    /// <summary>Delete frames; the trailing frames move up and the timeline shrinks. The deletion is clamped to the timeline — at least one frame always remains. Returns false when nothing deletable is in range.</summary>
    public bool RemoveFrames(int from, int count)
    {
        if (count < 1 || from < 0 || from >= FrameCount) return false;
        // Clamp the deletion to the tail. With 10 frames, from 3 and count 50, 7 frames go and 3
        // remain.
        count = Math.Min(count, FrameCount - from);
        // This is reached only when from is 0 and the whole timeline would go; one frame must
        // remain.
        if (count >= FrameCount) return false;
        Shift(new FrameShift(from, -count), FrameCount - count);
        return true;
    }

    private void Shift(FrameShift shift, int newCount)
    {
        // Layers, controllers, pads, camera, effects and the new frame count change as one undo
        // step.
        using (History.Group())
        {
            foreach (var layer in _layers) layer.ShiftFrames(shift);
            // Copy the pairs first, because MutateController may write into _controllerTracks.
            foreach (var (id, track) in _controllerTracks.ToArray())
                if (IsController(id) && track.HasMotion)
                    MutateController(id, t => t.Shift(shift));
            ShiftPads(shift);
            ShiftCamera(shift);
            ShiftEffects(shift);
            SetFrameCount(newCount);
        }
    }

    // ---- Node graph ----------------------------------------

    /// <summary>The node engine that evaluates the graph.</summary>
    public NodeEvaluator Engine { get; private set; }
    private void InitGraph()
    {
        CompositeNode = Graph.Add(NodeKind.Composite, "Composite");
        DisplayNode = Graph.Add(NodeKind.Display, "Display");
        // The composite feeds the display on port 0 from the start.
        Graph.TryConnect(CompositeNode, 0, DisplayNode, 0);
        // The engine: one processor per node kind.
        Engine = new NodeEvaluator(Graph);
        Engine.Register(NodeKind.Drawing, new LayerNodeProcessor(this));
        // The composite and group kinds each get their own GatherNodeProcessor instance.
        Engine.Register(NodeKind.Composite, new OrchestratorNodeProcessor(this, new GatherNodeProcessor(Graph, PatchCache, JoinsBelow)));
        Engine.Register(NodeKind.Group, new GatherNodeProcessor(Graph, PatchCache, JoinsBelow));
        Engine.Register(NodeKind.Display, new PassThroughNodeProcessor());
        Engine.Register(NodeKind.Peg, new ControllerNodeProcessor(this));
        Engine.Register(NodeKind.Deformer, new DeformerNodeProcessor(this));
        Engine.Register(NodeKind.Camera, new PassThroughNodeProcessor());
        Engine.Register(NodeKind.Guide, new SilentNodeProcessor());
        Engine.Register(NodeKind.Mask, new MaskNodeProcessor(Graph));
        Engine.Register(NodeKind.Effect, new EffectNodeProcessor(this));
        Engine.Register(NodeKind.Attach, new AttachNodeProcessor(this));
        // The kinds that draw nothing of their own, and raster nodes, drawn like any layer's.
        Engine.Register(NodeKind.Raster, new LayerNodeProcessor(this));
        Engine.Register(NodeKind.SavedGraph, new SilentNodeProcessor());
        Engine.Register(NodeKind.Backdrop, new SilentNodeProcessor());
        Graph.Changed += change =>
        {
            if (change.Kind is NodeChangeKind.StateChanged or NodeChangeKind.MotionChanged
                or NodeChangeKind.TopologyChanged or NodeChangeKind.Resurfaced
                or NodeChangeKind.Removed or NodeChangeKind.OutputPinFilled or NodeChangeKind.FlagsChanged)
                Changed?.Invoke();
            // Layer order is resynced when a composite-side node or an effect or mask wrapper
            // changes state, resurfaces or is reordered.
            if ((IsOrchestrator(change.Node) || IsOrchestrator(change.Other)
                || IsWrapper(change.Node) || IsWrapper(change.Other))
                && change.Kind is NodeChangeKind.StateChanged or NodeChangeKind.Resurfaced or NodeChangeKind.Reordered)
                SyncLayerOrder();
        };
    }
}
