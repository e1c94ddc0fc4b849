using System.Diagnostics;
using System.IO;
using System.Numerics;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

/// <summary>
/// Traduce el grafo de nodos de un proyecto al formato serializable y de vuelta. Es la
/// frontera entre lo vivo y lo guardado: IDs generacionales afuera, índices adentro.
///
/// Las capas y el deformador se recrean en el orden de los archivos con los mismos datos
/// con que nacieron; los nodos extra y los cables viajan del todo. Un valor inválido en el
/// archivo hace lanzar: el guardado se partió a la mitad y no se adivina el resto.
/// </summary>
internal static partial class ProjectGraphFile {
  /// <summary>
  /// Checked before anything is created, so an oversized file leaves the project untouched.
  /// </summary>
  private const int MaxNodes = 1000000;
  private const int MaxNotes = 10000;
  private const int MaxPads = 1000;
  private const int MaxRigSize = 4096;
  private const int PushStride = 4;

  /// <summary>
  /// Reconstruye el grafo de un <see cref="GraphFile"/>. Llamado por el cargador cuando
  /// existe la sección de nodos; en su ausencia el proyecto se arma por el modelo viejo.
  /// </summary>
  public static void Restore(AnimationProject project, GraphFile? file) {
    GraphNodeFile[]? nodes = file?.Nodes;
    // Without nodes the project is left exactly as it is.
    if (nodes is null || nodes.Length == 0) {
      return;
    }

    if (nodes.Length > MaxNodes) {
      throw Corrupt("tiene demasiados nodos");
    }

    // Una cascada por cada movimiento de nodo saltaría las capas que los nodos ya
    // acomodaron. El orden se fija cuando el grafo ya está, y una sola vez.
    project.OrderSyncSuspended = true;
    try {
      // `ids` maps file index to live id and every later step reads it, so nodes must exist first.
      NodeId[] ids = CreateNodes(project, nodes);
      ApplyProperties(project.Graph, nodes, ids);
      RestoreKeys(project, nodes, ids);
      RestoreCameras(project, file!, nodes, ids);
      RestoreGuides(project, file!, nodes, ids);
      RestoreEffects(project, file!, nodes, ids);
      RestoreAttaches(project, file!, nodes, ids);
      RestorePushes(project, file!, ids);
      RestoreOrchestrators(project, file!, ids);

      // Existing edges are cleared first. `ConnectEdges` throws on a duplicate, so edges the
      // default graph already had would otherwise fail the load.
      project.Graph.ClearEdges();
      ConnectEdges(project.Graph, file!.Edges ?? [], ids);
      // Notes go after the edges because bends are kept only on edges that exist.
      RestorePads(project, file!, ids);
      RestoreNotes(project, file!, ids);
      RestoreCharacterLinks(project, file!, ids);
    } finally {
      project.OrderSyncSuspended = false;
    }

    project.SyncLayerOrder();
  }

  /// <summary>
  /// Une el grafo de un archivo al proyecto abierto: los nodos de operación nacen
  /// sueltos; los de las capas llevan las capas hasta su parte del grafo. El primer
  /// compuesto del archivo se conecta al del proyecto en <paramref name="position"/>.
  /// </summary>
  /// <remarks>
  /// Devuelve el compuesto del archivo y la traducción de sus nodos.
  /// </remarks>
  public static (NodeId Root, NodeId[] Ids) Merge(AnimationProject project, GraphFile file, IReadOnlyList<Layer> layers,
      NodeId root, int position = -1) {
    // A null node list is treated as empty.
    GraphNodeFile[] nodes = file.Nodes ?? [];
    if (nodes.Length > MaxNodes) {
      throw Corrupt("tiene demasiados nodos");
    }

    (NodeId[] ids, NodeId incoming) = MergeNodes(project, nodes, layers);
    // Passing `root` places nodes without a group under the merged root instead of at the top.
    ApplyProperties(project.Graph, nodes, ids, root);
    RestoreKeys(project, nodes, ids);
    // The project's current banks go in as `start`, so existing entries are kept and the file's
    // are added.
    RestoreGuides(project, file, nodes, ids, project.Guides);
    RestoreEffects(project, file, nodes, ids, project.Effects);
    RestoreAttaches(project, file, nodes, ids, project.Attaches);
    RestorePushes(project, file, ids, project.Pushes);
    RestoreOrchestrators(project, file, ids, project.Orchestrators);
    // Here a bad edge is warned about and dropped, while `ConnectEdges` throws.
    MergeEdges(project.Graph, file.Edges ?? [], ids);
    RestorePads(project, file, ids);
    RestoreNotes(project, file, ids, root, project.Notes);
    if (!incoming.IsNone) {
      // When the file has no composite, nothing is connected. The result of `TryConnect` is not
      // checked.
      project.Graph.TryConnect(incoming, 0, project.CompositeNode, 0, position);
    }

    return (incoming, ids);
  }

