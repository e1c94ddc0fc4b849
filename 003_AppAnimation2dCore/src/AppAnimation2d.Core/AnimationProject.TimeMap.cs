/*
 * Handles shot durations, the time map for each node, the chains of wrappers that lead from each
 * layer, and the undo steps that swap whole pieces of project state. SetShotDuration can move the
 * later animation through ShiftAfterShot. The public time queries all call SyncTimeMap first. It
 * rebuilds the map under a lock only when the graph version, the orchestrator dictionary or, for
 * left-to-right cascades, the layer edits have changed. BuildTimeMap pushes stage chains from the
 * display node toward the inputs, and Give marks a node as shared when it gets conflicting chains.
 * Each undo step keeps a before and an after snapshot and puts one of them back into the project's
 * fields.
 */
using System.Numerics;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Story;

namespace AppAnimation2d.Core;

public sealed partial class AnimationProject
{
    /// <summary>Cambia la duración de un plano; con <paramref name="moveAnimation"/> la animación de los planos siguientes se desplaza con él.</summary>
    public bool SetShotDuration(Guid id, int frames, bool moveAnimation)
    {
        // Returns false, with nothing added to History, when the id is not on the board or the
        // clamped length equals the current one; for example, asking for 0 frames on a 1-frame
        // shot does nothing.
        var board = Storyboard;
        var index = board.IndexOf(id);
        if (index < 0) return false;

        var old = board.Panels[index].DurationFrames;
        var fresh = Math.Clamp(frames, 1, MaxFrames);
        if (fresh == old) return false;

        // The frame shift and the new duration go into one History group, so a single undo reverts
        // both.
        using (History.Group())
        {
            // Runs before SetDuration, so the shot's start and old length still describe the board
            // as it was.
            if (moveAnimation) ShiftAfterShot(board.StartAt(index), old, fresh);
            board.SetDuration(id, fresh);
        }
        return true;
    }

    /// <summary>Inserta o quita fotogramas al final del plano según se alargue o se acorte.</summary>
    private void ShiftAfterShot(int start, int before, int after)
    {
        // The old end of the shot. With start 10, before 5 and after 8, 3 frames are inserted at
        // frame 15, as long as 15 <= FrameCount. Shrinking to 2 removes from frame 12 and caps the
        // count at FrameCount - 12, so a 13-frame project loses 1 frame, not 3.
        var cutPoint = start + before;
        if (after > before && cutPoint <= FrameCount) InsertFrames(cutPoint, after - before);
        else if (after < before && start + after < FrameCount) RemoveFrames(start + after, Math.Min(before - after, FrameCount - (start + after)));
    }

    // --- Grafo de tiempo ---------------------------------------------------

    /// <summary>Si el nodo recibe etapas de tiempo distintas por caminos distintos.</summary>
    public bool IsTimeShared(NodeId id)
    {
        // _timeShared is filled during the rebuild, so the sync must come first.
        SyncTimeMap();
        return _timeShared.Contains(id.Index);
    }

    /// <summary>Etapas de tiempo que actúan sobre un nodo.</summary>
    public TimeStage[] TimeStagesOf(NodeId id)
    {
        SyncTimeMap();
        // A null map means no orchestrator has time, so the result is an empty array.
        return Engine.TimeMap is { } map ? map.StagesOf(id.Index).ToArray() : Array.Empty<TimeStage>();
    }

    /// <summary>Desplazamiento, velocidad y bucle acumulados de las etapas de un nodo.</summary>
    public (float Shift, float Speed, bool Loops) TimeShiftOf(NodeId id)
    {
        // Offsets are divided by the speed gathered so far. For stages (10, speed 2) then (6,
        // speed 3), shift = 10 + 6/2 = 13 and speed = 6. Loops is true if any stage has Loop > 0.
        var shift = 0f;
        var scale = 1f;
        var loops = false;
        foreach (var stage in TimeStagesOf(id))
        {
            shift += stage.Offset / scale;
            scale *= stage.Speed;
            loops |= stage.Loop > 0;
        }
        return (shift, scale, loops);
    }

