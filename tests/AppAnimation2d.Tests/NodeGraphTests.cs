/*
 * Checks AnimationProject's node graph from a plain fresh project, without any UI. Each test
 * builds a small graph through the project's editing calls, then checks EvaluateFrame's draw
 * items, the result codes from CanConnect and ConnectNodes, or the graph state after History undo
 * and redo. The Stroke and LayerWithStroke helpers give every evaluated layer one sealed two-point
 * stroke. Edges and State turn the graph into strings, so a whole graph can be compared with one
 * equality.
 */
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Tests;

// Jobs: the project's node graph (AnimationProject.InitGraph) evaluates a layer through its peg and effect into the
// display and draws each edit again; NodeGraph's connection rules; node edits undo exactly; an orchestrator's cascade
// staggers its layers in its order.
public class NodeGraphTests
{
    /// <summary>
    /// Uses the first layer that a new project already has, and puts the stroke in the cel at frame
    /// 0, which is what EvaluateFrame(0) draws.
    /// </summary>
    static Layer LayerWithStroke(AnimationProject project)
    {
        var layer = project.Layers[0];
        layer.Cel(0).Add(Stroke());
        return layer;
    }

    [Fact]
    public void EvaluateFrame_DrawsTheStroke_MovedByItsPeg_InsideItsEffect()
    {
        var project = new AnimationProject();
        var layer = LayerWithStroke(project);
        var peg = project.AddNode(NodeKind.Peg, "Peg", 0, 0);
        Assert.Equal(ConnectResult.Ok, project.ConnectNodes(peg, 0, layer.Node, 0));
        // The peg feeds the layer's input 0, so its key at frame 0, (30, 40), must come out as the
        // drawn layer's Dx and Dy.
        project.SetControllerKey(peg, 0, 30, 40);
        var blur = EffectSettings.Default(EffectKind.Blur) with { Radius = 6 };
        var fx = project.AddEffectToLayer(layer, blur);
        Assert.False(fx.IsNone);

        var items = project.EvaluateFrame(0);

        // With an effect attached, the layer is not a top-level item. The single item is an
        // EffectItem, and its group holds the drawn layer.
        var effect = Assert.IsType<EffectItem>(Assert.Single(items));
        Assert.Equal(EffectKind.Blur, effect.Group.Settings.Kind);
        Assert.Equal(6f, effect.Group.Settings.Radius);
        var drawn = Assert.Single(effect.Group.Content);
        Assert.Equal(2, Assert.Single(drawn.Strokes).Points.Count);
        Assert.Equal((30f, 40f), (drawn.Dx, drawn.Dy));
    }

    [Fact]
    public void EvaluateFrame_AfterAnEdit_DrawsTheChange()
    {
        var project = new AnimationProject();
        var layer = LayerWithStroke(project);
        var peg = project.AddNode(NodeKind.Peg, "Peg", 0, 0);
        project.ConnectNodes(peg, 0, layer.Node, 0);
        var fx = project.AddEffectToLayer(layer, EffectSettings.Default(EffectKind.Blur));
        Assert.IsType<EffectItem>(Assert.Single(project.EvaluateFrame(0)));

        project.SetControllerKey(peg, 0, 7, 8);
        // After the bypass, the single item is the bare drawing. The new key (7, 8) shows that the
        // second evaluation used both edits.
        project.SetBypass(fx, true);
        var drawn = Assert.Single(project.EvaluateFrame(0));

        Assert.IsNotType<EffectItem>(drawn);
        Assert.Equal((7f, 8f), (drawn.Dx, drawn.Dy));
    }

    [Fact]
    public void CanConnect_RefusesIncompatibleDuplicateAndCycle()
    {
        var project = new AnimationProject();
        var layer = project.Layers[0];
        var a = project.AddNode(NodeKind.Peg, "A", 0, 0);
        var b = project.AddNode(NodeKind.Peg, "B", 0, 0);
        Assert.Equal(ConnectResult.Ok, project.ConnectNodes(a, 0, b, 0));
        var graph = project.Graph;

        // In order: a layer output into a peg is a type mismatch; the layer already feeds the
        // composite; b into a would close a loop, since a already feeds b; and a node into itself
        // is invalid.
        Assert.Equal(ConnectResult.Incompatible, graph.CanConnect(layer.Node, 0, a, 0));
        Assert.Equal(ConnectResult.Duplicate, graph.CanConnect(layer.Node, 0, project.CompositeNode, 0));
        Assert.Equal(ConnectResult.Cycle, graph.CanConnect(b, 0, a, 0));
        // ConnectNodes refuses with the same code and adds nothing, which is why a and b still
        // share exactly one edge.
        Assert.Equal(ConnectResult.Cycle, project.ConnectNodes(b, 0, a, 0));
        Assert.Equal(ConnectResult.Invalid, graph.CanConnect(a, 0, a, 0));
        Assert.Single(graph.Edges.ToArray(), e => e.To == a || e.To == b);
    }

