using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// La red de nodos: dónde vive cada nodo, cuál es su nombre, y a qué están conectados.
/// </summary>
/// <remarks>
/// <para>
/// Cada nodo guarda junto a su tipo su metadata: banderas, color, posición, grupo y payload. El nombre
/// va aparte.
/// </para>
/// <para>
/// Cada cambio avisa por <see cref="Changed"/>, y sube <see cref="Version"/>.
/// </para>
/// <para>
/// <b>Borrar deja un hueco, no lo lleva</b>. Los identificadores son <b>generacionales</b>: borrar un nodo
/// marca su slot como libre y deja su <b>id viejo sin vida</b>. Es lo que hace posible el deshacer exacto:
/// <see cref="Remove"/> guarda el nodo <i>con su id</i> y <see cref="Restore"/> lo vuelve a poner en
/// <i>su lugar</i>.
/// </para>
/// <para>
/// <b>Los grupos son estructura</b>: <see cref="ParentOf"/>/<see cref="SetParent"/> dicen a qué grupo
/// pertenece cada nodo.
/// </para>
/// </remarks>
public sealed partial class NodeGraph
{
    private const int InitialCapacity = 16;

    /// <summary>
    /// Counts live nodes only. SlotCount also counts freed slots waiting for reuse.
    /// </summary>
    public int NodeCount => _aliveCount;
    public int EdgeCount => _edgeCount;

    /// <summary>El espacio de slots — el tamaño que <b>debe</b> tener una tabla indexada por slot.</summary>
    public int SlotCount => _slotCount;

    /// <summary>El generation vigente del slot dado.</summary>
    public int GenerationOfSlot(int slot) => _nodes[slot].Generation;

    /// <summary>
    /// Versión de la red: sube con cada cambio que se notifica, avise o no por <see cref="Changed"/>.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>Avisa de cada modificación de la red.</summary>
    public event Action<NodeChange> Changed;

    private void Notify(NodeChangeKind kind, NodeId node,
                        NodeId other = default, bool raise = true)
    {
        // Version rises even when raise is false, so anything keyed on Version, such as the
        // evaluator's cached plan, still sees changes made without an event.
        Version++;
        if (raise) Changed?.Invoke(new NodeChange(kind, node, other));
    }

    /// <summary>Si el identificador refiere a un nodo vivo — el viejo de un nodo ya borrado no lo está.</summary>
    public bool IsAlive(NodeId id) =>
        (uint)id.Index < (uint)_slotCount && _nodes[id.Index].Alive && _nodes[id.Index].Generation == id.Generation;

    // ====================================================================
    // Enlaces

    /// <summary>Conecta dos puertos, si <c>CanConnect</c> lo permite.</summary>
    /// <param name="position">El lugar entre las entradas de ese puerto; negativo lo agrega al final.</param>
    public ConnectResult TryConnect(NodeId from, int fromPort, NodeId to, int toPort, int position = -1)
    {
        ConnectResult result = CanConnect(from, fromPort, to, toPort);
        if (result != ConnectResult.Ok) return result;

        InsertEdge(IndexForPosition(to, toPort, position), new Edge(from, fromPort, to, toPort));
        Notify(NodeChangeKind.Connected, from, to);
        return ConnectResult.Ok;
    }

