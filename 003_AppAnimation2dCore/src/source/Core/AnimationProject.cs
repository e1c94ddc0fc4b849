/*
 * Holds the undo steps for the animation project. Most steps keep a before and an after snapshot
 * of one piece of project state (push table, a node's parent, guide bank, orchestrator settings,
 * one paint pad) and swap it back in on Undo or Redo, while the pad-list step re-inserts or takes
 * out a pad. Guide-bank and orchestrator steps absorb later steps of their kind, so a slider drag
 * becomes one entry. CharacterUpdateRun syncs a linked character from a source project into a
 * scene: it updates palettes, then updates or creates each element node while filling a
 * source-to-scene node map, then runs pads, wiring and removals, and returns counts plus a
 * rewritten link.
 */
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

public sealed partial class AnimationProject
{
    // GroupPush is the record struct in Core/AppAnimation2d.Core/AnimationProject.cs: it makes its own Equals and Deconstruct.

    private sealed class PushStep(
        AnimationProject project,
        Dictionary<NodeId, GroupPush[]> before,
        Dictionary<NodeId, GroupPush[]> after) : IUndoStep
    {
        /// <summary>
        /// Rough memory cost: 64 plus 40 per entry in both tables, so 3 entries before and 4 after
        /// give 64 + 280 = 344; 40L keeps the product a long.
        /// </summary>
        public long Cost => 64 + 40L * (before.Count + after.Count);
        /// <summary>
        /// Swaps the whole dictionary by reference and raises no Changed event, unlike the guide
        /// and orchestrator steps.
        /// </summary>
        public void Undo() => project._pushes = before;
        public void Redo() => project._pushes = after;
        /// <summary>
        /// Push steps never merge, so each stays a separate undo entry.
        /// </summary>
        public bool TryMerge(IUndoStep next, bool inGroup) => false;
    }

    private sealed class NodeParentStep(AnimationProject project, NodeId id, NodeId before, NodeId after)
        : IUndoStep
    {
        public long Cost => 96;
        public void Undo() => Apply(before);
        public void Redo() => Apply(after);

        private void Apply(NodeId parent)
        {
            // A node deleted since the step was recorded is skipped, so undo and redo do not touch
            // a dead id.
            if (project.Graph.IsAlive(id)) project.Graph.SetParent(id, parent);
        }
    }

