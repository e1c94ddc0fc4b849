using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Docking;
using AppAnimation2d.App.Icons;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views.Panels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.Tests;

// The Nodes panel over the editor's model, as the dock shows it: add a node from its Add
// menu, connect two nodes by dragging a cable, group, enter the group and leave it by its breadcrumb, ungroup,
// arrange, fit; theme and density; copy, paste (through the clip file the clipboard names) and duplicate; effects
// picked in the Add menu and edited in the Inspector (kinds, blur modes, bypass, keys, recipes, saved presets,
// drawn in the export); the orchestrator's cascade and a controller's keys from the Inspector.
public class NodesJobTests
{
    private const string ClipMarker = "motloop-nodes:v1:";

    private sealed record Scene(Window Window, NodesPanel Panel, NodeGraphControl Graph, MainViewModel Vm)
    {
        public AnimationProject Project => Vm.Project;
    }

    /// <summary>The Nodes panel over a new editor model, inside its dock card, in a window.</summary>
    private static Scene Open()
    {
        var vm = new MainViewModel();
        var panel = new NodesPanel { DataContext = vm };
        var window = new Window { Width = 1100, Height = 760 };
        window.Content = new PanelView(window, PanelIds.Nodes, "panel.nodes", panel, scroll: false);
        window.Show();
        window.UpdateLayout();
        var graph = panel.FindControl<NodeGraphControl>("NodeView")!;
        return new Scene(window, panel, graph, vm);
    }

    // Until the view is fitted it shows the graph one to one, its origin 48 px in.
    private static Point Screen(float x, float y) => new(x + 48, y + 48);

    private static Point Body(AnimationProject project, NodeId id)
    {
        var (x, y) = project.Graph.PositionOf(id);
        return Screen(x + NodeLayout.NodeWidth * 0.35f, y + NodeLayout.NodeHeight * 0.55f);
    }

    private static Point BottomPort(AnimationProject project, NodeId id)
    {
        var (x, y) = project.Graph.PositionOf(id);
        return Screen(x + NodeLayout.NodeWidth / 2, y + NodeLayout.NodeHeight);
    }

    // A layer's two top inputs sit at a third and two thirds of its width; the first takes the motion.
    private static Point MotionInput(AnimationProject project, NodeId id)
    {
        var (x, y) = project.Graph.PositionOf(id);
        return Screen(x + NodeLayout.NodeWidth / 3, y);
    }

    private static Point OnWindow(Scene scene, Point local) => scene.Graph.TranslatePoint(local, scene.Window)!.Value;

    private static void Click(Scene scene, Point local, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        var at = OnWindow(scene, local);
        scene.Window.MouseMove(at, modifiers);
        scene.Window.MouseDown(at, MouseButton.Left, modifiers);
        scene.Window.MouseUp(at, MouseButton.Left, modifiers);
    }

    private static void Drag(Scene scene, Point from, Point to, MouseButton button = MouseButton.Left)
    {
        var held = button == MouseButton.Middle ? RawInputModifiers.MiddleMouseButton : RawInputModifiers.LeftMouseButton;
        var a = OnWindow(scene, from);
        var b = OnWindow(scene, to);
        scene.Window.MouseMove(a);
        scene.Window.MouseDown(a, button);
        for (int i = 1; i <= 8; i++)
            scene.Window.MouseMove(new Point(a.X + (b.X - a.X) * i / 8, a.Y + (b.Y - a.Y) * i / 8), held);
        scene.Window.MouseUp(b, button);
    }

    private static void Key(Scene scene, PhysicalKey key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        scene.Graph.Focus();
        scene.Window.KeyPressQwerty(key, modifiers);
        scene.Window.KeyReleaseQwerty(key, modifiers);
    }

