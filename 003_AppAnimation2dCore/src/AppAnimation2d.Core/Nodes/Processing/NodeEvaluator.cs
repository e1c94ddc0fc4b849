using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// El evaluador de la red de nodos: recorre lo que hay <b>conectado al nodo de salida</b>, llama a cada
/// <see cref="INodeProcessor"/>, y guarda el resultado de cada nodo para que pueda mostrarse o usarse.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>
/// <b>El plan se cachea por versión del grafo</b> y por raíz: recorrer el DAG y ordenarlo solo hace falta
/// cuando <i>cambia la red</i>.
/// </description></item>
/// <item><description>
/// <b>No se recalcula lo que no cambió.</b> Cada valor va con su <i>revisión</i>, y cada nodo recuerda la
/// firma de las revisiones de sus entradas con que calculó la última vez. Si la firma coincide, el nodo no
/// está marcado, la clave es la misma y, si depende del tiempo, el tiempo también, <b>no se vuelve a
/// correr</b>.
/// </description></item>
/// <item><description>
/// <b>En paralelo por niveles del DAG</b>, con <see cref="MaxParallelism"/>, y <b>solo</b> donde el nivel
/// alcanza <see cref="ParallelThreshold"/>: los niveles chicos corren en el hilo que llama.
/// </description></item>
/// </list>
/// </remarks>
public sealed class NodeEvaluator
{
    /// <summary>
    /// These bits are combined per slot in _state.
    /// </summary>
    private const byte Computed = 1; // ya corrió al menos una vez
    private const byte SelfDirty = 2; // el nodo mismo cambió — corre sin mirar nada más
    private const byte Stale = 4; // una entrada cambió — decide por stamps

    private readonly NodeGraph _graph;

    // ---- el plan cacheado (de versión del grafo) ----
    private EvaluationPlan _plan;

    // ---- la corrida en paralelo de un nivel ----
    private readonly Action<int> _evaluateOne;
    /// <summary>
    /// Parallel.For calls _evaluateOne, which reads the level's arguments from these fields. They
    /// are set only while _gate is held.
    /// </summary>
    private EvaluationPlan _runPlan;
    private int _runFrame;
    private int _runKey;
    private float _runSub;
    private NodeTimeMap _runMap;
    private readonly ParallelOptions _options = new();

    // ---- estado por nodo ----
    private NodeValue[] _values = Array.Empty<NodeValue>();

    /// <summary>Revisión por <b>slot</b>: sube cuando cambian los datos del nodo.</summary>
    private int[] _revision = Array.Empty<int>();
    private float[] _valueTime = Array.Empty<float>();
    private int[] _valueKey = Array.Empty<int>();
    private long[] _inputStamp = Array.Empty<long>();
    private byte[] _state = Array.Empty<byte>();
    private int _computed;
    private int _skipped;

    public int MaxParallelism { get; set; } = Environment.ProcessorCount;

    /// <summary>Debajo de esto el nivel corre en el hilo que llama.</summary>
    public int ParallelThreshold { get; set; } = 24;

    public NodeEvaluator(NodeGraph graph)
    {
        _graph = graph;
        // Built once here and reused for every parallel level.
        _evaluateOne = position => EvaluateAt(_runPlan, position, _runFrame, _runKey, _runSub);
        graph.Changed += OnGraphChanged;
    }

    public EvaluationStats LastRun { get; private set; }

    private readonly INodeProcessor[] _processors = new INodeProcessor[Enum.GetValues<NodeKind>().Length];

    /// <summary>
    /// Indexed by the kind's byte value. A later call for the same kind replaces the earlier
    /// processor.
    /// </summary>
    public void Register(NodeKind kind, INodeProcessor processor) => _processors[(byte)kind] = processor;

    /// <summary>
    /// El mapa temporal de los nodos: traduce el frame global al frame local de cada nodo, o lo oculta en
    /// ese frame.
    /// </summary>
    public NodeTimeMap TimeMap { get; set; }

