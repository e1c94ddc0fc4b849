namespace AppAnimation2d.Core.Puppeteer;

using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Nodes;

/// <summary>What a Pose Pad drives: one node, and how many channels each of the pad's cells stores for it.</summary>
public readonly record struct PadTarget(
  /// <summary>What this target is; it fixes the number of channels stored per cell.</summary>
  PadTargetKind Kind,
  /// <summary>The sheet node driven, by id like every other node reference in the document.</summary>
  NodeId Node,
  /// <summary>The point count of a rig or a shape; zero for the other kinds.</summary>
  int RigSize = 0,
  /// <summary>A shape's per-plane run lengths for a multi-part drawing, one entry per part in build order, or
  /// <c>null</c> when the shape is a single plane.</summary>
  int[]? Strokes = null,
  int TemplateDrawing = 0)
{
  /// <summary>A controller's channel count: x, y, angle, scale x, scale y.</summary>
  public const int ControllerChannels = 5;

  /// <summary>The floats one cell stores for this target.</summary>
  public int Channels => Kind switch {
    PadTargetKind.Controller => ControllerChannels,
    PadTargetKind.LayerRig => RigSize * 2,
    PadTargetKind.Shape => RigSize * 2 + 1,
    _ => 1,
  };

  /// <summary>A shape's last value is the visible one; nothing else has a visible channel.</summary>
  public int VisibleChannel => RigSize * 2;

  /// <summary>What a fresh pad starts every cell at, which is the node's own rest pose rather than zero.</summary>
  public float RestValue(int channel) => Kind switch {
    PadTargetKind.Controller => channel >= 3 ? 1 : 0,
    PadTargetKind.Drawing => -1,
    PadTargetKind.Opacity => 1,
    PadTargetKind.Shape => channel == VisibleChannel ? 1 : 0,
    _ => 0,
  };

  /// <summary>Whether <paramref name="strokes"/> is a real split of <paramref name="points"/>: at least one part,
  /// every part at least one point, together exactly the whole.</summary>
  public static bool ValidStrokes(int[]? strokes, int points) {
    // Null or empty strokes are never a valid split, even for zero points.
    if (strokes == null || strokes.Length == 0) return false;
    var total = 0;
    foreach (var run in strokes) {
      // A zero or negative run rejects the whole split.
      if (run < 1) return false;
      total += run;
    }
    // The parts must add up to exactly the point count. For example, 3 and 2 split 5 points, but
    // not 6.
    return total == points;
  }
}
