using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

internal static partial class ProjectGraphFile {
  /// <summary>
  /// Fotografía del grafo vivo en su forma guardable: cada nodo vivo en el orden de sus
  /// ranuras, con los IDs traducidos a índices de esta lista. Los nodos de capa (y sus
  /// deformadores) llevan el índice de su capa en la pila, que es como
  /// <see cref="Restore"/> los vuelve a encontrar.
  /// </summary>
  public static GraphFile Capture(AnimationProject project) {
    NodeGraph graph = project.Graph;
    NodeId[] alive = new NodeId[graph.NodeCount];
    int count = graph.CopyNodes(alive);
    var position = new Dictionary<int, int>(count);
    for (int i = 0; i < count; i++) {
      position[alive[i].Index] = i;
    }

    var nodes = new GraphNodeFile[count];
    for (int i = 0; i < count; i++) {
      nodes[i] = CaptureNode(project, alive[i], position);
    }

    var edges = new List<GraphEdgeFile>(graph.EdgeCount);
    foreach (Edge edge in graph.Edges) {
      if (position.TryGetValue(edge.From.Index, out int from) && position.TryGetValue(edge.To.Index, out int to)) {
        edges.Add(new GraphEdgeFile(from, edge.FromPort, to, edge.ToPort));
      }
    }

    return new GraphFile(nodes, edges.ToArray(),
        Cameras: CaptureCameras(project, position),
        Cuts: CaptureCuts(project, position),
        Guides: CaptureGuides(project, position),
        Pads: CapturePads(project, position),
        Backdrops: CaptureBackdrops(project, position),
        Bends: CaptureBends(project, position),
        Effects: CaptureEffects(project, position),
        Attaches: CaptureAttaches(project, position),
        Pushes: CapturePushes(project, position),
        Orchestrators: CaptureOrchestrators(project, position),
        Characters: CaptureCharacterLinks(project, position));
  }

  private static GraphNodeFile CaptureNode(AnimationProject project, NodeId id, Dictionary<int, int> position) {
    NodeGraph graph = project.Graph;
    NodeKind kind = graph.KindOf(id);
    NodeId parent = graph.ParentOf(id);
    int parentIndex = !parent.IsNone && position.TryGetValue(parent.Index, out int p) ? p : -1;
    Layer? layer = kind switch {
      NodeKind.Drawing => project.FindLayer(id),
      NodeKind.Deformer => project.OwnerLayerOf(id),
      _ => null,
    };
    int layerIndex = layer is null ? -1 : IndexOfLayer(project, layer);
    (float x, float y) = graph.PositionOf(id);
    return new GraphNodeFile(kind, graph.NameOf(id), graph.ColorOf(id), (byte)graph.FlagsOf(id),
        parentIndex, layerIndex, graph.PayloadOf(id), x, y, CaptureKeys(project, id), CapturePivot(project, id));
  }

  /// <summary>
  /// Las claves de movimiento de vuelta desde el archivo, para quien guarda claves fuera
  /// del grafo (las capas). Una clave inválida hace lanzar, como en los controladores.
  /// </summary>
  internal static MotionKey[] MotionKeys(GraphKeyFile[] keys) =>
      [.. keys.Select(static key => ToMotionKey(key) ?? throw Corrupt("tiene una clave de movimiento inválida"))];
}