    /// <summary>La revisión <b>vigente</b> de un nodo — <b>por índice de slot</b>, como todo
    /// lo que el evaluador guarda; un slot que nunca se evaluó todavía no tiene.</summary>
    public int RevisionOf(NodeId node)
    {
        int slot = node.Index;
        // Slots past the arrays report 0.
        return slot < _revision.Length ? _revision[slot] : 0;
    }

    private readonly object _gate = new();

    /// <summary>Evalúa con las <paramref name="flags"/> como clave de la pasada.</summary>
    public NodeValue Evaluate(NodeId root, int frame, EvaluationFlags flags, float subFrame = 0f) =>
        Evaluate(root, frame, (int)flags, subFrame);

    public NodeValue Evaluate(NodeId root, int frame, int key = 0, float subFrame = 0f)
    {
        // The marking methods take the same lock, so graph notifications wait while an evaluation
        // runs.
        lock (_gate)
        {
            if (!_graph.IsAlive(root)) return default;

            EvaluationPlan plan = PlanFor(root);
            EnsureCapacity();

            _runMap = TimeMap;
            _computed = 0;
            _skipped = 0;

            int parallel = 0;
            for (int level = 0; level < plan.LevelCount; level++)
                if (RunLevel(plan, level, frame, key, subFrame)) parallel++;

            LastRun = new EvaluationStats(plan.Nodes.Length, _computed, _skipped, plan.LevelCount, parallel);

            // Holds default when root was hidden in this frame.
            return _values[root.Index];
        }
    }

    /// <summary>El plan de la pasada, cacheado mientras no cambien la raíz ni la versión del grafo.</summary>
    private EvaluationPlan PlanFor(NodeId root)
    {
        EvaluationPlan plan = _plan;
        // Root is compared including its generation, so a reused slot gets a new plan.
        if (plan != null && plan.Root == root && plan.GraphVersion == _graph.Version) return plan;
        return _plan = EvaluationPlan.Build(_graph, root);
    }

    // ====================================================================
    // capacidad

    private void EnsureCapacity()
    {
        int count = _graph.SlotCount; // indexados por SLOT, como el resto del evaluador
        if (_values.Length >= count) return;

        // Grows at least by doubling. Example: 16 entries with SlotCount 20 give 32.
        count = Math.Max(count, _values.Length * 2);
        Array.Resize(ref _values, count);
        Array.Resize(ref _revision, count);
        Array.Resize(ref _valueTime, count);
        Array.Resize(ref _valueKey, count);
        Array.Resize(ref _inputStamp, count);
        Array.Resize(ref _state, count);
    }

    // ====================================================================
    // paso de un nivel

    /// <returns><c>true</c> si el nivel corrió en paralelo.</returns>
    private bool RunLevel(EvaluationPlan plan, int level, int frame, int key, float subFrame)
    {
        int start = plan.LevelStart[level];
        // LevelStart has one more entry than LevelCount. Entry level + 1 ends this level.
        int end = plan.LevelStart[level + 1];
        int count = end - start;

        // Example: with the default threshold of 24, a level of 23 nodes runs on the calling
        // thread.
        if (count < ParallelThreshold || MaxParallelism <= 1)
        {
            for (int position = start; position < end; position++)
                EvaluateAt(plan, position, frame, key, subFrame);
            return false;
        }

        _runPlan = plan;
        _runFrame = frame;
        _runKey = key;
        _runSub = subFrame;
        _options.MaxDegreeOfParallelism = MaxParallelism;
        try { Parallel.For(start, end, _options, _evaluateOne); }
        finally { _runPlan = null; } // que no retenga el plan después de la corrida
        return true;
    }

    // ====================================================================
    // el paso de cada nodo