  private static (NodeId[] Ids, NodeId Root) MergeNodes(AnimationProject project, GraphNodeFile[] nodes,
      IReadOnlyList<Layer> layers) {
    NodeGraph graph = project.Graph;
    NodeId[] ids = new NodeId[nodes.Length];
    HashSet<int> taken = [];
    NodeId incoming = NodeId.None;
    for (int i = 0; i < nodes.Length; i++) {
      GraphNodeFile node = nodes[i];
      if (!Enum.IsDefined(node.Kind)) {
        throw Corrupt("un nodo tiene un tipo desconocido");
      }

      // Each layer can be claimed by one drawing node only. Display and camera nodes map to
      // `NodeId.None`, so every step that checks `IsNone` skips them.
      ids[i] = node.Kind switch {
        NodeKind.Drawing when node.Layer >= 0 =>
          node.Layer < layers.Count && taken.Add(node.Layer)
            ? layers[node.Layer].Node
            : throw Corrupt("un nodo apunta a una capa que no existe"),
        NodeKind.Display or NodeKind.Camera => NodeId.None,
        NodeKind.Deformer => MergeDeformer(project, node, layers),
        _ => graph.Add(node.Kind, node.Name ?? "", node.Color, node.Payload),
      };
      // Only the first composite becomes the incoming root; later ones are added as ordinary
      // nodes.
      if (node.Kind == NodeKind.Composite && incoming.IsNone) {
        incoming = ids[i];
      }
    }

    return (ids, incoming);
  }

  private static NodeId MergeDeformer(AnimationProject project, GraphNodeFile node, IReadOnlyList<Layer> layers) {
    Layer? layer = node.Layer >= 0 && node.Layer < layers.Count ? layers[node.Layer] : null;
    // The layer must exist and must not already have a deformer.
    if (layer is null || !layer.DeformerNode.IsNone) {
      throw Corrupt("tiene un deformador sin capa o repetido");
    }

    NodeId id = project.Graph.Add(node.Kind, node.Name ?? "", node.Color, node.Payload);
    project.AdoptDeformer(layer, id);
    return id;
  }

  private static void MergeEdges(NodeGraph graph, GraphEdgeFile[] edges, NodeId[] ids) {
    foreach (GraphEdgeFile edge in edges) {
      if ((uint)edge.From >= (uint)ids.Length || (uint)edge.To >= (uint)ids.Length) {
        throw Corrupt("un cable apunta a un nodo que no existe");
      }

      // Edges touching a node mapped to none are skipped silently.
      if (ids[edge.From].IsNone || ids[edge.To].IsNone) {
        continue; // el display y la cámara no entran en la escena
      }

      ConnectResult result = graph.TryConnect(ids[edge.From], edge.FromPort, ids[edge.To], edge.ToPort);
      if (result != ConnectResult.Ok) {
        Trace.TraceWarning($"Importar personaje: se descarta un cable que no es válido");
      }
    }
  }

  private static void ConnectEdges(NodeGraph graph, GraphEdgeFile[] edges, NodeId[] ids) {
    foreach (GraphEdgeFile edge in edges) {
      if ((uint)edge.From >= (uint)ids.Length || (uint)edge.To >= (uint)ids.Length) {
        throw Corrupt("un cable apunta a un nodo que no existe");
      }

      // Any rejected edge fails the whole load.
      if (graph.TryConnect(ids[edge.From], edge.FromPort, ids[edge.To], edge.ToPort) != ConnectResult.Ok) {
        throw Corrupt("un cable no es válido (puerto, tipo, duplicado o ciclo)");
      }
    }
  }