    /// <summary>Reconstruye el mapa de tiempo cuando cambian el grafo, los orquestadores o, si se usa el orden de izquierda a derecha, las capas.</summary>
    private void SyncTimeMap()
    {
        // Double-checked: the fast path takes no lock, and the second check inside the lock skips
        // a rebuild that another caller has just finished.
        if (TimeMapIsCurrent()) return;
        lock (_timeGate)
        {
            if (TimeMapIsCurrent()) return;
            // New sets are made instead of clearing the old ones. BuildTimeMap fills _timeShared
            // through Give and sets _usesLeftToRight through LeftToRightTurns.
            _timeShared = new HashSet<int>();
            _usesLeftToRight = false;
            Engine.TimeMap = AnyTime() ? BuildTimeMap() : null;
            // These three stamps are exactly what TimeMapIsCurrent compares against.
            _timeGraphVersion = Graph.Version;
            _timeSettings = _orchestrators;
            _timeLayerEdits = _layerEdits;                                     // el orden de izquierda a derecha sale de dónde están las capas
        }
    }

    /// <summary>
    /// _orchestrators and _layerEdits are compared by reference. Layer edits count only when a
    /// left-to-right cascade took part in the last build.
    /// </summary>
    private bool TimeMapIsCurrent() =>
        _timeGraphVersion == Graph.Version && _timeSettings == _orchestrators && (!_usesLeftToRight || _timeLayerEdits == _layerEdits);     // los ajustes se sustituyen al editarlos

    /// <summary>Si algún orquestador del grafo tiene tiempo.</summary>
    private bool AnyTime()
    {
        // Settings whose node is no longer an orchestrator are ignored.
        foreach (var (id, settings) in _orchestrators)
            if (settings.HasTime && IsOrchestrator(id)) return true;
        return false;
    }

    /// <summary>Cadena de etapas de cada nodo que llega a la salida, repartida desde la salida hacia las entradas.</summary>
    private NodeTimeMap BuildTimeMap()
    {
        // count is how many entries UpstreamOrder wrote; the rest of the buffer is unused.
        var buffer = new NodeId[Graph.NodeCount];
        var count = Graph.UpstreamOrder(DisplayNode, buffer, NodeFlags.None);
        var sources = IncomingByNode();

        // The display node starts with an empty chain, and every other chain is built by appending
        // to it.
        var given = new Dictionary<int, TimeStage[]> { [DisplayNode.Index] = Array.Empty<TimeStage>() };
        var hidden = new HashSet<int>();

        var map = new NodeTimeMap();
        for (var reverse = count - 1; reverse >= 0; reverse--)
        {
            var node = buffer[reverse];
            // A missing entry and the null that Give stores for shared nodes both read as no
            // stages.
            var stages = given.GetValueOrDefault(node.Index) ?? Array.Empty<TimeStage>();

            // The hide flag is dropped for nodes already marked shared.
            if (stages.Length != 0)
                map.Set(node.Index, stages, hidden.Contains(node.Index) && !_timeShared.Contains(node.Index));

            if (!sources.TryGetValue(node.Index, out var upstream)) continue;
            // A stage is added only by orchestrators whose settings have HasTime; any other node
            // passes its chain upstream unchanged.
            var settings = IsOrchestrator(node) ? OrchestratorOf(node) : null;
            var turns = settings is { HasTime: true } ? CascadeTurns(upstream, settings) : null;

            for (var i = 0; i < upstream.Count; i++)
            {
                // Each source gets its parent's chain plus the stage for its cascade turn. Without
                // a cascade, the same array is handed on.
                var chain = turns is null ? stages : [.. stages, settings!.StageFor(turns[i])];

                Give(given, upstream[i].Index, chain);
                // Only sources of a time orchestrator with HideBeforeStart are marked, and
                // BuildTimeMap reads the mark when the walk reaches that node.
                if (turns is not null && settings!.HideBeforeStart) hidden.Add(upstream[i].Index);
            }
        }
        return map;
    }

