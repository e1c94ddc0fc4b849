using System.Numerics;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

internal static partial class ProjectGraphFile {
  /// <summary>
  /// Extremidades de apego vivas, con su nodo como índice del fotograma. Lo que ya no
  /// apunta a nada se deja.
  /// </summary>
  private static AttachFile[]? CaptureAttaches(AnimationProject project, Dictionary<int, int> position) {
    var attaches = new List<AttachFile>();
    foreach (var (node, settings) in project.Attaches) {
      // Both conditions are needed: the node must still be an attach in the project and must be
      // inside the snapshot.
      if (project.IsAttach(node) && position.TryGetValue(node.Index, out int index)) {
        attaches.Add(new AttachFile(index, settings));
      }
    }

    return attaches.Count == 0 ? null : attaches.ToArray();
  }

  /// <summary>
  /// Arma los fijos desde lo guardado y los entrega al proyecto de una. Cada nodo
  /// <c>Extremidad</c> vale lo que diga su registro; el que se quede sin registro se da
  /// por enderezado. Si <paramref name="start"/> trae mapa, los referidos se quedan de ese
  /// mapa y los suyos de lo guardado.
  /// </summary>
  private static void RestoreAttaches(AnimationProject project, GraphFile file, GraphNodeFile[] nodes,
      NodeId[] ids, IReadOnlyDictionary<NodeId, AttachSettings>? start = null) {
    // The dictionary is a copy of `start`, and a file record overwrites the entry for the same id.
    Dictionary<NodeId, AttachSettings> attaches = start is null ? [] : new(start);
    for (int i = 0; i < nodes.Length; i++) {
      if (nodes[i].Kind != NodeKind.Attach || ids[i].IsNone) {
        continue;
      }

      // The first record for the index wins. A node without one gets the fixed default settings.
      attaches[ids[i]] = file.Attaches?.FirstOrDefault(a => a.Node == i)?.Settings?.Normalized()
          ?? new(0, 0, -1, 1, 0, false);
    }

    project.AdoptAttaches(attaches);
  }
}