    /// <summary>
    /// Si la salida <paramref name="fromPort"/> de <paramref name="from"/> puede enlazarse con la entrada
    /// <paramref name="toPort"/> de <paramref name="to"/>: los dos puertos existen, sus tipos se aceptan, el
    /// enlace no está ya, no cierra un ciclo, y la entrada, si toma una sola fuente, está libre.
    /// </summary>
    public ConnectResult CanConnect(NodeId from, int fromPort, NodeId to, int toPort)
    {
        // A node cannot link to itself. Only slot indices are compared here.
        if (!IsAlive(from) || !IsAlive(to) || from.Index == to.Index) return ConnectResult.Invalid;
        ReadOnlySpan<PortSpec> outputs = NodePorts.Outputs(KindOf(from));
        ReadOnlySpan<PortSpec> inputs = NodePorts.Inputs(KindOf(to));
        if ((uint)fromPort >= (uint)outputs.Length || (uint)toPort >= (uint)inputs.Length) return ConnectResult.Invalid;
        if (!NodePorts.Compatible(outputs[fromPort].Type, inputs[toPort].Type)) return ConnectResult.Incompatible;
        // Checked before the cycle and occupancy tests, so an edge that already exists is reported
        // as Duplicate, not Occupied.
        if (IndexOf(new Edge(from, fromPort, to, toPort)) >= 0) return ConnectResult.Duplicate;
        // A path from to back to from means the new edge from → to would close a loop.
        if (Reaches(to, from)) return ConnectResult.Cycle;
        // The empty span makes InputsOf only count the sources already on the port.
        if (!inputs[toPort].Multi && InputsOf(to, toPort, default) > 0) return ConnectResult.Occupied;
        return ConnectResult.Ok;
    }

    public bool Disconnect(NodeId from, int fromPort, NodeId to, int toPort)
    {
        int index = IndexOf(new Edge(from, fromPort, to, toPort));
        if (index < 0) return false;

        RemoveEdgeAt(index);
        Notify(NodeChangeKind.Disconnected, from, to);
        return true;
    }

    /// <summary>Las fuentes conectadas a un puerto de entrada; devuelve cuántas hay aunque no quepan.</summary>
    public int InputsOf(NodeId node, int port, Span<NodeId> destination)
    {
        int written = 0;
        for (int e = 0; e < _edgeCount; e++)
        {
            // Edges are matched by slot index and port. The id's generation is not compared.
            if (_edges[e].To.Index != node.Index || _edges[e].ToPort != port) continue;
            if (written < destination.Length) destination[written] = _edges[e].From;
            written++;
        }
        return written;
    }

    /// <summary>Los destinos de los enlaces que salen del nodo; devuelve cuántos hay aunque no quepan.</summary>
    public int OutputsOf(NodeId node, Span<NodeId> destination)
    {
        int written = 0;
        for (int e = 0; e < _edgeCount; e++)
        {
            if (_edges[e].From.Index != node.Index) continue;
            if (written < destination.Length) destination[written] = _edges[e].To;
            written++;
        }
        return written;
    }

    public ReadOnlySpan<Edge> Edges => _edges.AsSpan(0, _edgeCount);

    /// <summary>
    /// Reordena las entradas de un puerto según <paramref name="order"/>; las fuentes que no aparecen
    /// quedan al final en su orden de antes.
    /// </summary>
    /// <returns><c>false</c> si el orden no cambió.</returns>
    public bool ReorderInputs(NodeId to, int toPort, ReadOnlySpan<NodeId> order)
    {
        if (!IsAlive(to)) return false;

        // This records where this port's edges sit in _edges. The new order is written back into
        // those same indices, so edges of other ports keep their places.
        List<int> indices = new();
        for (int e = 0; e < _edgeCount; e++)
        {
            if (_edges[e].To.Index == to.Index && _edges[e].ToPort == toPort) indices.Add(e);
        }

        List<Edge> current = indices.Select(i => _edges[i]).ToList();
        List<Edge> ordered = new(current.Count);
        foreach (NodeId id in order)
        {
            int found = current.FindIndex(edge => edge.From == id);
            // Ids not connected to the port, and repeated ids, are ignored. Example: inputs A, B,
            // C with order [C, C, X] become C, A, B.
            if (found >= 0 && !ordered.Contains(current[found])) ordered.Add(current[found]);
        }
        ordered.AddRange(current.Where(edge => !ordered.Contains(edge)));

        // Returning here means no Reordered notification is sent when nothing moved.
        if (ordered.SequenceEqual(current)) return false;

        for (int i = 0; i < indices.Count; i++) _edges[indices[i]] = ordered[i];
        Notify(NodeChangeKind.Reordered, to);
        return true;
    }