    private void EvaluateAt(EvaluationPlan plan, int position, int frame, int key, float subFrame)
    {
        NodeId id = plan.Nodes[position];
        int slot = id.Index;
        // Taken before the map replaces frame with the node's local frame.
        float stampTime = frame + subFrame; // el reloj continuo, sea cual sea el frame local
        float localSub = subFrame;
        float time = frame + localSub;

        NodeTimeMap map = _runMap;
        if (map != null)
        {
            // el mapa da el frame y el tiempo locales del nodo, o lo oculta en este frame
            (frame, time, bool hidden) = map.Local(slot, frame, subFrame);
            if (hidden) { Hide(slot); return; }
        }

        NodeKind kind = _graph.KindOf(id);
        INodeProcessor processor = _processors[(byte)kind] ?? throw new InvalidOperationException(
            $"No hay procesador para los nodos {kind}.");

        bool fresh = (_state[slot] & Computed) == 0;

        bool onlyFromTime =
            !processor.IsTimeVarying || _valueTime[slot] == time;
        bool mustRun = fresh
                       || (_state[slot] & SelfDirty) != 0
                       || _valueKey[slot] != key
                       || !onlyFromTime;

        long stamp = InputStamp(plan, position);
        // Skipping needs no forced reason and an unchanged input stamp. Stale alone does not force
        // a run.
        if (!mustRun && stamp == _inputStamp[slot])
        {
            _state[slot] &= unchecked((byte)~Stale);
            Interlocked.Increment(ref _skipped);
            return;
        }

        NodeContext context = new(id, kind, frame, key, time, stampTime);
        bool changed = Compute(plan, position, processor, context);

        _inputStamp[slot] = stamp;
        _valueTime[slot] = time;
        _valueKey[slot] = key;
        // Clears SelfDirty and Stale.
        _state[slot] = Computed;
        // The first computation always raises the revision, so consumers see the new value in
        // their stamps.
        if (changed || fresh) _revision[slot]++;

        Interlocked.Increment(ref _computed);
    }

    /// <summary>
    /// Un nodo oculto <b>en este frame</b> no deja datos; su revisión sube solo si antes tenía datos o
    /// nunca se había calculado, y queda marcado para correr de nuevo.
    /// </summary>
    private void Hide(int slot)
    {
        // The raised revision lets consumers see that this input went from data to empty.
        if (_values[slot].Data != null || (_state[slot] & Computed) == 0) _revision[slot]++;
        _values[slot] = default;
        // SelfDirty forces a run when the node is shown again.
        _state[slot] = (byte)(Computed | SelfDirty);
    }

    /// <summary>
    /// La firma de las entradas de un nodo: combina el slot y la revisión de cada entrada, arrancando
    /// en 17.
    /// </summary>
    private long InputStamp(EvaluationPlan plan, int position)
    {
        long stamp = 17;
        for (int i = plan.InputStart[position]; i < plan.InputStart[position + 1]; i++)
        {
            int inputSlot = plan.Nodes[plan.Inputs[i]].Index;
            // Example: one input in slot 3 with revision 2 gives 17 × 1000003 + 93 + 2 = 17000146.
            // Inputs are folded in plan order, so the same inputs in another order give a
            // different stamp.
            stamp = stamp * 1000003 + inputSlot * 31L + _revision[inputSlot];
        }
        return stamp;
    }

    private bool Compute(EvaluationPlan plan, int position, INodeProcessor processor, in NodeContext context)
    {
        int start = plan.InputStart[position];
        int count = plan.InputStart[position + 1] - start;

        NodeValue[] inputs = ArrayPool<NodeValue>.Shared.Rent(Math.Max(count, 1));
        try
        {
            for (int i = 0; i < count; i++)
                inputs[i] = _values[plan.Nodes[plan.Inputs[start + i]].Index];

            // The processor receives the previous value by ref and may reuse it.
            NodeValue output = _values[context.Node.Index];

            bool changed = processor is IPortAwareProcessor byPort
                ? byPort.Process(in context, inputs.AsSpan(0, count), plan.InputPorts.AsSpan(start, count), plan.InputSources.AsSpan(start, count), ref output)
                : processor.Process(in context, inputs.AsSpan(0, count), ref output);

            _values[context.Node.Index] = output;
            return changed;
        }
        finally
        {
            // Clearing drops the NodeValue references held by the pooled array.
            ArrayPool<NodeValue>.Shared.Return(inputs, clearArray: true);
        }
    }

    // ====================================================================
    // marcado de dependencias

