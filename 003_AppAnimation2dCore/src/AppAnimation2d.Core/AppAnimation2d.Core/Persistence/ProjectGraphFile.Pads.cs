using System.Diagnostics;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

internal static partial class ProjectGraphFile {
  /// <summary>
  /// Fotografía de los tableros, con los nodos como índices del fotograma. Los objetivos
  /// cuyo nodo dejó de vivir viajan en -1 y al volver a abrir se quedan en reposo: el
  /// archivo no echa las claves ya ganadas por borrarse un nodo.
  /// </summary>
  private static PadFile[]? CapturePads(AnimationProject project, Dictionary<int, int> position) {
    var pads = new List<PadFile>();
    foreach (PosePad pad in project.Pads) {
      PadState state = pad.Capture();
      var targets = new PadTargetFile[state.Targets.Length];
      for (int i = 0; i < targets.Length; i++) {
        PadTarget target = state.Targets[i];
        // A dead target is kept with node -1 so the target list keeps its length and order next to
        // the stored values.
        int node = project.Graph.IsAlive(target.Node) && position.TryGetValue(target.Node.Index, out int index)
            ? index : -1;
        targets[i] = new PadTargetFile(target.Kind, node, target.RigSize, target.Strokes, target.TemplateDrawing);
      }

      // The pad id is written as is; it is not remapped through `position`.
      pads.Add(new PadFile(pad.Id, pad.Name, pad.Kind, pad.Columns, pad.Rows, pad.Interpolation,
          targets, state.Values, state.Posed, ToKeyFiles(state.Keys), state.DrawingThreshold,
          state.TurnAxis, state.FollowsCamera));
    }

    return pads.Count == 0 ? null : pads.ToArray();
  }

  /// <summary>
  /// Arma los tableros desde el archivo y los entrega al proyecto de una. Cada uno lleva
  /// sus propios objetivos, valores y claves; un objetivo cuyo nodo ya no existe se da
  /// por perdido y todo se reacomoda a la medida que quede.
  /// </summary>
  private static void RestorePads(AnimationProject project, GraphFile file, NodeId[] ids) {
    PadFile[] saved = file.Pads ?? [];
    // Over 1000 pads, only the first 1000 are read, after a warning.
    if (saved.Length > MaxPads) {
      Trace.TraceWarning($"Titiritero: el archivo trae {saved.Length} tableros; se leen los {MaxPads} primeros");
    }

    for (int i = 0; i < Math.Min(saved.Length, MaxPads); i++) {
      PadFile pad = saved[i];
      // A broken pad is dropped with a warning and the others still load. Graph errors, by
      // contrast, throw.
      if (pad is null || !Enum.IsDefined(pad.Kind) || pad.Columns < 1 || pad.Rows < 1) {
        Trace.TraceWarning($"Titiritero: tablero {i} dañado, se descarta");
        continue;
      }

      RestorePad(project, pad, ids);
    }
  }

  private static void RestorePad(AnimationProject project, PadFile saved, NodeId[] ids) {
    var targets = new PadTarget[saved.Targets?.Length ?? 0];
    var dropped = new List<int>();
    // Every target is built, even invalid ones, so indices match the stored values. The invalid
    // ones are removed after the pad exists.
    for (int i = 0; i < targets.Length; i++) {
      targets[i] = ToTarget(project, saved.Targets![i], ids, out bool valid);
      if (!valid) {
        dropped.Add(i);
      }
    }

    var keys = new List<MotionKey>();
    foreach (GraphKeyFile stored in saved.Keys ?? []) {
      MotionKey? key = ToMotionKey(stored);
      // Unreadable keys are dropped. On a repeated frame the first key wins.
      if (key is not null && !keys.Exists(k => k.Frame == key.Frame)) {
        keys.Add(key);
      }
    }

    PadInterpolation interpolation = Enum.IsDefined(saved.Interpolation)
        ? saved.Interpolation
        : PadInterpolation.Smooth;
    var state = new PadState(saved.Name ?? "", interpolation, saved.Columns, saved.Rows, targets,
        saved.Values ?? [], saved.Posed ?? [], [.. keys], saved.DrawingThreshold, saved.TurnAxis,
        saved.FollowsCamera);
    PosePad restored = project.RestorePad(saved.Id, saved.Kind, state);

    // Removal goes from the highest index down so earlier removals do not shift later ones. For
    // example, dropped [1, 3] removes 3 and then 1.
    for (int i = dropped.Count - 1; i >= 0; i--) {
      restored.RemoveTarget(dropped[i]);
    }

    // `Sanitize` runs after the removals, so it repairs against the final target count.
    int repaired = restored.Sanitize();
    if (dropped.Count > 0 || repaired > 0) {
      Trace.TraceWarning($"Titiritero: «{restored.Name}» pierde {dropped.Count} objetivos y repara {repaired} valores");
    }
  }

  private static PadTarget ToTarget(AnimationProject project, PadTargetFile file, NodeId[] ids, out bool valid) {
    // An unknown kind is read as `Drawing`, but `valid` still tests the stored kind, so such a
    // target is always dropped.
    PadTargetKind kind = Enum.IsDefined(file.Kind) ? file.Kind : PadTargetKind.Drawing;
    // Rig size matters only for `LayerRig` and `Shape`, clamped to [0, 4096]; other kinds get 0.
    int rigSize = kind is PadTargetKind.LayerRig or PadTargetKind.Shape ? Math.Clamp(file.RigSize, 0, MaxRigSize) : 0;
    // The `uint` cast sends -1 and any index that is too large to `NodeId.None`.
    NodeId node = (uint)file.Node < (uint)ids.Length ? ids[file.Node] : NodeId.None;
    valid = Enum.IsDefined(file.Kind) && kind switch {
      PadTargetKind.Controller => project.IsController(node),
      // El riel tiene que llevar todas las curvas de la configuración con que se sembró.
      PadTargetKind.LayerRig => project.FindLayer(node) is { HasRig: true } layer
          && layer.Rig.PoseSize == rigSize,
      // Cualquier capa acepta opacidad y profundidad.
      PadTargetKind.Opacity or PadTargetKind.Depth => project.FindLayer(node) is not null,
      PadTargetKind.Shape => project.FindLayer(node) is { } shapeLayer
          && !shapeLayer.IsRaster && rigSize >= 3 && rigSize <= 1024,
      _ => project.FindLayer(node) is { } vectorLayer && !vectorLayer.IsRaster,
    };
    // Strokes are kept only for `Shape` targets and only when they pass `ValidStrokes` for this
    // rig size.
    int[]? strokes = kind == PadTargetKind.Shape && PadTarget.ValidStrokes(file.Strokes, rigSize)
        ? file.Strokes
        : null;
    // A negative template drawing is raised to 0.
    return new PadTarget(kind, node, rigSize, strokes, Math.Max(0, file.Drawing));
  }
}