    private static void Press(Control item) => item.RaiseEvent(new RoutedEventArgs(item is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    private static MenuItem Item(List<Control> items, string header) =>
        items.OfType<MenuItem>().Single(i => i.Header as string == header);

    /// <summary>A toolbar button of the panel, found by its tooltip.</summary>
    private static Button ToolbarButton(Scene scene, string tipKey) =>
        scene.Panel.GetLogicalDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == Loc.T(tipKey));

    private static NodeId[] Nodes(AnimationProject project, NodeKind kind)
    {
        var ids = new NodeId[project.Graph.NodeCount];
        int count = project.Graph.CopyNodes(ids);
        return ids[..count].Where(id => project.Graph.KindOf(id) == kind).ToArray();
    }

    private static NodeId Source(AnimationProject project, NodeId node, int port)
    {
        var sources = new NodeId[4];
        return project.Graph.InputsOf(node, port, sources) > 0 ? sources[0] : NodeId.None;
    }

    /// <summary>The layers a marquee over the whole view selects: the ones the view shows.</summary>
    private static List<Layer> LayersInView(Scene scene)
    {
        var seen = new List<Layer>();
        Action<IReadOnlyList<Layer>> collect = layers => seen.AddRange(layers);
        scene.Graph.LayersSelected += collect;
        var size = scene.Graph.Bounds.Size;
        Drag(scene, new Point(size.Width - 40, size.Height - 40), new Point(40, 80));
        scene.Graph.LayersSelected -= collect;
        return seen;
    }

    private static async Task Until(Func<Task<bool>> done)
    {
        for (int i = 0; i < 150; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (await done()) return;
            await Task.Delay(20);
        }
        Assert.Fail("timed out");
    }

    private static Stroke Ring(uint color, float cx, float cy)
    {
        var stroke = new Stroke(color, 30f, false);
        for (int i = 0; i <= 24; i++)
        {
            double a = i / 24.0 * Math.PI * 2;
            stroke.Add(new StrokePoint((float)(cx + 80 * Math.Cos(a)), (float)(cy + 80 * Math.Sin(a))));
        }
        stroke.Seal();
        return stroke;
    }

    // ------------------------------------------------------------------ Node graph editing

    [AvaloniaFact]
    public void NodesPanel_AddsConnectsGroupsEntersUngroupsArrangesAndFits()
    {
        var scene = Open();
        var project = scene.Project;
        var layer = project.Layers[0];

        // Add: the Add menu's Control Node; it comes selected, and the Inspector shows it.
        Press(Item(scene.Graph.AddMenuItems(), Loc.T("nodes.add.control")));
        var peg = Assert.Single(Nodes(project, NodeKind.Peg));
        Assert.Equal(peg, scene.Vm.Inspector.Node);
        project.MoveNodes([(peg, 40, 40), (layer.Node, 40, 260)]);

        // A cable dropped on a port of the wrong type (the control's motion on the layer's guide input) joins nothing.
        Drag(scene, BottomPort(project, peg), MotionInput(project, layer.Node) + new Point(NodeLayout.NodeWidth / 3, 0));
        Assert.True(Source(project, layer.Node, 0).IsNone);
        Assert.True(Source(project, layer.Node, 1).IsNone);

        // Connect: a cable from the control's output to the layer's motion input.
        Drag(scene, BottomPort(project, peg), MotionInput(project, layer.Node));
        Assert.Equal(peg, Source(project, layer.Node, 0));

        // Group the two (click, shift-click, the toolbar's Group).
        Click(scene, Body(project, peg));
        Click(scene, Body(project, layer.Node), RawInputModifiers.Shift);
        Press(ToolbarButton(scene, "tip.nodes.group"));
        var group = project.Graph.ParentOf(peg);
        Assert.Equal(NodeKind.Group, project.Graph.KindOf(group));
        Assert.Equal(group, project.Graph.ParentOf(layer.Node));

        // Enter it (Enter on the selected group): the breadcrumb shows the way back.
        Key(scene, PhysicalKey.Enter);
        Assert.Equal(group, scene.Graph.Scope);
        var breadcrumb = scene.Panel.FindControl<Border>("Breadcrumb")!;
        Assert.True(breadcrumb.IsVisible);
        var crumbs = scene.Panel.FindControl<StackPanel>("PathItems")!.Children.OfType<Button>().ToList();
        Assert.Equal([Loc.T("node.scope.root"), project.Graph.NameOf(group)], crumbs.Select(c => c.Content as string));
        Press(crumbs[0]);
        Assert.True(scene.Graph.Scope.IsNone);
        Assert.False(breadcrumb.IsVisible);

        // Ungroup (Ctrl+Shift+G on the group the way back selected): the nodes stay, connected.
        Key(scene, PhysicalKey.G, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.False(project.Graph.IsAlive(group));
        Assert.True(project.Graph.ParentOf(peg).IsNone);
        Assert.Equal(peg, Source(project, layer.Node, 0));

        // Arrange lays the flow out left to right, layer, orchestrator, display.
        Press(ToolbarButton(scene, "tip.nodes.arrange"));
        float X(NodeId id) => project.Graph.PositionOf(id).X;
        Assert.True(X(layer.Node) < X(project.CompositeNode));
        Assert.True(X(project.CompositeNode) < X(project.DisplayNode));

        // Fit: panned far away the view shows no layer; fitted, it shows it (a marquee drawn from its lower right
        // corner up to the upper left selects what the view shows).
        Drag(scene, new Point(500, 400), new Point(-4000, -4000), MouseButton.Middle);
        Assert.Empty(LayersInView(scene));
        Press(ToolbarButton(scene, "tip.nodes.fit"));
        Assert.Contains(layer, LayersInView(scene));
        scene.Window.Close();
    }

    [AvaloniaFact]
    public void Cutter_AcrossOneOfTwoCablesOutOfACollapsedGroup_CutsThatCableAlone()
    {
        var scene = Open();
        var project = scene.Project;
        var layer = project.Layers[0];
        var peg = project.AddNode(NodeKind.Peg, null, 40, 40);
        var guide = project.AddGuideNode(PerspectiveKind.OnePoint, "Guide", 40, 120);
        project.ConnectNodes(peg, 0, layer.Node, 0);
        project.ConnectNodes(guide, 0, layer.Node, 1);
        project.GroupNodes([peg, guide]);
        project.MoveNodes([(layer.Node, 300, 300)]);

        // The cutter (X) drawn just above the layer's motion input crosses only the control's cable.
        Key(scene, PhysicalKey.X);
        var motion = MotionInput(project, layer.Node);
        Drag(scene, motion + new Point(-12, -6), motion + new Point(12, -6));
        Assert.True(Source(project, layer.Node, 0).IsNone);
        Assert.Equal(guide, Source(project, layer.Node, 1));
        scene.Window.Close();
    }

    [AvaloniaFact]
    public void NodesPanel_ThemeAndDensity_RepaintTheGraphAndNameTheirChoices()
    {
        var scene = Open();
        var graph = scene.Graph;
        var icon = scene.Panel.FindControl<IconView>("ThemeIcon")!;
        try
        {
            Press(Item(graph.ThemeItems(), Loc.T("panel.theme.light")));
            Assert.True(graph.IsLight);
            Assert.Equal(AppIcons.Sun, icon.Glyph);
            Press(Item(graph.ThemeItems(), Loc.T("panel.theme.dark")));
            Assert.False(graph.IsLight);
            Assert.Equal(AppIcons.Moon, icon.Glyph);

            var items = graph.DensityItems();
            Assert.DoesNotContain(items.OfType<MenuItem>(), i => ((string)i.Header!).StartsWith("node.density."));
            float normal = NodeLayout.NodeWidth;
            Press(items.OfType<MenuItem>().Last());
            Assert.Equal(NodeDensity.Wide, graph.Density);
            Assert.True(NodeLayout.NodeWidth > normal);
        }
        finally
        {
            graph.SetGraphTheme(GraphTheme.Auto);
            graph.SetDensity(NodeDensity.Normal);
            scene.Window.Close();
        }
    }

    // ------------------------------------------------------------------ Copy, paste, duplicate

    private static (NodeId Peg, Layer Layer) ConnectedPair(Scene scene, string name)
    {
        var project = scene.Project;
        var layer = project.Layers[0];
        layer.Name = name;
        var peg = project.AddNode(NodeKind.Peg, "Peg", 40, 40);
        project.MoveNodes([(layer.Node, 40, 260)]);
        Assert.Equal(ConnectResult.Ok, project.ConnectNodes(peg, 0, layer.Node, 0));
        Click(scene, Body(project, peg));
        Click(scene, Body(project, layer.Node), RawInputModifiers.Shift);
        return (peg, layer);
    }

    /// <summary>The layer pasted under <paramref name="name"/> besides the original, and its motion source: a
    /// control that is itself a copy.</summary>
    private static void AssertPastedPairConnected(AnimationProject project, string name, Layer? original = null)
    {
        var copy = Assert.Single(project.Layers, l => l.Name == name && l != original);
        var source = Source(project, copy.Node, 0);
        Assert.Equal(NodeKind.Peg, project.Graph.KindOf(source));
        if (original is not null) Assert.NotEqual(Source(project, original.Node, 0), source);
    }

    [AvaloniaFact]
    public async Task CopyAndPaste_GoThroughTheClipFileOnTheClipboard_AndTheCopiesAreConnected()
    {
        var scene = Open();
        var clipboard = scene.Window.Clipboard!;
        var (_, layer) = ConnectedPair(scene, "Ink");
        await clipboard.SetTextAsync("");

        // Ctrl+C: the clip is saved to a file, and the clipboard names it.
        Key(scene, PhysicalKey.C, RawInputModifiers.Control);
        string? text = null;
        await Until(async () => (text = await clipboard.TryGetTextAsync()) is { } t && t.StartsWith(ClipMarker));
        var path = text![ClipMarker.Length..];
        var saved = await NodeClipFile.LoadAsync(path, TestContext.Current.CancellationToken);
        Assert.Equal(2, saved.Count);

        // Ctrl+V: the copies join the project, connected as the originals are.
        int before = scene.Project.Layers.Count;
        Key(scene, PhysicalKey.V, RawInputModifiers.Control);
        await Until(() => Task.FromResult(scene.Project.Layers.Count == before + 1));
        AssertPastedPairConnected(scene.Project, "Ink", layer);

        // A clip another window put on the clipboard is read back from its file.
        var other = Open();
        var (_, otherLayer) = ConnectedPair(other, "FromElsewhere");
        var elsewhere = Path.Combine(Path.GetTempPath(), "motloop-clip-" + Guid.NewGuid().ToString("N") + ".a2d");
        var broken = Path.ChangeExtension(elsewhere, ".broken.a2d");
        try
        {
            await NodeClipFile.SaveAsync(other.Project.CopyNodes([Source(other.Project, otherLayer.Node, 0), otherLayer.Node]),
                elsewhere, TestContext.Current.CancellationToken);
            await clipboard.SetTextAsync(ClipMarker + elsewhere);
            before = scene.Project.Layers.Count;
            Key(scene, PhysicalKey.V, RawInputModifiers.Control);
            await Until(() => Task.FromResult(scene.Project.Layers.Count == before + 1));
            AssertPastedPairConnected(scene.Project, "FromElsewhere");

            // A clip file that isn't a project is passed over: the paste takes the clip read last.
            await File.WriteAllTextAsync(broken, "not a project", TestContext.Current.CancellationToken);
            await clipboard.SetTextAsync(ClipMarker + broken);
            before = scene.Project.Layers.Count;
            Key(scene, PhysicalKey.V, RawInputModifiers.Control);
            await Until(() => Task.FromResult(scene.Project.Layers.Count == before + 1));
            Assert.Equal(2, scene.Project.Layers.Count(l => l.Name == "FromElsewhere"));
        }
        finally
        {
            File.Delete(elsewhere);
            File.Delete(broken);
            other.Window.Close();
            scene.Window.Close();
        }
    }

    [AvaloniaFact]
    public void Duplicate_CtrlD_CopiesTheSelectedPairBesideIt_Connected_AndUndoTakesItBack()
    {
        var scene = Open();
        var project = scene.Project;
        var (peg, layer) = ConnectedPair(scene, "Ink");
        int nodes = project.Graph.NodeCount;

        Key(scene, PhysicalKey.D, RawInputModifiers.Control);

        Assert.Equal(nodes + 2, project.Graph.NodeCount);
        var copy = Assert.Single(project.Layers, l => l != layer);
        var copyPeg = Source(project, copy.Node, 0);
        Assert.Equal(NodeKind.Peg, project.Graph.KindOf(copyPeg));
        Assert.NotEqual(peg, copyPeg);
        Assert.NotEqual(project.Graph.PositionOf(peg), project.Graph.PositionOf(copyPeg));

        scene.Vm.UndoCommand.Execute(null);
        Assert.Equal(nodes, project.Graph.NodeCount);
        Assert.Equal([layer], project.Layers);
        scene.Window.Close();
    }

    // ------------------------------------------------------------------ Effects

    [AvaloniaFact]
    public void Inspector_ListsEachEffectKindAndBlurModeOnce_AtItsOwnIndex()
    {
        var vm = new MainViewModel();
        var inspector = vm.Inspector;
        var kinds = Enum.GetValues<EffectKind>().Distinct().ToArray();
        Assert.Equal(kinds.Select(InspectorViewModel.KindText), inspector.EffectKindNames);
        var modes = Enum.GetValues<BlurMode>().Distinct().ToArray();
        Assert.Equal(modes.Select(InspectorViewModel.BlurText), inspector.BlurModeNames);
        Assert.All(kinds, k => Assert.Equal((int)k, Array.IndexOf(kinds, k)));
        Assert.All(modes, m => Assert.Equal((int)m, Array.IndexOf(modes, m)));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Effect_AddedFromTheMenu_EditedInTheInspector_IsDrawnInTheExport_AndBypassRedrawsTheCanvas()
    {
        var scene = Open();
        var project = scene.Project;
        var layer = project.Layers[0];
        layer.Cel(0).Add(Ring(0xFFE03020, 960, 540));
        project.SetFrameCount(24);
        project.MoveNodes([(layer.Node, 40, 260)]);
        Click(scene, Body(project, layer.Node));

        // No blur kind is listed twice in the Add menu.
        var headers = scene.Graph.AddMenuItems().OfType<MenuItem>().Select(i => i.Header as string).ToList();
        Assert.Equal(headers.Count, headers.Distinct().Count());

        Press(Item(scene.Graph.AddMenuItems(), Loc.F("nodes.add.effect", InspectorViewModel.KindText(EffectKind.Glow))));
        var inspector = scene.Vm.Inspector;
        var fx = inspector.Node;
        Assert.True(inspector.IsEffect);
        Assert.Equal(EffectKind.Glow, project.EffectOf(fx).Kind);

        // The Inspector turns it into a directional blur, picked by name.
        inspector.EffectKindIndex = inspector.EffectKindNames.ToList().IndexOf(InspectorViewModel.KindText(EffectKind.Blur));
        inspector.BlurModeIndex = inspector.BlurModeNames.ToList().IndexOf(InspectorViewModel.BlurText(BlurMode.Directional));
        inspector.EffectRadius = 120;
        Assert.Equal((EffectKind.Blur, BlurMode.Directional, 120f), (project.EffectOf(fx).Kind, project.EffectOf(fx).Mode, project.EffectOf(fx).Radius));

        // The export draws the smear past the ring's edge; bypassed, it doesn't, and the canvas is told to redraw.
        static int Reach(AnimationProject project)
        {
            using var frame = FrameExporter.Render(project, 0, 480, 270);
            int reach = 0;
            for (int x = 0; x < frame.Width; x++)
                if (frame.GetPixel(x, 135).Alpha > 8) reach = Math.Max(reach, Math.Abs(x - 240));
            return reach;
        }
        int blurred = Reach(project);
        int redraws = 0;
        project.Changed += () => redraws++;
        inspector.Bypassed = true;
        Assert.True(redraws > 0);
        int plain = Reach(project);
        Assert.True(blurred > plain + 10, $"blurred {blurred}, plain {plain}");
        inspector.Bypassed = false;

        // Keys: one at the playhead; the In recipe keys it from on to off over twelve frames.
        inspector.AddEffectKeyCommand.Execute(null);
        Assert.True(inspector.HasEffectKey);
        inspector.EffectRecipeInCommand.Execute(null);
        Assert.Equal([0, 12], project.EffectKeys(fx).Select(k => k.Frame));
        Assert.NotEqual(project.EffectAt(fx, 0), project.EffectAt(fx, 12));
        inspector.ClearEffectKeysCommand.Execute(null);
        Assert.False(project.HasEffectKeys(fx));

        // A saved preset comes back in the list and applies its settings.
        var name = "Smear " + Guid.NewGuid().ToString("N")[..6];
        inspector.NewPresetName = name;
        inspector.SaveEffectPresetCommand.Execute(null);
        var chip = Assert.Single(inspector.EffectPresetChips, c => c.Name == name);
        inspector.EffectRadius = 10;
        chip.ApplyCommand.Execute(null);
        Assert.Equal(120f, project.EffectOf(fx).Radius);
        chip.RemoveCommand.Execute(null);
        Assert.DoesNotContain(inspector.EffectPresetChips, c => c.Name == name);
        scene.Window.Close();
    }

    // ------------------------------------------------------------------ Orchestrator and controllers

    [AvaloniaFact]
    public void Inspector_OrchestratorCascade_StaggersTheLayers_AndResetTimeUndoesIt()
    {
        var vm = new MainViewModel();
        var project = vm.Project;
        var first = project.Layers[0];
        var second = project.AddLayer("Second");
        foreach (var layer in new[] { first, second })
        {
            foreach (var frame in new[] { 0, 5 }) layer.Cel(frame).Add(Ring(0xFF000000, 100, 100));
            layer.SetKey(0, 0, 0);
            layer.SetKey(5, 100, 0);
        }
        var inspector = vm.Inspector;
        inspector.Inspect(project.CompositeNode);
        Assert.True(inspector.IsOrchestrator);

        inspector.OrchestratorCascade = 5;
        Assert.Equal(2, project.EvaluateFrame(5).Select(i => i.Dx).Distinct().Count());
        inspector.ResetOrchestratorTimeCommand.Execute(null);
        Assert.Equal(0m, inspector.OrchestratorCascade);
        Assert.Single(project.EvaluateFrame(5).Select(i => i.Dx).Distinct());
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Inspector_ControllerKeys_MoveItsLayerBetweenThem_AndRemoveAndClearTakeThemAway()
    {
        var vm = new MainViewModel();
        var project = vm.Project;
        var layer = project.Layers[0];
        project.SetFrameCount(24);
        foreach (var frame in new[] { 0, 5, 10 }) layer.Cel(frame).Add(Ring(0xFF000000, 100, 100));
        var peg = project.AddNode(NodeKind.Peg, "Peg", 0, 0);
        project.ConnectNodes(peg, 0, layer.Node, 0);
        var inspector = vm.Inspector;
        inspector.Inspect(peg);
        Assert.True(inspector.IsPeg);

        vm.CurrentFrame = 0;
        inspector.ControllerX = 30;
        vm.CurrentFrame = 10;
        inspector.ControllerX = 90;
        Assert.True(inspector.HasControllerKey);
        float dx = Assert.Single(project.EvaluateFrame(5)).Dx;
        Assert.InRange(dx, 31f, 89f);

        // Removing a key where there is none changes nothing; at a key it takes that key.
        vm.CurrentFrame = 5;
        inspector.RemoveControllerKeyCommand.Execute(null);
        Assert.Equal(2, project.ControllerMotion(peg).Keys.Count);
        vm.CurrentFrame = 10;
        inspector.RemoveControllerKeyCommand.Execute(null);
        Assert.Single(project.ControllerMotion(peg).Keys);
        inspector.ClearControllerMotionCommand.Execute(null);
        Assert.False(project.ControllerMotion(peg).HasMotion);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void B_On_A_Clicked_Node_Bypasses_It_In_The_Main_Window_Not_Picking_The_Brush()
    {
        var (window, vm, _) = DrawingJobTests.Start();
        window.FindControl<PanelManager>("Dock")!.Layout.SetOpen(PanelIds.Nodes, true);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        var graph = window.GetLogicalDescendants().OfType<NodeGraphControl>().Single();
        Press(Item(graph.AddMenuItems(), Loc.T("nodes.add.control")));
        var peg = Assert.Single(Nodes(vm.Project, NodeKind.Peg));
        vm.Project.MoveNodes([(peg, 300, 60)]);
        vm.Tool = ToolKind.Eraser;

        var at = graph.TranslatePoint(Body(vm.Project, peg), window)!.Value;
        window.MouseMove(at);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.None);
        window.KeyReleaseQwerty(PhysicalKey.B, RawInputModifiers.None);

        Assert.True(vm.Project.IsBypassed(peg));
        Assert.Equal(ToolKind.Eraser, vm.Tool);
        window.Hide();
    }
}
