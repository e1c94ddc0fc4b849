using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Tests;

// Job: the node graph's Copy and Paste (NodeGraphControl.CopySelection / PasteNodes) without the UI: the selection is
// copied as a clip (AnimationProject.CopyNodes), written to the clip file whose path the clipboard carries
// (NodeClipFile.SaveAsync, as PublishClip does), read back (NodeClipFile.LoadAsync) and pasted at an offset
// (AnimationProject.PasteNodes); the copies keep the cable between them.
public class NodeClipTests
{
    /// <summary>
    /// A project whose first layer takes a new peg's output on input 0.
    /// </summary>
    static (AnimationProject Project, NodeId Peg, Layer Layer) TwoConnectedNodes()
    {
        var project = new AnimationProject();
        var layer = project.Layers[0];
        var peg = project.AddNode(NodeKind.Peg, "Peg", 0, 0);
        Assert.Equal(ConnectResult.Ok, project.ConnectNodes(peg, 0, layer.Node, 0));
        return (project, peg, layer);
    }

    /// <summary>
    /// Pasted nodes get their source's name with " copy" appended.
    /// </summary>
    static string CopyName(string name) => name + " copy";

    static void AssertPastedCopyIsConnected(AnimationProject project, NodeId peg, Layer layer, List<NodeId> pasted)
    {
        Assert.Equal(2, pasted.Count);
        Assert.DoesNotContain(peg, pasted);
        Assert.DoesNotContain(layer.Node, pasted);
        var pegCopy = Assert.Single(pasted, id => project.Graph.KindOf(id) == NodeKind.Peg);
        var layerCopy = Assert.Single(pasted, id => project.Graph.KindOf(id) == NodeKind.Drawing);
        Assert.NotNull(project.FindLayer(layerCopy));

        // InputsOf fills the buffer and returns how many sources it wrote.
        var sources = new NodeId[4];
        Assert.Equal(1, project.Graph.InputsOf(layerCopy, 0, sources));
        Assert.Equal(pegCopy, sources[0]);
        // The original pair keeps its own cable.
        Assert.Equal(1, project.Graph.InputsOf(layer.Node, 0, sources));
        Assert.Equal(peg, sources[0]);

        var (x, y) = project.Graph.PositionOf(pegCopy);
        var (ox, oy) = project.Graph.PositionOf(peg);
        // The paste offset is (36, 36), so a peg at (0, 0) lands at (36, 36).
        Assert.Equal((ox + 36f, oy + 36f), (x, y));
    }

    [Fact]
    public void CopyAndPaste_InTheSameWindow_TheCopiesAreConnected()
    {
        var (project, peg, layer) = TwoConnectedNodes();

        var clip = project.CopyNodes([peg, layer.Node]);
        Assert.Equal(2, clip.Count);
        var pasted = project.PasteNodes(clip, 36f, 36f, CopyName);

        AssertPastedCopyIsConnected(project, peg, layer, pasted);
    }

    [Fact]
    public async Task CopyAndPaste_ThroughTheClipFile_TheCopiesAreConnected()
    {
        var (project, peg, layer) = TwoConnectedNodes();
        // A unique file per run, so test runs never read each other's clip.
        var path = Path.Combine(Path.GetTempPath(), "motloop-clip-" + Guid.NewGuid().ToString("N") + ".a2d");
        try
        {
            // Saved with the same CopyNodes clip as the in-window test, so both tests differ only
            // in the file round trip.
            await NodeClipFile.SaveAsync(project.CopyNodes([peg, layer.Node]), path, TestContext.Current.CancellationToken);
            var clip = await NodeClipFile.LoadAsync(path, TestContext.Current.CancellationToken);
            Assert.Equal(2, clip.Count);

            var pasted = project.PasteNodes(clip, 36f, 36f, CopyName);

            AssertPastedCopyIsConnected(project, peg, layer, pasted);
        }
        finally
        {
            // The clip file is removed even when an assertion fails.
            File.Delete(path);
        }
    }
}