    /// <summary>Entrega las etapas a un nodo; si le llegan distintas por otro camino, queda marcado como compartido.</summary>
    private void Give(Dictionary<int, TimeStage[]> given, int slot, TimeStage[] stages)
    {
        // The first chain is stored. A null entry is already shared and stays that way, and an
        // equal chain changes nothing. A different chain turns the entry into null for good and
        // records the slot in _timeShared.
        if (!given.TryGetValue(slot, out var already)) given[slot] = stages;
        else if (already is null || already.AsSpan().SequenceEqual(stages)) { }
        else
        {
            given[slot] = null!;
            _timeShared.Add(slot);
        }
    }

    /// <summary>Los orígenes de las aristas, agrupados por nodo de destino.</summary>
    private Dictionary<int, List<NodeId>> IncomingByNode()
    {
        // Several edges from the same source, say on different ports, count once. The order of
        // sources follows Graph.Edges, and the forward and reverse turns come from that order.
        var all = new Dictionary<int, List<NodeId>>();
        foreach (var edge in Graph.Edges)
        {
            if (!all.TryGetValue(edge.To.Index, out var from)) all[edge.To.Index] = from = [];
            if (!from.Contains(edge.From)) from.Add(edge.From);
        }
        return all;
    }

    /// <summary>Turno de cada fuente dentro de la cascada de un orquestador.</summary>
    private int[] CascadeTurns(List<NodeId> sources, OrchestratorSettings settings)
    {
        // Forward gives turn i to source i; Reverse gives n-1-i, so 3 sources get [2, 1, 0].
        var turns = new int[sources.Count];
        for (var i = 0; i < turns.Length; i++)
            turns[i] = settings.Order == CascadeOrder.Reverse ? turns.Length - 1 - i : i;

        // LeftToRight ignores the turns computed above.
        if (settings.Order == CascadeOrder.LeftToRight) return LeftToRightTurns(sources);

        if (settings.Order != CascadeOrder.Random) return turns;
        // Random shuffles the forward turns with a seeded Random, so the same seed gives the same
        // order.
        new Random(settings.Seed).Shuffle(turns);
        return turns;
    }

    /// <summary>Turnos según la posición en pantalla de cada fuente, de izquierda a derecha.</summary>
    private int[] LeftToRightTurns(List<NodeId> sources)
    {
        // This flag makes TimeMapIsCurrent also watch the layer edits, since turns now depend on
        // where the layers are.
        _usesLeftToRight = true;

        var left = new float[sources.Count];
        var place = new int[sources.Count];
        for (var i = 0; i < sources.Count; i++) (left[i], place[i]) = (LeftEdgeOf(sources[i]), i);

        // Sorts place using left as keys. For left [5, -2, 3], place becomes [1, 2, 0], so the
        // turns are [2, 0, 1]. The order of equal edges is not fixed.
        Array.Sort(left, place);

        var turns = new int[sources.Count];
        for (var rank = 0; rank < place.Length; rank++) turns[place[rank]] = rank;
        return turns;
    }

