namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// Files for <see cref="NodeClip"/>.
///
/// A clip is pasted into a throwaway <see cref="AnimationProject"/> and written as a project file
/// with <see cref="ProjectFile"/>; reading loads that project back and copies its nodes out.
/// </summary>
public static class NodeClipFile
{
    /// <summary>
    /// Writes <paramref name="clip"/> as a node-graph file.
    /// </summary>
    public static async Task SaveAsync(NodeClip clip, string path, CancellationToken cancellationToken = default)
    {
        var project = new AnimationProject(null);
        // Assumes the new project starts with at least one layer. That layer is kept aside so it
        // can be dropped after the paste.
        Layer origin = project.Layers[0];

        // Pasted at the origin, with names kept as they are.
        project.PasteNodes(clip, 0f, 0f, name => name, false);
        if (project.Layers.Count > 1)
        {
            // The initial blank layer is dropped once the paste brought layers of its own.
            _ = project.RemoveLayer(origin);
        }
        await ProjectFile.SaveAsync(project, path, cancellationToken, null);
    }

    /// <summary>
    /// Reads the file back. The returned clip is rooted in a fresh project, so paste it onto the
    /// project it should land on rather than holding it around.
    /// </summary>
    public static async Task<NodeClip> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        AnimationProject project = await ProjectFile.LoadAsync(path, cancellationToken);

        // Every node in the file is copied out, so no edge between them is lost.
        var roots = new NodeId[project.Graph.NodeCount];
        // CopyNodes returns how many ids it wrote, so only that prefix is passed on.
        int count = project.Graph.CopyNodes(roots);
        return project.CopyNodes(roots[..count]);
    }
}