  // Los nodos extra nacen sueltos. Los del compuesto y el display ya existen y solo
  // reciben las propiedades.
  private static NodeId[] CreateNodes(AnimationProject project, GraphNodeFile[] nodes) {
    NodeGraph graph = project.Graph;
    NodeId[] ids = new NodeId[nodes.Length];
    HashSet<int> taken = [];
    bool hasComposite = false;
    bool hasDisplay = false;
    for (int i = 0; i < nodes.Length; i++) {
      GraphNodeFile node = nodes[i];
      if (!Enum.IsDefined(node.Kind)) {
        throw Corrupt("un nodo tiene un tipo desconocido");
      }

      if (node.Kind == NodeKind.Drawing && node.Layer >= 0) {
        // `taken` stops two file nodes from claiming the same layer.
        if (node.Layer >= project.Layers.Count || !taken.Add(node.Layer)) {
          throw Corrupt("un nodo apunta a una capa que no existe");
        }

        ids[i] = project.Layers[node.Layer].Node;
      } else if (node.Kind == NodeKind.Composite && !hasComposite) {
        hasComposite = true;
        ids[i] = project.CompositeNode;
      } else if (node.Kind == NodeKind.Display && !hasDisplay) {
        hasDisplay = true;
        ids[i] = project.DisplayNode;
      } else if (node.Kind == NodeKind.Deformer) {
        Layer? layer = node.Layer >= 0 && node.Layer < project.Layers.Count ? project.Layers[node.Layer] : null;
        if (layer is null || !layer.DeformerNode.IsNone) {
          throw Corrupt("tiene un deformador sin capa o repetido");
        }

        ids[i] = graph.Add(NodeKind.Deformer, node.Name ?? "", node.Color, node.Payload);
        project.AdoptDeformer(layer, ids[i]);
      } else {
        ids[i] = graph.Add(node.Kind, node.Name ?? "", node.Color, node.Payload);
      }
    }

    return ids;
  }

  // Propiedades de cada nodo: color, carga, banderas, posición y nombre. El nombre de una
  // capa se queda el de la capa. Los nodos sin grupo van a <root> cuando lo hay.
  private static void ApplyProperties(NodeGraph graph, GraphNodeFile[] nodes, NodeId[] ids,
      NodeId? root = default) {
    for (int i = 0; i < nodes.Length; i++) {
      NodeId id = ids[i];
      if (id.IsNone) {
        continue;
      }

      graph.SetColor(id, nodes[i].Color);
      graph.SetPayload(id, nodes[i].Payload);
      // Flags are stored in one byte, so each flag tested here needs a value below 256.
      // `Positioned` is not set as a flag; it only decides whether X and Y apply.
      foreach (NodeFlags flag in new[] {
                 NodeFlags.Visible, NodeFlags.Locked, NodeFlags.Collapsed, NodeFlags.Disabled,
                 NodeFlags.Patch, NodeFlags.Inverted, NodeFlags.Folded,
               }) {
        graph.SetFlag(id, flag, (nodes[i].Flags & (byte)flag) != 0, raise: false);
      }
      if ((nodes[i].Flags & (byte)NodeFlags.Positioned) != 0) {
        graph.SetPosition(id, nodes[i].X, nodes[i].Y, raise: false);
      }
      // A drawing node tied to a layer keeps the layer's name; the stored name is ignored.
      if (graph.KindOf(id) != NodeKind.Drawing || nodes[i].Layer < 0) {
        graph.SetName(id, nodes[i].Name ?? "", raise: false);
      }
    }

    // Parents are assigned in a second pass, after every node in the array has its properties.
    for (int i = 0; i < nodes.Length; i++) {
      if (ids[i].IsNone) {
        continue;
      }

      // -1 means no group. That goes to `root` when given, otherwise parenting is left as is.
      if (nodes[i].Parent < 0) {
        if (root is { } adopt) {
          graph.SetParent(ids[i], adopt);
        }
      } else if (nodes[i].Parent >= ids.Length || !graph.SetParent(ids[i], ids[nodes[i].Parent])) {
        throw Corrupt("un nodo está dentro de un grupo que no es válido");
      }
    }

  }

  private static void RestoreKeys(AnimationProject project, GraphNodeFile[] nodes, NodeId[] ids) {
    for (int i = 0; i < nodes.Length; i++) {
      // El pivote se guarda aunque el controlador todavía no tenga claves.
      float[]? pivot = nodes[i].Pivot;
      if (pivot is { Length: 2 } && float.IsFinite(pivot[0]) && float.IsFinite(pivot[1])
          && project.IsController(ids[i])) {
        project.RestoreControllerPivot(ids[i], new Vector2(pivot[0], pivot[1]));
      }

      GraphKeyFile[]? keys = nodes[i].Keys;
      // Keys on a node that is not a controller are ignored.
      if (keys is not { Length: > 0 } || !project.IsController(ids[i])) {
        continue;
      }

      var restored = new List<MotionKey>(keys.Length);
      foreach (GraphKeyFile key in keys) {
        // Here a bad key fails the load, while pads drop it.
        restored.Add(ToMotionKey(key) ?? throw Corrupt("tiene una clave de movimiento inválida"));
      }

      project.RestoreControllerKeys(ids[i], restored);
    }
  }