    [Fact]
    public void ConnectNodes_OnAnOccupiedInput_SwapsTheSource_AsOneUndoStep()
    {
        var project = new AnimationProject();
        var layer = project.Layers[0];
        var a = project.AddNode(NodeKind.Peg, "A", 0, 0);
        var b = project.AddNode(NodeKind.Peg, "B", 0, 0);
        project.ConnectNodes(a, 0, layer.Node, 0);
        var before = Edges(project);

        // Input 0 already holds a, so it reports Occupied. With replace set to false, ConnectNodes
        // refuses, and by default it swaps a for b.
        Assert.Equal(ConnectResult.Occupied, project.Graph.CanConnect(b, 0, layer.Node, 0));
        Assert.Equal(ConnectResult.Occupied, project.ConnectNodes(b, 0, layer.Node, 0, replace: false));
        Assert.Equal(ConnectResult.Ok, project.ConnectNodes(b, 0, layer.Node, 0));
        Assert.Equal([b], Sources(project, layer.Node, 0));

        // A single Undo brings back the edge listing with a, so dropping a's cable and adding b's
        // is one history step.
        project.History.Undo();
        Assert.Equal(before, Edges(project));
    }

    [Fact]
    public void NodeEdits_UndoAndRedo_RestoreTheGraphExactly()
    {
        var project = new AnimationProject();
        var layer = project.Layers[0];
        // states[i] holds the graph after i edits, and states[0] is the fresh project.
        var states = new List<(string Nodes, string Edges)> { State(project) };
        var peg = project.AddNode(NodeKind.Peg, "Peg", 10, 20);
        states.Add(State(project));
        project.ConnectNodes(peg, 0, layer.Node, 0);
        states.Add(State(project));
        var fx = project.AddEffectToLayer(layer, EffectSettings.Default(EffectKind.Fade));
        states.Add(State(project));
        Assert.False(project.AddNode(NodeKind.Drawing, "Top", 300, 0).IsNone);
        states.Add(State(project));
        Assert.True(project.RemoveNode(layer.Node));
        states.Add(State(project));
        Assert.True(project.RemoveNode(fx));
        states.Add(State(project));
        Assert.True(project.RemoveNode(peg));
        states.Add(State(project));
        Assert.False(project.Graph.IsAlive(peg));

        // The last state is the current one, so undo starts one step before it and walks back to
        // 0. Redo then walks forward to the end.
        for (int i = states.Count - 2; i >= 0; i--)
        {
            project.History.Undo();
            Assert.Equal(states[i], State(project));
        }
        for (int i = 1; i < states.Count; i++)
        {
            project.History.Redo();
            Assert.Equal(states[i], State(project));
        }

        // A slot reused after the removal answers to a new id; the old one stays dead.
        var next = project.AddNode(NodeKind.Peg, "Next", 0, 0);
        Assert.Equal(peg.Index, next.Index);
        Assert.NotEqual(peg, next);
        Assert.False(project.Graph.IsAlive(peg));
    }

    [Theory]
    [InlineData(CascadeOrder.Stack, 100f, 0f)]
    [InlineData(CascadeOrder.Reverse, 0f, 100f)]
    public void Orchestrator_Cascade_StaggersItsLayers_InItsOrder(CascadeOrder order, float firstX, float secondX)
    {
        var project = new AnimationProject();
        var first = project.Layers[0];
        var second = project.AddLayer("Second");
        foreach (var layer in new[] { first, second })
        {
            foreach (var frame in new[] { 0, 5 }) layer.Cel(frame).Add(Stroke());
            layer.SetKey(0, 0, 0);
            layer.SetKey(5, 100, 0);
        }
        // Both layers move x from 0 at frame 0 to 100 at frame 5. In Stack order at frame 5, the
        // first layer shows 100 and the second, held back 5 frames, shows 0. Reverse swaps the
        // two.
        project.SetOrchestrator(project.CompositeNode, OrchestratorSettings.Plain with { Cascade = 5, Order = order });

        var items = project.EvaluateFrame(5);

        Assert.Equal([firstX, secondX], items.Select(i => i.Dx));
    }

    static Stroke Stroke()
    {
        // Sealed after its two points; the first test expects exactly two points.
        var stroke = new Stroke(0xFF000000, 4f, isEraser: false);
        stroke.Add(new StrokePoint(0, 0));
        stroke.Add(new StrokePoint(50, 10));
        stroke.Seal();
        return stroke;
    }

    // Each port's cables in their order; the order of cables into different ports carries nothing.
    static string Edges(AnimationProject project) =>
        string.Join(" ", project.Graph.Edges.ToArray().OrderBy(e => (e.To.Index, e.ToPort)));

    /// <summary>
    /// InputsOf fills the buffer and returns how many sources it wrote, so the slice keeps only
    /// those, at most 8.
    /// </summary>
    static NodeId[] Sources(AnimationProject project, NodeId node, int port)
    {
        var sources = new NodeId[8];
        return sources[..project.Graph.InputsOf(node, port, sources)];
    }

    /// <summary>
    /// One entry per node, in CopyNodes order, with its id, kind, name, flags and position, plus
    /// the sorted edges. Any change to any of these makes the tuples unequal.
    /// </summary>
    static (string Nodes, string Edges) State(AnimationProject project)
    {
        var graph = project.Graph;
        var ids = new NodeId[graph.NodeCount];
        graph.CopyNodes(ids);
        var nodes = ids.Select(id => $"{id}:{graph.KindOf(id)}:{graph.NameOf(id)}:{graph.FlagsOf(id)}:{graph.PositionOf(id)}");
        return (string.Join(" ", nodes), Edges(project));
    }
}
