/*
 * Undo steps nested in AnimationProject, each holding enough before-and-after state to replay one
 * edit to the project's graph, layers, effect bank, notes, controller tracks or frame rates. Every
 * step exposes Undo, Redo and a Cost figure. Several also implement TryMerge, which keeps their
 * own before state and takes the next step's after state, so a burst of edits undoes at once.
 * Timed merges compare Environment.TickCount64 stamps taken at construction against a per-class
 * millisecond window, and each successful merge moves the stamp forward, so the window rolls along
 * with the burst. Steps write straight into the project's private collections and fields, then
 * raise Changed or StructureChanged or mark the engine dirty.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

public sealed partial class AnimationProject
{
    private sealed partial record CharacterBanks;

    /// <summary>One many-node character edit, restoring nodes and their character banks as one step.</summary>
    private sealed class CharacterStep : IUndoStep
    {
        /// <summary>
        /// Only the arguments are stored here; the three per-node arrays start empty and are filled
        /// by Take, so Redo can bring back only what an earlier Undo removed.
        /// </summary>
        public CharacterStep(
            AnimationProject project,
            NodeId[] nodes,
            PosePad[] pads,
            CharacterBanks before,
            CharacterBanks after)
        {
            this.project = project;
            this.nodes = nodes;
            this.pads = pads;
            this.before = before;
            this.after = after;
            // These arrays run parallel to nodes: slot i holds node i's removed snapshot, the
            // layer it hosted, or the layer whose deformer it was.
            _snapshots = new NodeSnapshot[nodes.Length];
            _layers = new Layer[nodes.Length];
            _owners = new Layer[nodes.Length];
        }
        private AnimationProject project;
        private NodeId[] nodes;
        private PosePad[] pads;
        private CharacterBanks before;
        private CharacterBanks after;

        private readonly NodeSnapshot?[] _snapshots;
        private readonly Layer?[] _layers;
        private readonly Layer?[] _owners;

        /// <summary>
        /// The cost is a fixed 128 plus 96 per node; three nodes cost 128 + 288 = 416.
        /// </summary>
        public long Cost => 128L + nodes.Length * 96L;

        public void Undo()
        {
            // The flag is cleared in finally so a throw midway cannot leave it set, and Refresh
            // runs only after it is cleared.
            project.OrderSyncSuspended = true;
            try
            {
                // Pads go first, then nodes are taken last-to-first, the reverse of Redo's order,
                // before the earlier banks are reapplied.
                foreach (PosePad pad in pads) project.TakePad(pad);
                for (int i = nodes.Length - 1; i >= 0; i--) Take(i);
                project.ApplyCharacterBanks(before);
            }
            finally { project.OrderSyncSuspended = false; }
            Refresh();
        }

        public void Redo()
        {
            project.OrderSyncSuspended = true;
            try
            {
                // Nodes return in index order, then the later banks are applied, then each pad is
                // appended at the current end of the pad list.
                for (int i = 0; i < nodes.Length; i++) Put(i);
                project.ApplyCharacterBanks(after);
                foreach (PosePad pad in pads) project.InsertPad(pad, project._pads.Count);
            }
            finally { project.OrderSyncSuspended = false; }
            // Put adds restored layers at the end of the layer list, so the order is resynced here
            // once the flag is off.
            project.SyncLayerOrder();
            Refresh();
        }

        private void Take(int i)
        {
            NodeId node = nodes[i];
            // A node that is already gone leaves its slots untouched and is not removed again.
            if (!project.Graph.IsAlive(node)) return;
            _layers[i] = project.FindLayer(node);
            // An owner is recorded only when the node hosts no layer, so a node comes back either
            // as a layer host or as a deformer, never both.
            _owners[i] = _layers[i] is null ? project.OwnerLayerOf(node) : null;
            if (_layers[i] is { } host)
            {
                // A hosted layer leaves the graph, the node-index map and the layer list, so no
                // lookup reaches it while the node is gone.
                host.LeaveGraph();
                project._layersByNode.Remove(node.Index);
                project._layers.Remove(host);
            }
            if (_owners[i] is { } owner)
            {
                // The deformer link is cut on both sides: the owner map entry and the owner's
                // DeformerNode.
                project._deformerOwners.Remove(node.Index);
                owner.DeformerNode = NodeId.None;
            }
            // The snapshot captured here is what Put restores on Redo.
            project.Graph.Remove(node, out _snapshots[i]);
        }

        private void Put(int i)
        {
            // Nothing is re-registered if no snapshot was taken or the graph does not restore it.
            if (_snapshots[i] is not { } s || !project.Graph.Restore(s)) return;
            if (_layers[i] is { } host)
            {
                // The layer is keyed by the node index again and added back to the list.
                project._layersByNode[nodes[i].Index] = host;
                project._layers.Add(host);
            }
            // AdoptDeformer reattaches the restored node to the layer that owned it.
            if (_owners[i] is { } owner) project.AdoptDeformer(owner, nodes[i]);
        }

        private void Refresh()
        {
            // This runs after both Undo and Redo: every engine node is marked dirty, and listeners
            // are told the structure changed.
            project.Engine.MarkAllDirty();
            project.StructureChanged?.Invoke();
        }
    }

    /// <summary>Readings a controller owns: the motion track and where its readout rests.</summary>
    private readonly record struct TrackState(MotionKey[] Keys, Vector2? Pivot);

    /// <summary>One controller's sampled path: the whole motion track and its pivot.</summary>
    private sealed class ControllerMotionStep(
        AnimationProject project, NodeId controller, TrackState before, TrackState after) : IUndoStep
    {
        private AnimationProject project = project;
        private NodeId controller = controller;
        private TrackState before = before;
        private TrackState _after = after;

        private NodeId Target => controller;
        /// <summary>
        /// The cost adds 40 per key across both tracks; 5 keys before and 7 after cost 64 + 12 × 40
        /// = 544.
        /// </summary>
        public long Cost => 64L + (before.Keys.Length + _after.Keys.Length) * 40L;

        public void Undo() => Apply(before);
        public void Redo() => Apply(_after);

        private void Apply(TrackState state)
        {
            // The whole key list and the pivot are replaced, so one method serves both directions;
            // AfterControllerChange runs once the track is updated.
            MotionTrack track = project.ControllerMotion(controller);
            track.Restore(state.Keys);
            track.Pivot = state.Pivot;
            project.AfterControllerChange(controller);
        }

        /// <summary>Within a group, later steps on the same controller merge into this one.</summary>
        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // A merge happens only inside a group and only for the same controller, with no time
            // limit; the first step's before state survives and the newest after state replaces
            // this one's.
            if (!inGroup || next is not ControllerMotionStep step || step.Target != Target) return false;
            _after = step._after;
            return true;
        }
    }

    /// <summary>One effect bank replaced wholesale, so a rack's move or retune is one step.</summary>
    private sealed class EffectBankStep : IUndoStep
    {
        private AnimationProject Owner => project;
        private string? Coalesce => coalesce;

        public EffectBankStep(
            AnimationProject project, EffectBank before, EffectBank after, string? coalesce)
        {
            this.project = project;
            this.before = before;
            this.coalesce = coalesce;
            _after = after;
            // The stamp is in milliseconds since system start and is compared by TryMerge against
            // SliderMs.
            _stamp = Environment.TickCount64;
        }
        private AnimationProject project;
        private EffectBank before;
        private string? coalesce;

        private EffectBank _after;
        private long _stamp;

        private const double SliderMs = 700;

        /// <summary>
        /// The cost adds 48 per entry in both banks; 2 entries before and 3 after cost 96 + 48 × 5
        /// = 336.
        /// </summary>
        public long Cost => 96L + 48L * (before.Entries.Length + _after.Entries.Length);

        public void Undo() => Apply(before);
        public void Redo() => Apply(_after);

        private void Apply(EffectBank bank)
        {
            // The bank is swapped as a whole reference, and all engine nodes are marked dirty
            // before Changed fires.
            project._effects = bank;
            project.Engine.MarkAllDirty();
            project.Changed?.Invoke();
        }

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Only steps for the same project can merge.
            if (next is not EffectBankStep step || !ReferenceEquals(step.Owner, project)) return false;
            // Inside a group any bank step merges; outside one, both steps must carry the same
            // non-null coalesce key and come within 700 ms. With stamps 1000 and 1650, the gap of
            // 650 merges and the stamp moves to 1650, so a third step at 2300 merges too.
            if (!inGroup && (coalesce is null || coalesce != step.Coalesce
                || step._stamp - _stamp > SliderMs)) return false;
            _after = step._after;
            _stamp = step._stamp;
            return true;
        }
    }

    /// <summary>One timeline cadence assignment. Coalescing keeps a button-and-wheel burst as one intent.</summary>
    private sealed class FrameRateStep : IUndoStep
    {
        AnimationProject Owner => project;

        public FrameRateStep(
            AnimationProject owner, (int perParent, int subframes) before,
            (int perParent, int subframes) after)
        {
            this.project = owner;
            this.before = before;
            _after = after;
            _stamp = Environment.TickCount64;
        }
        private readonly AnimationProject project;
        private readonly (int perParent, int subframes) before;

        (int perParent, int subframes) _after;
        long _stamp;
        const long MergeMilliseconds = 700L;

        /// <summary>
        /// The cost is fixed because two int pairs hold the whole state.
        /// </summary>
        public long Cost => 48L;

        /// <summary>
        /// ApplyFrameRates takes the (perParent, subframes) pair whole, in either direction.
        /// </summary>
        public void Undo() => project.ApplyFrameRates(before);
        public void Redo() => project.ApplyFrameRates(_after);

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // There is no coalesce key here: outside a group, any rate change on the same project
            // within 700 ms of the last merged one joins this step; inside a group, time is
            // ignored.
            if (next is not FrameRateStep step || !ReferenceEquals(step.Owner, project)
                || (!inGroup && step._stamp - _stamp > MergeMilliseconds)) return false;
            _after = step._after;
            _stamp = step._stamp;
            return true;
        }
    }

    /// <summary>One reorder of the layer stack. Small and cheap; exists so a drag can be undone.</summary>
    private sealed class ReorderStep(AnimationProject project, Layer[] before, Layer[] after) : IUndoStep
    {
        private AnimationProject project = project;
        private Layer[] before = before;
        private Layer[] after = after;
        /// <summary>
        /// The cost adds 8 per layer reference in both arrays; a four-layer stack costs 48 + 8 × 8
        /// = 112.
        /// </summary>
        public long Cost => 48 + (before.Length + after.Length) * 8;

        /// <summary>
        /// Each direction hands the full layer array to ApplyLayerOrder.
        /// </summary>
        public void Undo() => project.ApplyLayerOrder(before);
        public void Redo() => project.ApplyLayerOrder(after);
    }

    /// <summary>Rename one node. A burst of typing on the same node is one step.</summary>
    private sealed class NodeRenameStep : IUndoStep
    {
        AnimationProject project;
        NodeId id;
        string old;
        string _new;
        /// <summary>
        /// This is the window between keystrokes in milliseconds, wider than the 700 ms of the
        /// slider and drag steps.
        /// </summary>
        const double TypingMs = 1200;
        long _stamp;

        private NodeId Id => id;

        public NodeRenameStep(AnimationProject project, NodeId id, string old, string @new)
        {
            this.project = project;
            this.id = id;
            this.old = old;
            _new = @new;
            _stamp = Environment.TickCount64;
        }
        /// <summary>
        /// The cost adds 2 per character of both names; renaming ab to abc costs 64 + 5 × 2 = 74.
        /// </summary>
        public long Cost => 64L + (old.Length + _new.Length) * 2L;

        public void Undo() => Apply(old);
        public void Redo() => Apply(_new);

        private void Apply(string name)
        {
            // Undo after a deletion has nothing left to rename.
            if (project.Graph.IsAlive(id)) project.Graph.SetName(id, name, true);
        }

        /// <summary>Renames of the same node within the typing window merge into one step.</summary>
        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Unlike the other timed steps, inGroup is not consulted: a merge needs the same node
            // and at most 1200 ms since the last merged keystroke.
            if (next is not NodeRenameStep step || step.Id != id
                || step._stamp - _stamp > TypingMs) return false;
            _new = step._new;
            _stamp = step._stamp;
            return true;
        }
    }

    /// <summary>One move of one or more nodes — the whole selection a gesture walked, not one
    /// node per point.</summary>
    private sealed class MoveNodesStep(
        AnimationProject project,
        (NodeId Id, float X, float Y)[] before,
        (NodeId Id, float X, float Y)[] after)
        : IUndoStep
    {
        /// <summary>
        /// The cost adds 16 per entry; moving two nodes costs 96 + 4 × 16 = 160.
        /// </summary>
        public long Cost => 96L + (before.Length + after.Length) * 16L;

        public void Undo() => Apply(before);
        public void Redo() => Apply(after);

        private void Apply((NodeId Id, float X, float Y)[] positions)
        {
            // Each node gets its recorded position back; nodes deleted since are skipped, so the
            // rest of the selection is still restored.
            foreach ((NodeId id, float x, float y) in positions)
            {
                if (project.Graph.IsAlive(id)) project.Graph.SetPosition(id, x, y, true);
            }
        }

        /// <summary>
        /// This step never merges, so each gesture stays its own step.
        /// </summary>
        public bool TryMerge(IUndoStep next, bool inGroup)
            => false;
    }

    /// <summary>A cable connected or disconnected between two node ports.</summary>
    private sealed class CableStep : IUndoStep
    {
        public CableStep(AnimationProject project, Edge edge, int position, bool connected)
        {
            this.project = project;
            this.edge = edge;
            this.position = position;
            this.connected = connected;
        }
        private AnimationProject project;
        private Edge edge;
        private int position;
        private bool connected;
        public long Cost => 96L;

        /// <summary>
        /// Undo applies the opposite of what was recorded: a recorded connect disconnects, and a
        /// recorded disconnect reconnects.
        /// </summary>
        public void Undo() => Apply(!connected);
        public void Redo() => Apply(connected);

        private void Apply(bool connect)
        {
            // Reconnecting passes the stored position to TryConnect, and its result is ignored.
            if (connect)
                project.Graph.TryConnect(edge.From, edge.FromPort, edge.To, edge.ToPort, position);
            else
                project.Graph.Disconnect(edge.From, edge.FromPort, edge.To, edge.ToPort);
        }
    }

    /// <summary>A node placed or removed; its snapshot brings it back.</summary>
    private sealed class NodeLifeStep : IUndoStep
    {
        public NodeLifeStep(
            AnimationProject project, NodeId id, NodeSnapshot? snapshot, bool added)
        {
            this.project = project;
            this.id = id;
            this.added = added;
            _snapshot = snapshot;
        }
        private AnimationProject project;
        private NodeId id;
        private bool added;

        private NodeSnapshot? _snapshot;
        public long Cost => 96L;

        /// <summary>
        /// For an added node, Undo removes it and Redo restores it; for a removed node, the roles
        /// swap.
        /// </summary>
        public void Undo() => Apply(!added);
        public void Redo() => Apply(added);

        private void Apply(bool exists)
        {
            if (exists)
            {
                // Restoring does nothing when there is no snapshot yet.
                if (_snapshot is not null) project.Graph.Restore(_snapshot);
            }
            else
            {
                // Each removal replaces the snapshot with a fresh one, so the next restore brings
                // the node back as it was when removed.
                project.Graph.Remove(id, out NodeSnapshot s);
                _snapshot = s;
            }
        }
    }

    /// <summary>One node's flag word and colour, before and after.</summary>
    private sealed class NodeStateStep(
        AnimationProject project, NodeId id, NodeFlags flagsBefore, NodeFlags flagsAfter,
        uint colorBefore, uint colorAfter) : IUndoStep
    {
        private AnimationProject project = project;
        private NodeId id = id;
        private NodeFlags flagsBefore = flagsBefore;
        private NodeFlags flagsAfter = flagsAfter;
        private uint colorBefore = colorBefore;
        private uint colorAfter = colorAfter;
        public long Cost => 96L;

        /// <summary>Every flag that round-trips through undo.</summary>
        private static readonly NodeFlags[] UndoableFlags =
        [
            NodeFlags.Visible,
            NodeFlags.Locked, NodeFlags.Collapsed, NodeFlags.Disabled, NodeFlags.Patch,
            NodeFlags.Inverted, NodeFlags.Folded,
        ];

        public void Undo() => Apply(flagsBefore, colorBefore);
        public void Redo() => Apply(flagsAfter, colorAfter);

        private void Apply(NodeFlags flags, uint color)
        {
            // Nothing to change once the node is gone.
            if (!project.Graph.IsAlive(id)) return;
            // Each of the seven listed flags is written from its bit in flags, and any other flag
            // keeps its current value.
            foreach (NodeFlags bit in UndoableFlags) project.Graph.SetFlag(id, bit, (flags & bit) != 0, true);
            // The colour is set as a packed uint whenever the node is alive.
            project.Graph.SetColor(id, color);
        }
    }

    /// <summary>The graph notes replaced wholesale — backdrops and bends. Drags sharing a
    /// coalesce key merge within a short window.</summary>
    private sealed class NotesStep : IUndoStep
    {
        AnimationProject Project => project;
        string? Coalesce => coalesce;

        public NotesStep(
            AnimationProject project, GraphNotes before, GraphNotes after, string? coalesce)
        {
            this.project = project;
            this.before = before;
            this.coalesce = coalesce;
            _after = after;
            _stamp = Environment.TickCount64;
        }
        private AnimationProject project;
        private GraphNotes before;
        private string? coalesce;

        private GraphNotes _after;
        private long _stamp;

        private const double DragMs = 700;

        /// <summary>
        /// The cost adds 48 per backdrop and per bend across both note sets.
        /// </summary>
        public long Cost => 96L + 48L * (before.Backdrops.Length + before.Bends.Length
            + _after.Backdrops.Length + _after.Bends.Length);

        public void Undo() => Apply(before);
        public void Redo() => Apply(_after);

        private void Apply(GraphNotes notes)
        {
            // Notes are swapped wholesale and only Changed fires; the engine is not marked dirty
            // here.
            project._notes = notes;
            project.Changed?.Invoke();
        }

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            if (next is not NotesStep step || !ReferenceEquals(step.Project, project)) return false;
            // This follows the same rule as EffectBankStep: any merge inside a group, otherwise a
            // matching non-null key within 700 ms of the last merged drag step.
            if (!inGroup && (coalesce is null || coalesce != step.Coalesce
                || step._stamp - _stamp > DragMs)) return false;
            _after = step._after;
            _stamp = step._stamp;
            return true;
        }
    }

    /// <summary>One node's push within a group: its offset and its position.</summary>
    public readonly partial record struct GroupPush(NodeId Node, float Dx, float Dy, float X, float Y);
}