    /// <summary>Quita todos los enlaces.</summary>
    public void ClearEdges()
    {
        if (_edgeCount == 0) return;
        // Only the count resets. Old entries stay in the array and are overwritten by later
        // inserts.
        _edgeCount = 0;
        // Reported as a single Disconnected change with NodeId.None in place of a node.
        Notify(NodeChangeKind.Disconnected, NodeId.None);
    }

    // ====================================================================
    // Borrado y deshacer

    /// <summary>
    /// Borra un nodo con sus enlaces, saca a sus hijos del grupo, y devuelve lo necesario para
    /// <see cref="Restore"/>.
    /// </summary>
    public bool Remove(NodeId id, out NodeSnapshot snapshot)
    {
        snapshot = null;
        if (!IsAlive(id)) return false;

        // Indices are recorded in ascending order. Restore relies on that order to put each edge
        // back at its old position.
        List<(int Index, Edge Edge)> edges = new();
        for (int e = 0; e < _edgeCount; e++)
        {
            if (_edges[e].From.Index == id.Index || _edges[e].To.Index == id.Index)
                edges.Add((e, _edges[e]));
        }

        List<int> children = new();
        for (int slot = 0; slot < _slotCount; slot++)
        {
            if (_nodes[slot].Alive && _nodes[slot].Parent == id.Index)
            {
                children.Add(slot);
                // Children are detached before the snapshot is built. The snapshot keeps their
                // slots so Restore can reattach them.
                _nodes[slot].Parent = -1;
            }
        }

        snapshot = new NodeSnapshot(id, _nodes[id.Index], _names[id.Index] ?? "", edges.ToArray(), children.ToArray());

        // Removing from the highest index down keeps the lower recorded indices valid while the
        // array shifts.
        for (int i = edges.Count - 1; i >= 0; i--) RemoveEdgeAt(edges[i].Index);

        ref NodeData data = ref _nodes[id.Index];
        data.Alive = false;
        // Raising the generation is what makes every existing id for this slot stop being alive.
        data.Generation++;
        _names[id.Index] = null;
        PushFree(id.Index);
        _aliveCount--;

        Notify(NodeChangeKind.Removed, id);
        return true;
    }

    /// <summary>Vuelve a poner un nodo borrado en su slot, con su id, sus hijos y sus enlaces.</summary>
    /// <returns><c>false</c> si el slot ya no está libre.</returns>
    public bool Restore(NodeSnapshot snapshot)
    {
        int slot = snapshot.Id.Index;
        // TakeFreeSlot pulls the slot out of the free stack. Without it, a later Add could hand
        // out this slot again while it is in use.
        if (slot >= _slotCount || _nodes[slot].Alive || !TakeFreeSlot(slot)) return false;

        // The stored data carries the old generation, so snapshot.Id and ids held from before the
        // removal are alive again.
        _nodes[slot] = snapshot.Data;
        _names[slot] = snapshot.Name;
        _aliveCount++;

        foreach (int child in snapshot.Children)
        {
            // Children that were removed in the meantime are skipped.
            if (child < _slotCount && _nodes[child].Alive) _nodes[child].Parent = slot;
        }

        // Reinserting in ascending order rebuilds the original positions when the other edges are
        // unchanged. An index past the current end is clamped, which appends the edge.
        foreach ((int index, Edge edge) in snapshot.Edges)
            InsertEdge(Math.Min(index, _edgeCount), edge);

        Notify(NodeChangeKind.Restored, snapshot.Id);
        return true;
    }

    private void PushFree(int slot)
    {
        // The free stack doubles when full. It never holds more entries than there are slots.
        if (_freeCount == _free.Length) Array.Resize(ref _free, _free.Length * 2);
        _free[_freeCount++] = slot;
    }

    private bool TakeFreeSlot(int slot)
    {
        for (int i = 0; i < _freeCount; i++)
        {
            if (_free[i] != slot) continue;
            // The last entry fills the hole, so the free stack's order is not kept.
            _free[i] = _free[--_freeCount];
            return true;
        }
        return false;
    }