    private sealed class GuideBankStep(
        AnimationProject project, GuideBank before, GuideBank after, string? coalesce) : IUndoStep
    {
        private GuideBank _after = after;
        /// <summary>
        /// Creation time in milliseconds, compared against SliderMs in TryMerge.
        /// </summary>
        private long _stamp = Environment.TickCount64;
        private const double SliderMs = 700;

        private AnimationProject Project => project;
        private string? Coalesce => coalesce;

        /// <summary>
        /// Uses _after, so a merged step reports its latest span; 2 entries before and 3 after give
        /// 96 + 64 * 5 = 416.
        /// </summary>
        public long Cost => 96 + 64L * (before.Entries.Length + _after.Entries.Length);

        public void Undo() => Apply(before);
        public void Redo() => Apply(_after);

        private void Apply(GuideBank bank)
        {
            project._guides = bank;
            project.Changed?.Invoke();
        }

        // Quick changes from the same state with one key merge into the first step, so the
        // earliest before-state and the latest after-state survive.
        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Merges only with another guide-bank step on the same project instance.
            if (next is not GuideBankStep step || step.Project != project) return false;
            // Outside a group the keys must be non-null and equal and the next stamp within 700
            // ms, so stamps 1000 and 1600 merge but 1000 and 1800 do not; inside a group key and
            // time are ignored.
            if (!inGroup && (coalesce is null || coalesce != step.Coalesce
                || step._stamp - _stamp > SliderMs)) return false;
            _after = step._after;
            // Moving the stamp forward lets the 700 ms window slide, so a drag keeps merging as
            // long as each gap stays under 700 ms.
            _stamp = step._stamp;
            return true;
        }
    }

    private sealed class OrchestratorStep(
        AnimationProject project,
        Dictionary<NodeId, OrchestratorSettings> before,
        Dictionary<NodeId, OrchestratorSettings> after,
        string? coalesce) : IUndoStep
    {
        private Dictionary<NodeId, OrchestratorSettings> _after = after;
        private long _stamp = Environment.TickCount64;
        private const double SliderMs = 700;

        private AnimationProject Owner => project;
        private string? Coalesce => coalesce;

        public long Cost => 64 + 48L * (before.Count + _after.Count);

        public void Undo() => Apply(before);
        public void Redo() => Apply(_after);

        private void Apply(Dictionary<NodeId, OrchestratorSettings> settings)
        {
            project._orchestrators = settings;
            // The whole table is replaced, so every engine entry is marked dirty before Changed
            // fires and no result from the old settings is reused.
            project.Engine.MarkAllDirty();
            project.Changed?.Invoke();
        }

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Same merge rule as GuideBankStep: same project first, then key and time window
            // unless inGroup.
            if (next is not OrchestratorStep step || step.Owner != project) return false;
            if (!inGroup && (coalesce is null || coalesce != step.Coalesce
                || step._stamp - _stamp > SliderMs)) return false;
            _after = step._after;
            _stamp = step._stamp;
            return true;
        }
    }

    private readonly record struct PadLink(PosePad Pad, int Target);

    /// <summary>
    /// One paint-pad change, captured whole. Applying a state puts the pad back into the folder
    /// it sat in before the state was restored.
    /// </summary>
    private sealed class PadStep(AnimationProject project, PosePad pad, PadState before, PadState after)
        : IUndoStep
    {
        private PadState _after = after;
        private PosePad Pad => pad;
        /// <summary>
        /// Sums CostOf for the before state and the current, possibly merged, after state.
        /// </summary>
        public long Cost => CostOf(before) + CostOf(_after);

        public void Undo() => Apply(before);
        public void Redo() => Apply(_after);

        private void Apply(PadState state)
        {
            // The folder is read before Restore; after it, it would already reflect the restored
            // state.
            var home = TimelineFolders.PadFolder(project.Graph, pad);
            // Marking runs before Restore, so the targets the pad touches in its present state are
            // flagged.
            project.MarkTargetsDirty(pad);
            pad.Restore(state);
            project.AfterPadChange(pad);
            project.AfterPadMoved(pad, home);
        }

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Merges only inside a group and only for the same pad object; the merged step keeps
            // its own before and takes the later after.
            if (!inGroup || next is not PadStep step || step.Pad != pad) return false;
            _after = step._after;
            return true;
        }
    }

    // One pad added to or removed from the rig. `Index` is where it sat, so undo puts it back
    // into the same slot.
    private sealed record PadListStep(AnimationProject Project, PosePad Pad, int Index, bool Adding)
        : IUndoStep
    {
        /// <summary>
        /// Cost is computed once from a capture taken when the step is built, so later edits to the
        /// pad do not change it.
        /// </summary>
        private readonly long _cost = 64 + CostOf(Pad.Capture());

        public long Cost => _cost;
        /// <summary>
        /// Undo inverts Adding: undoing an add takes the pad out, undoing a removal inserts it back
        /// at Index.
        /// </summary>
        public void Undo() => Toggle(!Adding);
        public void Redo() => Toggle(Adding);

        private void Toggle(bool present) { if (present) Project.InsertPad(Pad, Index); else Project.TakePad(Pad); }
    }

    private sealed record SmoothJob(
        Layer Layer, DrawingDocument[] Cels, int[] Drawing, bool[] Hidden)
    {
        /// <summary>The first cell that is not hidden, or -1 when all are.</summary>
        public int BaseCell => Array.IndexOf(Hidden, false);
    }

    private sealed partial class CharacterUpdateRun
    {
        private CharacterOrigin _origin;
        private readonly AnimationProject _scene;
        private readonly AnimationProject _source;
        private readonly CharacterLink _link;
        private readonly Dictionary<string, CharacterElement> _old;
        private readonly Dictionary<NodeId, NodeId> _map;
        private readonly HashSet<NodeId> _created;
        private readonly List<string> _kept;
        private readonly List<CharacterElement> _next;
        /// <summary>
        /// Passed to every CopyCharacterLayer call in the run, so it gathers entries across all
        /// copied layers.
        /// </summary>
        private Dictionary<Guid, Guid> _moved;
        private int _updated, _added, _removed, _rigKeysDropped;
        private bool _wiringKept;

        public CharacterUpdateRun(AnimationProject scene, CharacterLink link, AnimationProject source,
            CharacterOrigin origin)
        {
            _origin = origin;
            _scene = scene;
            _source = source;
            _link = link;
            // ToDictionary throws on a repeated key, so element keys in the link must be unique.
            _old = link.Elements.ToDictionary(e => e.Key);
            _map = new();
            _created = [];
            _kept = [];
            _next = [];
            _moved = new();
        }

        public (CharacterUpdate, CharacterLink) Run()
        {
            // The node loop fills _map and _next before pads, wiring and removals run; the key
            // "~master" maps onto the link's master node instead of updating or creating one.
            var found = CharacterElements.Keys(_source);
            UpdatePalettes();
            foreach (var (id, key) in found)
            {
                if (key == "~master") _map[id] = _link.Master;
                else UpdateNode(id, key);
            }
            UpdatePads();
            var wiring = UpdateWiring(found);
            RemoveGone();
            // _next holds every element found in the source this run, and it replaces the link's
            // element list.
            return (new CharacterUpdate(_updated, _added, _removed, _kept, _wiringKept, _rigKeysDropped),
                _link with { Origin = _origin, Wiring = wiring, Elements = _next.ToArray() });
        }

        private (bool Design, bool Motion) Decide(
            CharacterElement old, (ulong Design, ulong Motion) here,
            (ulong Design, ulong Motion) file, string label)
        {
            // Three-way compare against the last synced fingerprint: with old 5, here 5 and file 7
            // the file wins; with old 5, here 6 and file 7 both sides changed differently, so the
            // label is kept and nothing is taken; with here 6 and file 6 neither applies.
            var design = here.Design == old.Design && file.Design != old.Design;
            var motion = here.Motion == old.Motion && file.Motion != old.Motion;
            var collided = here.Design != old.Design && file.Design != old.Design && here.Design != file.Design;
            var behavior = here.Motion != old.Motion && file.Motion != old.Motion && here.Motion != file.Motion;
            if (collided || behavior) _kept.Add(label);
            // Counts elements, not aspects: an element taking both design and motion adds one.
            if (design || motion) _updated++;
            return (design, motion);
        }

        private void UpdateNode(NodeId id, string key)
        {
            (ulong Design, ulong Motion) file = CharacterElements.Print(_source, id);
            // An unknown key means a new element: its node is created and its fingerprints start
            // from the file.
            if (!_old.TryGetValue(key, out var old))
            {
                var fresh = CreateNode(id);
                _map[id] = fresh;
                _created.Add(fresh);
                _added++;
                _next.Add(new CharacterElement(key, fresh, 0, null, file.Design, file.Motion));
                return;
            }
            // The stored fingerprints follow the file even when the scene node is dead or nothing
            // is applied, so the next run compares against this source state.
            _next.Add(old with { Design = file.Design, Motion = file.Motion });
            // A dead scene node is left unmapped and untouched, but its element stays in _next.
            if (!_scene.Graph.IsAlive(old.Node)) return;
            _map[id] = old.Node;
            // Scene fingerprints come from the scene node, and its scene name is the label
            // reported on a conflict.
            var (design, motion) = Decide(old, CharacterElements.Print(_scene, old.Node), file, _scene.Graph.NameOf(old.Node));
            if (design || motion) ApplyNode(id, old.Node, design, motion);
        }

        private NodeId CreateNode(NodeId id)
        {
            var graph = _source.Graph;
            var (x, y) = graph.PositionOf(id);
            // A layer is copied whole, appended after the scene's last layer, given its deformer,
            // then moved to the source position.
            if (_source.FindLayer(id) is { } layer)
            {
                var fresh = _scene.CopyCharacterLayer(layer, _moved);
                _scene.InsertLayer(_scene._layers.Count, fresh);
                _scene.ReconcileDeformer(fresh);
                _scene.MoveNodes([(fresh.Node, x, y)]);
                return fresh.Node;
            }
            var kind = graph.KindOf(id);
            var made = kind switch
            {
                NodeKind.Guide when _source.Guides.Of(id) is { } entry => _scene.AddGuideNode(
                    entry.Guide.Kind, graph.NameOf(id), x, y),
                NodeKind.Effect => _scene.AddEffectNode(_source.EffectOf(id), graph.NameOf(id), x, y),
                _ => _scene.AddNode(kind, graph.NameOf(id), x, y)
            };
            // A fresh node has nothing local to keep, so design and motion are both applied.
            ApplyNode(id, made, true, true);
            // Groups also take the source's collapsed flag.
            if (kind == NodeKind.Group)
                _scene.SetNodeFlag(made, NodeFlags.Collapsed, graph.HasFlag(id, NodeFlags.Collapsed));
            return made;
        }
    }
}