    /// <summary>Borde izquierdo de las capas de las que cuelga un nodo.</summary>
    private float LeftEdgeOf(NodeId source)
    {
        // Searches upstream from the source, following edges backwards, and takes the smallest
        // left edge of any layer it reaches. The result is float.MaxValue when no layer is found.
        // seen stops a node from being visited twice when paths join or loop.
        var left = float.MaxValue;
        var seen = new HashSet<int> { source.Index };
        var pending = new Stack<NodeId>([source]);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (FindLayer(node) is { } layer) left = MathF.Min(left, LeftEdgeOf(layer));
            foreach (var edge in Graph.Edges)
                if (edge.To == node && seen.Add(edge.From.Index)) pending.Push(edge.From);
        }
        return left;
    }

    /// <summary>Borde izquierdo de una capa en el fotograma 0; sin trazos, su desplazamiento.</summary>
    private static float LeftEdgeOf(Layer layer)
    {
        // Measures the points of the frame-0 snapshot after applying the layer's total transform.
        // With no points, it falls back to the M31 component of that transform.
        var total = layer.TotalTransformAt(0f);
        var left = float.MaxValue;
        foreach (var snapshot in layer.Snapshot(0, false))
            foreach (var point in snapshot.Points)
                left = MathF.Min(left, Vector2.Transform(new(point.X, point.Y), total).X);
        return left != float.MaxValue ? left : total.M31;
    }

    // --- Personajes --------------------------------------------------------

    /// <summary>Actualiza un personaje enlazado desde su proyecto de origen.</summary>
    public CharacterUpdate UpdateCharacter(CharacterLink link, AnimationProject source, CharacterOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Throws before anything is recorded when the group node is no longer in the graph.
        if (!Graph.IsAlive(link.Group)) throw new ArgumentException("Ese personaje ya no está en la escena.", nameof(link));

        using (History.Group())
        {
            // The run returns the result along with the link that replaces the old one.
            var (result, next) = new CharacterUpdateRun(this, link, source, origin).Run();
            var before = _characterLinks;
            // The link is matched by reference, and a new list is built, so the before list held
            // by the undo step stays untouched.
            var after = _characterLinks.Select(l => ReferenceEquals(l, link) ? next : l).ToList();
            _characterLinks = after;
            History.Record(new CharacterLinksStep(this, before, after));
            Engine.MarkAllDirty();
            StructureChanged?.Invoke();
            return result;
        }
    }

    // --- Envoltorios -------------------------------------------------------

    /// <summary>Envoltorios por los que pasa la salida de una capa camino de la imagen.</summary>
    public IReadOnlyList<NodeId> WrapperChainOf(Layer layer)
    {
        // The cache is thrown away whenever the graph version changes, then filled lazily for each
        // layer.
        if (_wrapperChains is null || _wrapperChainsVersion != Graph.Version)
        {
            _wrapperChains = new Dictionary<Layer, NodeId[]>();
            _wrapperChainsVersion = Graph.Version;
        }
        if (!_wrapperChains.TryGetValue(layer, out var chain))
            _wrapperChains[layer] = chain = BuildChain(OutputNodeOf(layer));
        return chain;
    }

    /// <summary>
    /// Follows port-0 wrapper edges from start. MaxWrapperDepth limits the length and also ends the
    /// walk if wrappers form a loop.
    /// </summary>
    private NodeId[] BuildChain(NodeId start)
    {
        var chain = new List<NodeId>();
        var current = start;
        while (chain.Count < MaxWrapperDepth)
        {
            var next = NextWrapper(current);
            if (next.IsNone) break;
            chain.Add(next);
            current = next;
        }
        return chain.ToArray();
    }

    /// <summary>
    /// Returns the first matching edge in Graph.Edges order. The wrapper must take the input on
    /// port 0 and still reach the display node.
    /// </summary>
    private NodeId NextWrapper(NodeId from)
    {
        foreach (var edge in Graph.Edges)
            if (edge.From == from && edge.ToPort == 0 && IsWrapper(edge.To) && Graph.Reaches(edge.To, DisplayNode))
                return edge.To;
        return NodeId.None;
    }

    /// <summary>El nodo por el que una capa entra en la composición: el último envoltorio, o su salida.</summary>
    private NodeId CompositeEntryOf(Layer layer)
    {
        var chain = WrapperChainOf(layer);
        return chain.Count > 0 ? chain[chain.Count - 1] : OutputNodeOf(layer);
    }

    /// <summary>
    /// Collects the layers fed into a wrapper on port 0, without duplicates. It goes down into
    /// nested wrappers until depth reaches MaxWrapperDepth.
    /// </summary>
    private void AddWrappedLayers(NodeId wrapper, List<Layer> content, int depth)
    {
        foreach (var edge in Graph.Edges)
        {
            if (edge.To != wrapper || edge.ToPort != 0) continue;
            if (LayerOfOutput(edge.From) is { } layer)
            {
                if (!content.Contains(layer)) content.Add(layer);
            }
            else if (IsWrapper(edge.From) && depth < MaxWrapperDepth)
                AddWrappedLayers(edge.From, content, depth + 1);
        }
    }

    /// <summary>Capas conectadas como mate a una máscara, en el orden de la pila.</summary>
    public IReadOnlyList<Layer> MatteLayersOf(NodeId mask)
    {
        var layers = new List<Layer>();
        foreach (var edge in Graph.Edges)
            if (edge.To == mask && edge.ToPort == 1 && LayerOfOutput(edge.From) is { } layer)
                layers.Add(layer);

        // Sorted by position in _layers; a layer not found there has index -1 and sorts first.
        layers.Sort((a, b) => _layers.IndexOf(a).CompareTo(_layers.IndexOf(b)));
        return layers;
    }

    /// <summary>Quita un efecto y une sus entradas con sus salidas, conservando la pila.</summary>
    private bool DissolveEffect(NodeId effect)
    {
        // The stacking and the effect's edges are captured before the removal, and the stacking is
        // restored at the end.
        var stacking = _layers.ToArray();
        var inputs = new List<Edge>();
        var outputs = new List<Edge>();
        foreach (var edge in Graph.Edges)
        {
            if (edge.To == effect) inputs.Add(edge);
            else if (edge.From == effect) outputs.Add(edge);
        }

        using (History.Group())
        {
            // The effect's slot in the composite is taken before removal. Each new connection into
            // CompositeNode takes the next slot, so 2 inputs at position 3 use slots 3 and 4.
            // Other targets get -1.
            var position = CompositePosition(effect);
            Graph.Remove(effect, out var snapshot);
            History.Record(new NodeLifeStep(this, effect, snapshot, false));
            foreach (var output in outputs)
                foreach (var input in inputs)
                {
                    var slot = output.To == CompositeNode && position >= 0 ? position++ : -1;
                    ConnectNodes(input.From, input.FromPort, output.To, output.ToPort, false, slot);
                }
            RestoreStacking(stacking);
        }
        return true;
    }

    private static readonly EffectKey[] NoEffectKeys = Array.Empty<EffectKey>();
    private static readonly Vector2 BlinkOpen = Vector2.Zero;
    private static readonly Vector2 BlinkClosed = Vector2.UnitX;

    // --- Pasos de deshacer -------------------------------------------------

    private sealed class LayerStep : IUndoStep
    {
        /// <summary>
        /// _added records what the step did: Redo repeats it and Undo does the opposite. Each
        /// removal stores a fresh node snapshot, which the next re-add restores.
        /// </summary>
        private readonly AnimationProject _project;
        private readonly Layer _layer;
        private readonly int _index;
        private readonly bool _added;
        private NodeSnapshot? _snapshot;

        public LayerStep(AnimationProject project, Layer layer, int index, bool added, NodeSnapshot? snapshot = null)
        {
            _project = project;
            _layer = layer;
            _index = index;
            _added = added;
            _snapshot = snapshot;
        }

        public long Cost => 64;

        public void Undo() => Apply(!_added);
        public void Redo() => Apply(_added);

        private void Apply(bool add)
        {
            if (add)
            {
                // The index is clamped in case the list has shrunk since the step was recorded.
                _project._layers.Insert(Math.Min(_index, _project._layers.Count), _layer);
                _project.ReattachLayerNode(_layer, _snapshot);
            }
            else
            {
                _project._layers.Remove(_layer);
                _snapshot = _project.DetachLayerNode(_layer);
            }
            _project.StructureChanged?.Invoke();
        }
    }

    /// <summary>
    /// Restores FrameCount only; the frames that were inserted or removed are undone by their own
    /// steps.
    /// </summary>
    private sealed class FrameCountStep : IUndoStep
    {
        private readonly AnimationProject _project;
        private readonly int _old;
        private readonly int _new;

        public FrameCountStep(AnimationProject project, int old, int @new)
        {
            _project = project;
            _old = old;
            _new = @new;
        }

        public long Cost => 48;

        public void Undo() => Apply(_old);
        public void Redo() => Apply(_new);

        private void Apply(int count)
        {
            _project.FrameCount = count;
            _project.StructureChanged?.Invoke();
        }
    }

    private sealed class AttachStep : IUndoStep
    {
        /// <summary>
        /// The time window, in milliseconds, within which steps with the same coalesce key merge
        /// outside a group.
        /// </summary>
        private const double SliderMs = 700d;

        private readonly AnimationProject _project;
        private readonly Dictionary<NodeId, AttachSettings> _before;
        private readonly string? _coalesce;
        private Dictionary<NodeId, AttachSettings> _after;
        private long _stamp;

        public AttachStep(AnimationProject project, Dictionary<NodeId, AttachSettings> before, Dictionary<NodeId, AttachSettings> after, string? coalesce)
        {
            _project = project;
            _before = before;
            _coalesce = coalesce;
            _after = after;
            // The time is taken from Environment.TickCount64, which counts milliseconds.
            _stamp = Environment.TickCount64;
        }

        private AnimationProject Owner => _project;
        private string? Coalesce => _coalesce;

        public long Cost => 64 + 40L * (_before.Count + _after.Count);

        public void Undo() => Apply(_before);
        public void Redo() => Apply(_after);

        private void Apply(Dictionary<NodeId, AttachSettings> attaches)
        {
            // The whole dictionary is swapped and every node is marked dirty.
            _project._attaches = attaches;
            _project.Engine.MarkAllDirty();
            _project.Changed?.Invoke();
        }

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            if (next is not AttachStep step || step.Owner != _project) return false;
            // Inside a group, any AttachStep of this project merges. Outside one, merging needs
            // the same non-null key and a gap of at most 700 ms. The stamp moves forward on each
            // merge, so stamps 0, 500 and 1100 all fold into one step, while _before keeps the
            // first state.
            if (!inGroup && (_coalesce is null || _coalesce != step.Coalesce || step._stamp - _stamp > SliderMs)) return false;
            _after = step._after;
            _stamp = step._stamp;
            return true;
        }
    }

    private sealed class CameraStep : IUndoStep
    {
        private readonly AnimationProject _project;
        private readonly CameraBank _before;
        private CameraBank _after;

        public CameraStep(AnimationProject project, CameraBank before, CameraBank after)
        {
            _project = project;
            _before = before;
            _after = after;
        }

        private AnimationProject Owner => _project;

        /// <summary>
        /// The cost grows with the number of keys held in both banks.
        /// </summary>
        public long Cost => 96 + (_before.Entries.Sum(e => e.State.Keys.Length) + _after.Entries.Sum(e => e.State.Keys.Length)) * 40L;

        public void Undo() => Apply(_before);
        public void Redo() => Apply(_after);

        private void Apply(CameraBank bank)
        {
            _project._bank = bank;
            _project.Changed?.Invoke();
        }

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Camera steps merge only inside a group.
            if (!inGroup || next is not CameraStep step || step.Owner != _project) return false;
            _after = step._after;
            return true;
        }
    }

    private sealed class CharacterLinksStep : IUndoStep
    {
        private readonly AnimationProject _project;
        private readonly List<CharacterLink> _before;
        private readonly List<CharacterLink> _after;

        public CharacterLinksStep(AnimationProject project, List<CharacterLink> before, List<CharacterLink> after)
        {
            _project = project;
            _before = before;
            _after = after;
        }

        public long Cost => 64 + (_before.Count + _after.Count) * 64L;

        /// <summary>
        /// Copies are assigned so that later changes to _characterLinks cannot alter the stored
        /// lists.
        /// </summary>
        public void Undo() => _project._characterLinks = _before.ToList();
        public void Redo() => _project._characterLinks = _after.ToList();
    }

    /// <summary>Los bancos que acompañan al grafo de un personaje.</summary>
    private sealed partial record CharacterBanks(
        EffectBank Effects,
        GuideBank Guides,
        Dictionary<NodeId, AttachSettings> Attaches,
        Dictionary<NodeId, OrchestratorSettings> Orchestrators,
        Dictionary<NodeId, GroupPush[]> Pushes,
        GraphNotes Notes,
        List<CharacterLink> Links);
}