    private int IndexOf(Edge edge)
    {
        for (int e = 0; e < _edgeCount; e++)
        {
            if (_edges[e] == edge) return e;
        }
        return -1;
    }

    private int CountInto(NodeId to, int toPort)
    {
        int count = 0;
        for (int e = 0; e < _edgeCount; e++)
        {
            if (_edges[e].To.Index == to.Index && _edges[e].ToPort == toPort) count++;
        }
        return count;
    }

    private int IndexForPosition(NodeId to, int toPort, int position)
    {
        // A negative position appends after every edge.
        if (position < 0) return _edgeCount;

        int seen = 0;
        for (int e = 0; e < _edgeCount; e++)
        {
            if (_edges[e].To.Index != to.Index || _edges[e].ToPort != toPort) continue;
            // Position counts only edges into this port, and the new edge goes before the
            // position-th one. Example: this port's edges at array indices 2, 5 and 7 with
            // position 1 insert at 5; position 3 or more appends.
            if (seen++ == position) return e;
        }
        return _edgeCount;
    }

    private void InsertEdge(int index, Edge edge)
    {
        if (_edgeCount == _edges.Length) Array.Resize(ref _edges, _edges.Length * 2);
        // Shifts the tail right by one. When index equals _edgeCount the copy length is zero.
        Array.Copy(_edges, index, _edges, index + 1, _edgeCount - index);
        _edges[index] = edge;
        _edgeCount++;
    }

    private void RemoveEdgeAt(int index)
    {
        // Shifts the tail left over the removed edge. The old last entry stays beyond _edgeCount.
        Array.Copy(_edges, index + 1, _edges, index, _edgeCount - index - 1);
        _edgeCount--;
    }

    // ====================================================================
    // Nodos

    /// <summary>Crea un nodo, reusando un slot libre si lo hay.</summary>
    public NodeId Add(NodeKind kind, string name, uint color = 0, int payload = -1)
    {
        int slot = TakeSlot();
        ref NodeData data = ref _nodes[slot];

        // A fresh slot has generation 0, so its first id gets 1. A reused slot keeps the
        // generation Remove raised, so the new id never matches the removed node's id. Add never
        // issues generation 0.
        data = new NodeData
        {
            Kind = kind,
            Flags = NodeFlags.Visible,
            Alive = true,
            Color = color,
            Parent = -1,
            Payload = payload,
            Generation = Math.Max(data.Generation, 1),
        };
        _names[slot] = name;
        _aliveCount++;

        NodeId id = new(slot, data.Generation);
        Notify(NodeChangeKind.NodeAdded, id);
        return id;
    }

    private int TakeSlot()
    {
        // Free slots are reused last-freed first.
        if (_freeCount > 0) return _free[--_freeCount];

        if (_slotCount == _nodes.Length)
        {
            int count = _nodes.Length * 2;
            Array.Resize(ref _nodes, count);
            Array.Resize(ref _names, count);
        }
        return _slotCount++;
    }

    // ====================================================================
    // Metadata

    public NodeKind KindOf(NodeId id) => Ref(id).Kind;

    /// <summary>El nombre del nodo, o vacío si no tiene.</summary>
    public string NameOf(NodeId id)
    {
        // Called only for its check: it throws for a dead or stale id.
        Ref(id);
        return _names[id.Index] ?? "";
    }

    /// <param name="raise">Si avisa por <see cref="Changed"/>.</param>
    public void SetName(NodeId id, string name, bool raise = true)
    {
        Ref(id);
        if (_names[id.Index] == name) return;
        _names[id.Index] = name;
        Notify(NodeChangeKind.Renamed, id, raise: raise);
    }

    /// <summary>El color del cuerpo del nodo (uint).</summary>
    public uint ColorOf(NodeId id) => Ref(id).Color;

    public void SetColor(NodeId id, uint color)
    {
        ref NodeData data = ref Ref(id);
        if (data.Color == color) return;
        data.Color = color;
        Notify(NodeChangeKind.Recolored, id);
    }

