using System.Numerics;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

/// <summary>
/// The orchestrators: the composite nodes that gather layers and give them one move, one fade and one clock
/// (<see cref="OrchestratorSettings"/>). The project's own composite is the master; any other composite is an
/// orchestrator inside it. The settings live beside the graph, one immutable map replaced on every edit, so the
/// caches that compare it by reference (time map, layer paths) see each change.
/// </summary>
public sealed partial class AnimationProject
{
    /// <summary>The centre of the canvas, the point orchestrators mirror, turn and scale the stage about.</summary>
    public Vector2 CanvasCenter => new(Canvas.Width / 2f, Canvas.Height / 2f);

    /// <summary>The orchestrator sidecars as the save codec needs them; a node with none has the plain settings.</summary>
    internal IReadOnlyDictionary<NodeId, OrchestratorSettings> Orchestrators => _orchestrators;

    /// <summary>Whether <paramref name="id"/> is a live orchestrator: any composite node, the master included.</summary>
    public bool IsOrchestrator(NodeId id) => Graph.IsAlive(id) && Graph.KindOf(id) == NodeKind.Composite;

    /// <summary>Whether <paramref name="id"/> is the master: the project's own composite, where every layer path ends.</summary>
    public bool IsMasterOrchestrator(NodeId id) => !id.IsNone && id == CompositeNode && Graph.IsAlive(id);

    /// <summary>An orchestrator's settings; <see cref="OrchestratorSettings.Plain"/> while it has none.</summary>
    public OrchestratorSettings OrchestratorOf(NodeId id) =>
        _orchestrators.TryGetValue(id, out var settings) ? settings : OrchestratorSettings.Plain;

    /// <summary>
    /// Sets an orchestrator's settings, normalized, as one history step; steps with the same
    /// <paramref name="coalesce"/> key in quick succession (a slider's drag) merge into one. Ignored off an orchestrator
    /// or when nothing changes.
    /// </summary>
    public void SetOrchestrator(NodeId id, OrchestratorSettings settings, string? coalesce = null)
    {
        if (!IsOrchestrator(id)) return;
        settings = settings.Normalized();
        if (OrchestratorOf(id) == settings) return;
        var before = _orchestrators;
        _orchestrators = new Dictionary<NodeId, OrchestratorSettings>(_orchestrators) { [id] = settings };
        History.Record(new OrchestratorStep(this, before, _orchestrators, coalesce));
        Engine.MarkAllDirty(); // the clock of everything under it may have moved
        Changed?.Invoke();
    }

    /// <summary>Hands the orchestrator sidecars from a load to the project in one move.</summary>
    internal void AdoptOrchestrators(Dictionary<NodeId, OrchestratorSettings> orchestrators)
    {
        _orchestrators = orchestrators;
        Engine.MarkAllDirty();
    }

    /// <summary>
    /// Takes an orchestrator out of the graph under one undo step: what fed it is wired, in its order, into each port it
    /// fed, at the place it held there; the composite's inputs then follow the layer list again. The master stays.
    /// </summary>
    private bool DissolveOrchestrator(NodeId orchestrator)
    {
        if (!IsOrchestrator(orchestrator) || IsMasterOrchestrator(orchestrator)) return false;
        var before = _layers.ToArray();
        using var group = History.Group();

        var fed = new NodeId[Math.Max(Graph.EdgeCount, 1)];
        int count = Math.Min(Graph.InputsOf(orchestrator, 0, fed), fed.Length);
        var feeds = CablesFrom(orchestrator);

        Graph.Remove(orchestrator, out var snapshot);
        History.Record(new NodeLifeStep(this, orchestrator, snapshot, added: false));
        foreach (var (cable, order) in feeds)
        {
            int at = order;
            for (int i = 0; i < count; i++)
                ConnectNodes(fed[i], 0, cable.To, cable.ToPort, replace: false, position: at >= 0 ? at++ : -1);
        }
        RestoreStacking(before);
        return true;
    }
}