    /// <summary>Un cambio en el propio nodo: lo marca, y marca como desactualizado lo que sale de él.</summary>
    public void MarkDirty(NodeId node)
    {
        lock (_gate)
        {
            if (!_graph.IsAlive(node)) return;
            EnsureCapacity();

            // The node itself gets SelfDirty here, because MarkDownstream never marks its start
            // node.
            _state[node.Index] |= SelfDirty;
            MarkDownstream(node, Stale);
        }
    }

    /// <summary>
    /// Marca todo lo que sale del nodo como cambiado en sí mismo, no solo desactualizado.
    /// </summary>
    private void MarkAllDownstreamDirty(NodeId node)
    {
        lock (_gate)
        {
            if (!_graph.IsAlive(node)) return;
            EnsureCapacity();
            MarkDownstream(node, SelfDirty);
        }
    }

    /// <summary>Marca <b>todos</b> los nodos como cambiados sin tocar la red.</summary>
    public void MarkAllDirty()
    {
        lock (_gate)
            for (int i = 0; i < _state.Length; i++) _state[i] |= SelfDirty;
    }

    /// <summary>Si el nodo está marcado como cambiado o desactualizado.</summary>
    public bool IsDirty(NodeId node)
    {
        lock (_gate)
            return _graph.IsAlive(node) && node.Index < _state.Length
                   && (_state[node.Index] & (SelfDirty | Stale)) != 0;
    }

    private void MarkDownstream(NodeId start, byte mark = Stale)
    {
        int[] pending = ArrayPool<int>.Shared.Rent(_graph.SlotCount);
        NodeId[] buffer = ArrayPool<NodeId>.Shared.Rent(_graph.SlotCount);
        bool[] visited = ArrayPool<bool>.Shared.Rent(_graph.SlotCount);
        Array.Clear(visited, 0, _graph.SlotCount);

        try
        {
            int top = 0;
            pending[top++] = start.Index;
            visited[start.Index] = true;

            while (top > 0)
            {
                int node = pending[--top];
                NodeId self = new(node, _graph.GenerationOfSlot(node));
                // OutputsOf returns the full count even when it exceeds the buffer, so the count
                // is capped before the loop.
                int count = Math.Min(_graph.OutputsOf(self, buffer), buffer.Length);

                for (int i = 0; i < count; i++)
                {
                    int next = buffer[i].Index;
                    if (visited[next]) continue;
                    // Marked on push, so each slot enters pending at most once.
                    visited[next] = true;
                    _state[next] |= mark;
                    pending[top++] = next;
                }
            }
        }
        finally
        {
            ArrayPool<int>.Shared.Return(pending);
            ArrayPool<NodeId>.Shared.Return(buffer);
            ArrayPool<bool>.Shared.Return(visited);
        }
    }

    /// <summary>
    /// Traduce cada cambio de la red en marcas de sucio; los cambios de nombre, color y posición no
    /// tocan ningún resultado.
    /// </summary>
    private void OnGraphChanged(NodeChange change)
    {
        // NodeAdded, and any other kind without a case, marks nothing.
        switch (change.Kind)
        {
            case NodeChangeKind.Connected:
            case NodeChangeKind.Disconnected:
                // Notify passes (from, to), so Other is the destination of the edge.
                MarkDirty(change.Other); // el destino del enlace arrastra a lo que sale de él
                break;
            case NodeChangeKind.FlagsChanged: // una bandera de un nodo y lo que sale de él
                MarkDirty(change.Node);
                // Every downstream node is forced to run, not just compared by stamps.
                MarkAllDownstreamDirty(change.Node);
                break;
            case NodeChangeKind.Reordered:
                MarkDirty(change.Node); // reordenar cambia el resultado
                break;
            case NodeChangeKind.Removed:
            case NodeChangeKind.Restored:
                // Removing or restoring a node changes the edges around it, so every tracked slot
                // is forced to run.
                MarkAllDirty();
                break;
            case NodeChangeKind.Renamed:
            case NodeChangeKind.Recolored:
            case NodeChangeKind.Moved:
                break;
        }
    }
}
