using System.Numerics;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

internal static partial class ProjectGraphFile {
  /// <summary>
  /// Fotografía de las notas del lienzo: los cuadros con su ámbito y los codos, con los
  /// nodos como índices del fotograma. Las que ya no apuntan a nada se dejan.
  /// </summary>
  private static BackdropFile[]? CaptureBackdrops(AnimationProject project, Dictionary<int, int> position) {
    var backdrops = new List<BackdropFile>();
    foreach (Backdrop backdrop in project.Notes.Backdrops) {
      int scope = backdrop.Scope is not { IsNone: false } owner ? -1
          : project.Graph.IsAlive(owner) && position.TryGetValue(owner.Index, out int s)
              ? s : -2;
      if (scope == -2) {
        continue; // un grupo que ya no está: la nota se deja
      }

      backdrops.Add(new BackdropFile(scope, backdrop.X, backdrop.Y, backdrop.Width, backdrop.Height,
          backdrop.Color, backdrop.Title, backdrop.Note));
    }

    return backdrops.Count == 0 ? null : backdrops.ToArray();
  }

  private static BendFile[]? CaptureBends(AnimationProject project, Dictionary<int, int> position) {
    var bends = new List<BendFile>();
    foreach (CableBend bend in project.Notes.Bends) {
      Edge edge = bend.Edge;
      if (!project.Graph.IsAlive(edge.From) || !project.Graph.IsAlive(edge.To) || !HasEdge(project.Graph, edge)) {
        continue;
      }

      if (!position.TryGetValue(edge.From.Index, out int from) || !position.TryGetValue(edge.To.Index, out int to)) {
        continue;
      }

      var points = new float[bend.Points.Length * 2];
      for (int i = 0; i < bend.Points.Length; i++) {
        points[i * 2] = bend.Points[i].X;
        points[i * 2 + 1] = bend.Points[i].Y;
      }

      bends.Add(new BendFile(from, edge.FromPort, to, edge.ToPort, points));
    }

    return bends.Count == 0 ? null : bends.ToArray();
  }

  /// <summary>
  /// Trae los cuadros y los codos y los entrega al proyecto de una. Un cuadro que apunte a
  /// un grupo fuera de la escena se sube a ella; un codo cuya conexión ya no existe se
  /// caería del todo. Con <paramref name="start"/> siguen a lo que los referencia: los
  /// codos asumen los ids nuevos, los cuadros se van a la raíz o a <paramref name="scene"/>.
  /// </summary>
  private static void RestoreNotes(AnimationProject project, GraphFile file, NodeId[] ids,
      NodeId? scene = null, GraphNotes? start = null) {
    var backdrops = new List<Backdrop>(start?.Backdrops ?? []);
    int nextId = start?.NextId ?? 1;
    foreach (BackdropFile saved in (file.Backdrops ?? []).Take(MaxNotes)) {
      if (!float.IsFinite(saved.X) || !float.IsFinite(saved.Y)
          || !float.IsFinite(saved.Width) || !float.IsFinite(saved.Height)) {
        continue;
      }

      NodeId scope = (uint)saved.Scope < (uint)ids.Length && !ids[saved.Scope].IsNone ? ids[saved.Scope] : scene ?? NodeId.None;
      backdrops.Add(new Backdrop(nextId++, scope, saved.X, saved.Y,
          MathF.Max(120, saved.Width), MathF.Max(70, saved.Height), saved.Color,
          saved.Title ?? "", saved.Note ?? ""));
    }

    var bends = new List<CableBend>(start?.Bends ?? []);
    foreach (BendFile saved in (file.Bends ?? []).Take(MaxNotes)) {
      if ((uint)saved.From >= (uint)ids.Length || (uint)saved.To >= (uint)ids.Length
          || ids[saved.From].IsNone || ids[saved.To].IsNone
          || saved.Points is not { Length: > 1} arr) {
        continue;
      }

      var edge = new Edge(ids[saved.From], saved.FromPort, ids[saved.To], saved.ToPort);
      var points = new List<Vector2>();
      for (int i = 0; i + 1 < arr.Length; i += 2) {
        if (float.IsFinite(arr[i]) && float.IsFinite(arr[i + 1])) {
          points.Add(new Vector2(arr[i], arr[i + 1]));
        }
      }

      if (points.Count > 0 && HasEdge(project.Graph, edge)) {
        bends.Add(new CableBend(edge, points.ToArray()));
      }
    }

    project.AdoptNotes(new GraphNotes(backdrops.ToArray(), bends.ToArray()));
  }

  private static bool HasEdge(NodeGraph graph, Edge edge) {
    foreach (Edge e in graph.Edges) {
      if (e == edge) {
        return true;
      }
    }

    return false;
  }

}