    // ---- banderas ----

    public NodeFlags FlagsOf(NodeId id) => Ref(id).Flags;
    public bool HasFlag(NodeId id, NodeFlags flag) => (Ref(id).Flags & flag) != 0;

    /// <param name="raise">Si avisa por <see cref="Changed"/>.</param>
    public void SetFlag(NodeId id, NodeFlags flag, bool on, bool raise = true)
    {
        ref NodeData data = ref Ref(id);
        NodeFlags next = on ? data.Flags | flag : data.Flags & ~flag;
        if (next == data.Flags) return;
        data.Flags = next;
        Notify(NodeChangeKind.FlagsChanged, id, raise: raise);
    }

    // ---- posición ----

    public (float X, float Y) PositionOf(NodeId id)
    {
        ref NodeData data = ref Ref(id);
        return (data.X, data.Y);
    }

    public bool IsPlaced(NodeId id) => (Ref(id).Flags & NodeFlags.Placed) != 0;

    /// <param name="raise">Si avisa por <see cref="Changed"/>.</param>
    public void SetPosition(NodeId id, float x, float y, bool raise = true)
    {
        ref NodeData data = ref Ref(id);
        // Placed is part of the test, so the first SetPosition marks the node as placed and
        // notifies even at its current coordinates.
        if (data.X == x && data.Y == y && (data.Flags & NodeFlags.Placed) != 0) return;
        data.X = x;
        data.Y = y;
        data.Flags |= NodeFlags.Placed; // ahora sabe dónde está
        Notify(NodeChangeKind.Moved, id, raise: raise);
    }

    // ---- payload: el índice del dato asociado al nodo ----

    public int PayloadOf(NodeId id) => Ref(id).Payload;
    /// <summary>
    /// Does not notify and does not raise Version.
    /// </summary>
    public void SetPayload(NodeId id, int payload) => Ref(id).Payload = payload;

    // ---- grupos ----

    /// <summary>El grupo al que pertenece el nodo — <c>NodeId.None</c> si no está en ninguno.</summary>
    public NodeId ParentOf(NodeId id)
    {
        int parent = Ref(id).Parent;
        // Parent holds a slot index. The id is rebuilt with that slot's current generation.
        return parent < 0 ? NodeId.None : new NodeId(parent, _nodes[parent].Generation);
    }

    /// <summary>Pone al nodo dentro de un grupo (<see cref="NodeId.None"/> lo saca del suyo).</summary>
    /// <returns>
    /// <c>false</c> si el destino no es un grupo vivo, o si el nodo quedaría dentro de sí mismo.
    /// </returns>
    public bool SetParent(NodeId id, NodeId group)
    {
        ref NodeData data = ref Ref(id);

        if (group.IsNone)
        {
            data.Parent = -1;
            // Group membership changes are reported as FlagsChanged, which the evaluator treats as
            // a change to the node and to everything downstream of it.
            Notify(NodeChangeKind.FlagsChanged, id);
            return true;
        }

        if (!IsAlive(group) || _nodes[group.Index].Kind != NodeKind.Group) return false;

        // el nodo no puede entrar en sí mismo ni en uno de sus descendientes
        for (int current = group.Index; current >= 0; current = _nodes[current].Parent)
        {
            if (current == id.Index) return false;
        }

        data.Parent = group.Index;
        Notify(NodeChangeKind.FlagsChanged, id);
        return true;
    }

    /// <summary>Copia los nodos vivos que quepan en el destino y devuelve cuántos copió.</summary>
    public int CopyNodes(Span<NodeId> destination)
    {
        int written = 0;
        for (int slot = 0; slot < _slotCount && written < destination.Length; slot++)
        {
            if (_nodes[slot].Alive) destination[written++] = new NodeId(slot, _nodes[slot].Generation);
        }
        return written;
    }

    private ref NodeData Ref(NodeId id)
    {
        if (!IsAlive(id))
            throw new ArgumentException($"El nodo {id} no existe (o es un identificador viejo).", nameof(id));
        return ref _nodes[id.Index];
    }

