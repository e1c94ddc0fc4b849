using System.Numerics;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

internal static partial class ProjectGraphFile {
  /// <summary>
  /// Fotografía de los nodos de cámara, con sus nodos como índices del fotograma. Las que
  /// ya no apuntan a nada se dejan.
  /// </summary>
  private static CameraFile[]? CaptureCameras(AnimationProject project, Dictionary<int, int> position) {
    var cameras = new List<CameraFile>();
    foreach (CameraEntry entry in project.Bank.Entries) {
      // Only entries whose camera node is still alive and present in the snapshot are written;
      // `position` maps a live node index to its index in the file.
      if (!project.Graph.IsAlive(entry.Node) || !position.TryGetValue(entry.Node.Index, out int node)) {
        continue;
      }

      CameraSettings settings = entry.State.Settings;
      // The target is written as -1 when there is none, it died, or it is outside the snapshot.
      // `BuildState` reads any out-of-range index back as `NodeId.None`.
      int follow = !settings.FollowTarget.IsNone && project.Graph.IsAlive(settings.FollowTarget)
          && position.TryGetValue(settings.FollowTarget.Index, out int f)
          ? f : -1;
      // Curves travel as text codes. The main curve uses `ToStoredCode`; the optional per-channel
      // curves are null when absent.
      CameraKeyFile[] keys = [.. entry.State.Keys.Select(k => new CameraKeyFile(k.Frame,
          k.X, k.Y, k.Zoom, k.Rotation, k.Shake, k.Easing, k.Curve.ToStoredCode(),
          k.ZoomCurve?.ToCode(), k.RotationCurve?.ToCode(), k.Focus, k.Aperture, k.Z,
          k.ZCurve?.ToCode(), k.Yaw, k.Pitch))];
      // `DepthReference` is flattened to a two-float array, or null when unset. `BuildState`
      // accepts only length 2 back.
      cameras.Add(new CameraFile(settings.OutputWidth, settings.OutputHeight,
          settings.ShakeAmount, settings.ShakeSpeed, settings.ShakeRotation, settings.ShakeSeed,
          follow, settings.FollowAmount, settings.FollowLag, settings.ShowFrame, settings.ShowSafeArea,
          settings.ShowThirds, settings.DimOutside, keys, node, settings.ShakeOn,
          settings.DepthOn, settings.Focal, settings.DepthReference is { } reference
              ? [reference.X, reference.Y] : null, settings.OrbitPivotZ, settings.OrbitSort));
    }

    // Null rather than an empty array, so a project without cameras writes no section.
    return cameras.Count == 0 ? null : cameras.ToArray();
  }

  private static CameraCutFile[]? CaptureCuts(AnimationProject project, Dictionary<int, int> position) {
    var cuts = new List<CameraCutFile>();
    foreach (CameraCut cut in project.Bank.Cuts) {
      // A cut whose camera died or is outside the snapshot is dropped, not remapped.
      if (project.Graph.IsAlive(cut.Camera) && position.TryGetValue(cut.Camera.Index, out int camera)) {
        cuts.Add(new CameraCutFile(cut.Frame, camera));
      }
    }

    return cuts.Count == 0 ? null : cuts.ToArray();
  }

  /// <summary>
  /// Arma el banco de cámaras y los cortes desde el archivo y los entrega al proyecto de
  /// una. Cada nodo de cámara vuelve con la suya; los que se quedan sin registro valen la
  /// toma suelta del archivo (si trae una) o nacen por defecto.
  /// </summary>
  private static void RestoreCameras(AnimationProject project, GraphFile file, GraphNodeFile[] nodes, NodeId[] ids) {
    var entries = new List<CameraEntry>();
    var camerasNode = new Dictionary<int, NodeId>();
    // La toma suelta va a la primera cámara que no tenga registro propio.
    bool sharedConsumed = false;
    for (int i = 0; i < nodes.Length; i++) {
      if (nodes[i].Kind != NodeKind.Camera) {
        continue;
      }

      // Records are matched by file index. With duplicates, the first record for that index wins.
      CameraFile? saved = file.Cameras?.FirstOrDefault(c => c.Node == i);
      if (saved is null && !sharedConsumed && file.Camera is not null) {
        saved = file.Camera;
        sharedConsumed = true;
      }

      entries.Add(new CameraEntry(ids[i], BuildState(project, ids, saved)));
      camerasNode[i] = ids[i];
    }

    var cuts = new List<CameraCut>();
    foreach (CameraCutFile saved in file.Cuts ?? []) {
      // Negative frames are dropped, and so is any index that was not a camera node in this file.
      if (saved.Frame >= 0 && camerasNode.TryGetValue(saved.Camera, out NodeId id)) {
        cuts.Add(new CameraCut(saved.Frame, id));
      }
    }

    // `DistinctBy` runs before `OrderBy`, so on a repeated frame the first cut in file order
    // survives. For example, cuts at frames 10, 5, 10 give 5 and then the first 10.
    project.AdoptCameras(new CameraBank([.. entries], [.. cuts.DistinctBy(static c => c.Frame).OrderBy(static c => c.Frame)]));
  }

