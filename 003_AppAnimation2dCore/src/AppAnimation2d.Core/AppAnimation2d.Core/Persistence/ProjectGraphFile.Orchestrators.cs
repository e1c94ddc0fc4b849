using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

internal static partial class ProjectGraphFile {
  /// <summary>
  /// Orquestadores que difieren del corriente, con su nodo como índice de la escena. Los
  /// corrientes no se escriben y al cargar nacen corrientes.
  /// </summary>
  private static OrchestratorFile[]? CaptureOrchestrators(AnimationProject project,
      Dictionary<int, int> position) {
    var list = new List<OrchestratorFile>();
    foreach ((NodeId id, OrchestratorSettings settings) in project.Orchestrators) {
      if (!project.IsOrchestrator(id) || !position.TryGetValue(id.Index, out int index)
          || settings == OrchestratorSettings.Plain) {
        continue;
      }

      list.Add(new OrchestratorFile(index, settings));
    }

    return list.Count == 0 ? null : list.ToArray();
  }

  /// <summary>
  /// Trae los orquestadores como valores y los entrega al proyecto de una. Los registros
  /// apuntan a índices de la lista: un índice con el nodo caído se tira, y todo valor
  /// pasa por <see cref="OrchestratorSettings.Normalized"/>. Con <paramref name="start"/>
  /// se quedan los del proyecto y reciben los suyos de la lista.
  /// </summary>
  private static void RestoreOrchestrators(AnimationProject project, GraphFile file,
      NodeId[] ids, IReadOnlyDictionary<NodeId, OrchestratorSettings>? start = null) {
    // A copy of `start`; file records override it. With duplicate records, the last one wins.
    var map = start is null ? new Dictionary<NodeId, OrchestratorSettings>() : new Dictionary<NodeId, OrchestratorSettings>(start);
    foreach (OrchestratorFile saved in file.Orchestrators ?? []) {
      if ((uint)saved.Node >= (uint)ids.Length || ids[saved.Node].IsNone) {
        continue;
      }

      OrchestratorSettings? settings = saved.Settings;
      // A record with null settings is skipped, leaving any value from `start` in place.
      if (settings is not null) {
        map[ids[saved.Node]] = settings.Normalized();
      }
    }

    project.AdoptOrchestrators(map);
  }
}