    /// <summary>Los hijos directos de un grupo (con <see cref="NodeId.None"/>, los nodos sin grupo).</summary>
    /// <remarks>Devuelve cuántos hay aunque no quepan en el destino.</remarks>
    public int ChildrenOf(NodeId group, Span<NodeId> destination)
    {
        int written = 0;
        for (int slot = 0; slot < _slotCount; slot++)
        {
            if (!_nodes[slot].Alive) continue;
            int parent = _nodes[slot].Parent;
            // A dead group has no children, even if slots still point at it.
            bool belongs = group.IsNone ? parent < 0 : parent == group.Index && IsAlive(group);
            if (!belongs) continue;
            if (written < destination.Length) destination[written] = new NodeId(slot, _nodes[slot].Generation);
            written++;
        }
        return written;
    }

    /// <summary>Si <paramref name="ancestor"/> contiene a <paramref name="node"/>, directa o indirectamente.</summary>
    public bool IsAncestor(NodeId ancestor, NodeId node)
    {
        if (!IsAlive(ancestor) || !IsAlive(node)) return false;

        int parent = _nodes[node.Index].Parent;
        while (parent >= 0)
        {
            if (parent == ancestor.Index) return true;
            parent = _nodes[parent].Parent;
        }
        return false;
    }

    /// <summary>
    /// El nodo que representa a <paramref name="node"/> visto desde <paramref name="scope"/>: el grupo
    /// colapsado más externo que lo contiene dentro de ese alcance, o el propio nodo;
    /// <c>NodeId.None</c> si no está dentro de <paramref name="scope"/>.
    /// </summary>
    public NodeId Representative(NodeId node, NodeId scope)
    {
        if (!IsAlive(node)) return NodeId.None;
        if (!scope.IsNone && !IsAncestor(scope, node)) return NodeId.None;

        // Each collapsed group met on the way up replaces rep, so the outermost one below scope
        // wins. Example: a node inside collapsed B, inside collapsed A, with scope None, gives A.
        NodeId rep = node;
        int parent = _nodes[node.Index].Parent;
        // The walk stops at scope itself, so scope never stands for its own contents.
        while (parent >= 0 && (scope.IsNone || parent != scope.Index))
        {
            if ((_nodes[parent].Flags & NodeFlags.Collapsed) != 0)
                rep = new NodeId(parent, _nodes[parent].Generation);
            parent = _nodes[parent].Parent;
        }
        return rep;
    }

    /// <summary>
    /// El ancestro directo de <paramref name="node"/> que pertenece a <paramref name="scope"/> — el
    /// representante <b>sin</b> mirar el colapso: el nodo mismo si ya es hijo del grupo.
    /// </summary>
    public NodeId MemberOf(NodeId node, NodeId scope)
    {
        if (!IsAlive(node)) return NodeId.None;
        int current = node.Index;
        while (true)
        {
            int parent = _nodes[current].Parent;
            bool direct = scope.IsNone ? parent < 0 : parent == scope.Index;
            if (direct) return new NodeId(current, _nodes[current].Generation);
            // The walk reached the top without meeting scope, so the node is not inside it.
            if (parent < 0) return NodeId.None;
            current = parent;
        }
    }

    // ====================================================================
    // Configuración de conexiones

