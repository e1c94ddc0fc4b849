using System.Numerics;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

internal static partial class ProjectGraphFile {
  /// <summary>
  /// Grupos que traen arrastre, con cada uno de sus hijos como índice del fotograma.
  /// Lo que ya no apunta a nada queda afuera, como en los pads.
  /// </summary>
  private static GroupPushFile[]? CapturePushes(AnimationProject project, Dictionary<int, int> position) {
    var pushes = new List<GroupPushFile>();
    foreach ((NodeId group, AnimationProject.GroupPush[] children) in project.Pushes) {
      // A group outside the snapshot is skipped with all its children.
      if (!position.TryGetValue(group.Index, out int index)) {
        continue;
      }

      var nodes = new List<int>();
      var values = new List<float>();
      foreach (AnimationProject.GroupPush child in children) {
        if (!position.TryGetValue(child.Node.Index, out int i)) {
          continue;
        }

        nodes.Add(i);
        // Four floats per child in the order Dx, Dy, X, Y; `nodes[i]` pairs with values 4i to
        // 4i+3.
        values.AddRange([child.Dx, child.Dy, child.X, child.Y]);
      }

      // A group with no surviving children is not written.
      if (nodes.Count > 0) {
        pushes.Add(new GroupPushFile(index, nodes.ToArray(), values.ToArray()));
      }
    }

    return pushes.Count == 0 ? null : pushes.ToArray();
  }

  /// <summary>
  /// Arma el banco desde el archivo y lo entrega al proyecto de una. Los registros
  /// referencian al grupo y a sus hijos por nodo; un grupo o hijo con el nodo caído
  /// falta (o los valores no cierran con la medida) se tira. Con
  /// <paramref name="start"/> los grupos del proyecto se quedan y reciben los del archivo.
  /// </summary>
  private static void RestorePushes(AnimationProject project, GraphFile file, NodeId[] ids,
      IReadOnlyDictionary<NodeId, AnimationProject.GroupPush[]>? start = null) {
    // A copy of `start`; a group from the file replaces the entry for the same id.
    var map = start is null ? new Dictionary<NodeId, AnimationProject.GroupPush[]>() : new Dictionary<NodeId, AnimationProject.GroupPush[]>(start);
    foreach (GroupPushFile saved in file.Pushes ?? []) {
      if ((uint)saved.Group >= (uint)ids.Length || ids[saved.Group].IsNone) {
        continue;
      }

      int[]? nodes = saved.Nodes;
      float[]? values = saved.Values;
      if (nodes is null || values is null) {
        continue;
      }

      var children = new List<AnimationProject.GroupPush>();
      // The loop stops at the shorter of `nodes` and `values`/4. For example, 3 nodes with 10
      // values give at most 2 children.
      for (int i = 0; i < nodes.Length && (i + 1) * 4 <= values.Length; i++) {
        // A skipped child still uses up its four-value slot, since `i` keeps advancing, so later
        // children stay aligned.
        if ((uint)nodes[i] >= (uint)ids.Length || ids[nodes[i]].IsNone) {
          continue;
        }

        ReadOnlySpan<float> v = values.AsSpan(i * 4, 4);
        children.Add(new AnimationProject.GroupPush(ids[nodes[i]], v[0], v[1], v[2], v[3]));
      }

      // A group with no valid children is not written, so any entry from `start` stays.
      if (children.Count > 0) {
        map[ids[saved.Group]] = children.ToArray();
      }
    }

    project.AdoptPushes(map);
  }
}