  private static int IndexOfLayer(AnimationProject project, Layer layer) {
    for (int i = 0; i < project.Layers.Count; i++) {
      if (ReferenceEquals(project.Layers[i], layer)) {
        return i;
      }
    }

    return -1;
  }

  private static InvalidDataException Corrupt(string detail) =>
      new("El archivo del proyecto está dañado: el grafo de nodos " + detail + ".");

  /// <summary>
  /// Fotografía de los efectos vivos del banco, con los nodos como índices del
  /// fotograma.
  /// </summary>
  private static EffectFile[]? CaptureEffects(AnimationProject project, Dictionary<int, int> position) {
    var effects = new List<EffectFile>();
    foreach (EffectEntry entry in project.Effects.Entries) {
      if (!project.IsEffect(entry.Node) || !position.TryGetValue(entry.Node.Index, out int index)) {
        continue;
      }

      effects.Add(new EffectFile(index, entry.Settings,
          entry.Keys is null ? null : [.. entry.Keys.Select(static k => new EffectKeyFile(k.Frame, k.Settings, k.Curve?.ToCode()))]));
    }

    return effects.Count == 0 ? null : effects.ToArray();
  }

  /// <summary>
  /// Arma el banco desde el archivo y lo entrega al proyecto de una. Los parámetros
  /// pasan por <see cref="EffectSettings.Normalized"/>. Los nodos que no llegaron a
  /// referenciarse quedan con lo de defecto, como un proyecto nuevo.
  /// </summary>
  private static void RestoreEffects(AnimationProject project, GraphFile file, GraphNodeFile[] nodes,
      NodeId[] ids, EffectBank? start = null) {
    EffectBank bank = start ?? EffectBank.Empty;
    for (int i = 0; i < nodes.Length; i++) {
      if (nodes[i].Kind != NodeKind.Effect || ids[i].IsNone) {
        continue;
      }

      EffectFile? saved = file.Effects?.FirstOrDefault(e => e.Node == i);
      // An effect node without a record gets the Blur defaults.
      var settings = saved?.Settings?.Normalized() ?? EffectSettings.Default(EffectKind.Blur);
      EffectKeyFile[]? storedKeys = saved?.Keys;
      EffectKey[]? keys = storedKeys is null ? null : RestoreKeys(storedKeys);
      // An empty key list is stored as null.
      bank = bank.With(new EffectEntry(ids[i], settings,
          keys is { Length: > 0 } ? keys : null));
    }

    project.AdoptEffects(bank);
  }

  /// <summary>
  /// Arma la curva: las claves sin ajustes se descartan, las demás pasan por
  /// <see cref="EffectTrack.Sanitized"/> y comparten lo posible con los ajustes de la
  /// primera clave.
  /// </summary>
  private static EffectKey[]? RestoreKeys(EffectKeyFile[]? stored) {
    // Keys without settings are dropped before `Sanitized` sees them.
    EffectKey[] keys = EffectTrack.Sanitized(stored!
        .Where(k => k.Settings is not null)
        .Select(k => new EffectKey(k.Frame, k.Settings!.Normalized(),
            EaseCurve.TryParse(k.Curve, out EaseCurve curve) ? curve : null)));
    // Each key's settings are passed through `SharedFrom` against the first key's settings.
    return keys.Length == 0
        ? keys
        : [.. keys.Select(k => k with { Settings = EffectTrack.SharedFrom(k.Settings, keys[0].Settings) })];
  }

  /// <summary>
  /// Fotografía de las guías de perspectiva, con los nodos como índices del fotograma.
  /// Las que ya no apuntan a nada se dejan.
  /// </summary>
  private static GuideFile[]? CaptureGuides(AnimationProject project, Dictionary<int, int> position) {
    var guides = new List<GuideFile>();
    foreach (GuideEntry entry in project.Guides.Entries) {
      if (!project.Graph.IsAlive(entry.Node) || !position.TryGetValue(entry.Node.Index, out int index)) {
        continue;
      }

      guides.Add(new GuideFile(index, PerspectiveFile.From(entry.Guide, entry.Look)));
    }

    return guides.Count == 0 ? null : guides.ToArray();
  }

