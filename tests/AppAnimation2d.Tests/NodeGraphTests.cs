using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Tests;

// Jobs: the project's node graph (AnimationProject.InitGraph) evaluates a layer through its peg and effect into the
// display; NodeGraph's connection rules; node edits undo exactly.
public class NodeGraphTests
{
    static Layer LayerWithStroke(AnimationProject project)
    {
        var layer = project.Layers[0];
        var stroke = new Stroke(0xFF000000, 4f, isEraser: false);
        stroke.Add(new StrokePoint(0, 0));
        stroke.Add(new StrokePoint(50, 10));
        stroke.Seal();
        layer.Cel(0).Add(stroke);
        return layer;
    }

    [Fact]
    public void EvaluateFrame_DrawsTheStroke_MovedByItsPeg_InsideItsEffect()
    {
        var project = new AnimationProject();
        var layer = LayerWithStroke(project);
        var peg = project.AddNode(NodeKind.Peg, "Peg", 0, 0);
        Assert.Equal(ConnectResult.Ok, project.ConnectNodes(peg, 0, layer.Node, 0));
        project.SetControllerKey(peg, 0, 30, 40);
        var blur = EffectSettings.Default(EffectKind.Blur) with { Radius = 6 };
        var fx = project.AddEffectToLayer(layer, blur);
        Assert.False(fx.IsNone);

        var items = project.EvaluateFrame(0);

        var effect = Assert.IsType<EffectItem>(Assert.Single(items));
        Assert.Equal(EffectKind.Blur, effect.Group.Settings.Kind);
        Assert.Equal(6f, effect.Group.Settings.Radius);
        var drawn = Assert.Single(effect.Group.Content);
        Assert.Equal(2, Assert.Single(drawn.Strokes).Points.Count);
        Assert.Equal((30f, 40f), (drawn.Dx, drawn.Dy));
    }
}