    /// <summary>¿Hay un camino de <paramref name="start"/> a <paramref name="target"/> siguiendo los enlaces? Si sí, conectar <c>target → start</c> cerraría un ciclo.</summary>
    public bool Reaches(NodeId start, NodeId target)
    {
        if (!IsAlive(start) || !IsAlive(target)) return false;
        if (start.Index == target.Index) return true;

        // Pooled arrays may be longer than _slotCount. Only the first _slotCount entries are
        // cleared and used.
        bool[] visited = ArrayPool<bool>.Shared.Rent(_slotCount);
        int[] pending = ArrayPool<int>.Shared.Rent(_slotCount);
        Array.Clear(visited, 0, _slotCount);

        try
        {
            int top = 0;
            pending[top++] = start.Index;
            // Marking on push means each slot enters pending at most once, so _slotCount entries
            // are enough.
            visited[start.Index] = true;

            while (top > 0)
            {
                int node = pending[--top];
                // Every popped node scans all edges, so the cost grows with nodes times edges.
                for (int e = 0; e < _edgeCount; e++)
                {
                    if (_edges[e].From.Index != node) continue;
                    int next = _edges[e].To.Index;
                    if (next == target.Index) return true;
                    if (!visited[next]) { visited[next] = true; pending[top++] = next; }
                }
            }
            return false;
        }
        finally
        {
            ArrayPool<bool>.Shared.Return(visited);
            ArrayPool<int>.Shared.Return(pending);
        }
    }

    /// <summary>
    /// El orden de evaluación: del fondo de la red hacia <paramref name="root"/> — de las hojas hacia
    /// la salida.
    /// </summary>
    /// <remarks>
    /// DFS en postorden sobre los enlaces que entran, en el orden en que están guardados. Solo entran los
    /// nodos que tienen todas las banderas de <paramref name="required"/>; lo que no llega a
    /// <paramref name="root"/> no se evalúa.
    /// </remarks>
    public int UpstreamOrder(NodeId root, Span<NodeId> destination, NodeFlags required = NodeFlags.None)
    {
        if (!IsAlive(root)) return 0;

        bool[] visited = ArrayPool<bool>.Shared.Rent(_slotCount);
        int[] stackNodes = ArrayPool<int>.Shared.Rent(_slotCount);
        int[] stackCursors = ArrayPool<int>.Shared.Rent(_slotCount);
        Array.Clear(visited, 0, _slotCount);

        try
        {
            int count = 0;
            int top = 0;
            stackNodes[top] = root.Index;
            // stackCursors holds, for each stack entry, the edge index from which to search for
            // its next incoming edge.
            stackCursors[top++] = 0;
            visited[root.Index] = true;

            while (top > 0)
            {
                int node = stackNodes[top - 1];
                int edge = NextIncoming(node, stackCursors[top - 1]);

                if (edge >= 0)
                {
                    stackCursors[top - 1] = edge + 1;
                    int input = _edges[edge].From.Index;

                    // A node missing a required flag is not entered. Nodes reachable only through
                    // it are left out too.
                    if (!visited[input] && (_nodes[input].Flags & required) == required)
                    {
                        visited[input] = true;
                        stackNodes[top] = input;
                        stackCursors[top++] = 0;
                    }
                    continue;
                }

                // A node is written after all its accepted inputs, so inputs come before their
                // consumers and root comes last.
                top--;
                if (count >= destination.Length)
                    throw new ArgumentException("El destino es demasiado pequeño para el orden de evaluación.", nameof(destination));

                destination[count++] = new NodeId(node, _nodes[node].Generation);
            }

            return count;
        }
        finally
        {
            ArrayPool<bool>.Shared.Return(visited);
            ArrayPool<int>.Shared.Return(stackNodes);
            ArrayPool<int>.Shared.Return(stackCursors);
        }
    }

    /// <summary>El próximo enlace que <i>entra</i> a <paramref name="node"/> desde el índice <paramref name="from"/>.</summary>
    /// <returns><c>-1</c> si no hay ninguno.</returns>
    private int NextIncoming(int node, int from)
    {
        for (int e = from; e < _edgeCount; e++)
        {
            if (_edges[e].To.Index == node) return e;
        }
        return -1;
    }

    // ====================================================================
    // Almacenamiento

    private NodeData[] _nodes = new NodeData[InitialCapacity];
    private string[] _names = new string[InitialCapacity];
    private int[] _free = new int[InitialCapacity];   // pila de slots libres
    private Edge[] _edges = new Edge[InitialCapacity];
    private int _slotCount;
    private int _freeCount;
    private int _aliveCount;
    private int _edgeCount;

}