  /// <summary>
  /// Arma el banco desde el archivo y lo entrega al proyecto de una. El aspecto guardado
  /// pasa por <see cref="PerspectiveLook.Normalized"/>. Las guías que no llegaron a
  /// referenciarse quedan con lo de defecto, igual que los efectos.
  /// </summary>
  /// <remarks>
  /// Con <paramref name="start"/> las guías van detrás de las que ya hay.
  /// </remarks>
  private static void RestoreGuides(AnimationProject project, GraphFile file, GraphNodeFile[] nodes,
      NodeId[] ids, GuideBank? start = null) {
    // Entries from `start` come first; the file's guides are appended after them.
    var entries = new List<GuideEntry>(start?.Entries ?? []);
    for (int i = 0; i < nodes.Length; i++) {
      if (nodes[i].Kind != NodeKind.Guide || ids[i].IsNone) {
        continue;
      }

      PerspectiveFile? saved = file.Guides?.FirstOrDefault(g => g.Node == i)?.Guide;
      PerspectiveGuide guide = saved?.ToGuide() ?? PerspectiveGuide.Default(
          PerspectiveKind.TwoPoint, project.Canvas.Width, project.Canvas.Height);
      entries.Add(new GuideEntry(ids[i], guide,
          saved?.Look?.Normalized() ?? new PerspectiveLook(true, true, 1f, false, 0.5f, 24, 0xFF3D9BFFu)));
    }

    project.AdoptGuides(new GuideBank(entries.ToArray()));
  }

  private static GraphKeyFile[]? CaptureKeys(AnimationProject project, NodeId id) {
    // Null for non-controllers and for controllers without motion, so nothing is written for them.
    return !project.IsController(id) || !project.ControllerMotion(id).HasMotion
        ? null
        : ToKeyFiles(project.ControllerMotion(id).Keys);
  }

  private static float[]? CapturePivot(AnimationProject project, NodeId id) {
    if (!project.IsController(id) || !project.HasControllerPivot(id)) {
      return null;
    }
    var pivot = project.ControllerPivot(id);
    return [pivot.X, pivot.Y];
  }

  internal static GraphKeyFile[] KeyFiles(IReadOnlyList<MotionKey> keys) => ToKeyFiles(keys);

  private static GraphKeyFile[] ToKeyFiles(IReadOnlyList<MotionKey> keys) =>
      [.. keys.Select(static k => new GraphKeyFile(k.Frame, k.X, k.Y, k.Easing, k.HasControl, k.ControlX,
          k.ControlY, k.Curve.ToStoredCode(), k.Angle, k.ScaleX, k.ScaleY, k.CurveY?.ToCode(),
          k.CurveAngle?.ToCode(), k.CurveScale?.ToCode(), k.Z, k.CurveZ?.ToCode()))];

  private static MotionKey? ToMotionKey(GraphKeyFile key) {
    // Null for a negative frame or a non-finite position. Callers decide whether to throw or drop.
    if (key.Frame < 0 || !float.IsFinite(key.X) || !float.IsFinite(key.Y)) {
      return null;
    }

    return new MotionKey(key.Frame, key.X, key.Y) {
      Curve = EaseCurve.TryParse(key.Curve, out EaseCurve curve)
          ? curve
          : EaseCurve.FromLegacy(Enum.IsDefined(key.Easing) ? key.Easing : Easing.EaseInOut),
      HasControl = key.HasControl && float.IsFinite(key.ControlX) && float.IsFinite(key.ControlY),
      ControlX = key.ControlX,
      ControlY = key.ControlY,
      Angle = float.IsFinite(key.Angle) ? key.Angle : 0,
      ScaleX = float.IsFinite(key.ScaleX) ? key.ScaleX : 1,
      ScaleY = float.IsFinite(key.ScaleY) ? key.ScaleY : 1,
      CurveY = EaseCurve.TryParse(key.CurveY, out EaseCurve curveY) ? curveY : null,
      CurveAngle = EaseCurve.TryParse(key.CurveAngle, out EaseCurve curveAngle) ? curveAngle : null,
      CurveScale = EaseCurve.TryParse(key.CurveScale, out EaseCurve curveScale) ? curveScale : null,
      Z = CameraDepth.CleanZ(key.Z),
      CurveZ = EaseCurve.TryParse(key.CurveZ, out EaseCurve curveZ) ? curveZ : null,
    };
  }
}