  /// <summary>
  /// Traduce la toma escrita al estado vivo de un nodo de cámara. Los ajustes pasan por
  /// <see cref="CameraSettings.Sanitized"/>, un seguimiento fuera de rango queda sin nodo,
  /// y una clave sin frame, sin posición finita o con zoom no positivo hace lanzar.
  /// </summary>
  private static CameraState BuildState(AnimationProject project, NodeId[] ids, CameraFile? file) {
    if (file is null) {
      return new CameraState(CameraSettings.Default(project.Canvas.Width, project.Canvas.Height),
          []);
    }

    // Any negative or too-large index leaves the camera without a follow target instead of failing
    // the load.
    NodeId follow = file.FollowTarget >= 0 && file.FollowTarget < ids.Length
        ? ids[file.FollowTarget] : NodeId.None;
    var settings = new CameraSettings(file.OutputWidth, file.OutputHeight, file.ShakeAmount,
        file.ShakeSpeed, file.ShakeRotation, file.ShakeSeed, follow, file.FollowAmount,
        file.FollowLag, file.ShowFrame, file.ShowSafeArea, file.ShowThirds, file.DimOutside,
        file.ShakeOn, file.DepthOn, file.Focal,
        file.DepthReference is { Length: 2 } r ? new Vector2(r[0], r[1]) : null,
        file.OrbitPivotZ, file.OrbitSort).Sanitized();
    var keys = new List<CameraKey>();
    foreach (CameraKeyFile key in file.Keys ?? []) {
      // Unlike the settings, a bad key fails the whole load. Zoom must be finite and above zero
      // before clamping.
      if (key.Frame < 0 || !float.IsFinite(key.X) || !float.IsFinite(key.Y)
          || !float.IsFinite(key.Zoom) || key.Zoom <= 0) {
        throw Corrupt("tiene una clave de cámara inválida");
      }

      // Zoom is clamped to [0.05, 20], so 0.01 becomes 0.05 and 50 becomes 20. Non-finite shake
      // falls back to 1; finite shake is clamped to [0, 1].
      keys.Add(new CameraKey(key.Frame, key.X, key.Y, float.Clamp(key.Zoom, 0.05f, 20f),
          float.IsFinite(key.Rotation) ? key.Rotation : 0,
          float.IsFinite(key.Shake) ? float.Clamp(key.Shake, 0, 1) : 1,
          Enum.IsDefined(key.Easing) ? key.Easing : Easing.EaseInOut,
          EaseCurve.TryParse(key.Curve, out EaseCurve curve) && !curve.IsLegacy ? curve : null,
          EaseCurve.TryParse(key.ZoomCurve, out EaseCurve zoomCurve) ? zoomCurve : null,
          EaseCurve.TryParse(key.RotationCurve, out EaseCurve rotationCurve) ? rotationCurve : null,
          CameraFocus.CleanFocus(key.Focus), CameraFocus.CleanAperture(key.Aperture),
          CameraDepth.CleanZ(key.Z), EaseCurve.TryParse(key.ZCurve, out EaseCurve zCurve) ? zCurve : null,
          CameraDepth.CleanYaw(key.Yaw), CameraDepth.CleanPitch(key.Pitch)));
    }

    // `List.Sort` is not stable, so when two keys share a frame, which one `DistinctBy` keeps does
    // not follow file order.
    keys.Sort((a, b) => a.Frame.CompareTo(b.Frame));
    return new CameraState(settings,
        [.. keys.DistinctBy(static k => k.Frame)]);
  }
}
