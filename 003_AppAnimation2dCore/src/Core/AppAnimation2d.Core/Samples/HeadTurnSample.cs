/*
 * Builds a 192-frame, 24 fps sample project of a drawn head that turns around and then back. Build
 * creates a head peg with child pegs for the ears, eyes, nose and mouth, each driving a drawn
 * layer, adds a hair layer with extra cels, and gathers the ids and layers into a Rig. AddTurn
 * then fills an eight-view turn pad. For each view, PoseFeature places every feature on a circle
 * around the head and sets its shift, side scale, and either opacity or ear depth, while HairFor
 * picks a hair drawing. The pad is finally turned forward and backward on the timeline.
 */
using System;
using System.Numerics;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core.Samples;

/// <summary>Three-quarter face turns by perspective animation.</summary>
public static class HeadTurnSample
{
  public const int FrameCount = 192;
  public const int Fps = 24;
  public const int Views = 8;
  public const float Radius = 240;
  const uint Ink = 0xFF2A2A2A;
  const uint Skin = 0xFFFFDDB8;
  const uint White = 0xFFFFFFFF;
  const uint NoseColor = 0xFFF0B48E;
  const uint HairColor = 0xFF5A3A22;
  public const int TurnStart = 12, TurnFrames = 72, BackStart = 108;
  /// <summary>
  /// EarFront is the cosine above which an ear gets a nonzero depth; EarSide is the smallest ear
  /// scale, reached when the ear's cosine is 0 or below.
  /// </summary>
  const float HiddenScale = 0.15f, EarFront = 0.25f, EarSide = 0.6f;
  /// <summary>
  /// Non-ear opacity ramps from 0 at cos = -FadeEnd to 1 at cos = -FadeEnd + FadeWidth, that is
  /// from -0.30 to -0.05.
  /// </summary>
  const float FadeEnd = 0.30f, FadeWidth = 0.25f, NoseSide = 0.7f;
  /// <summary>
  /// Degrees is the feature's angle on the head's circle at view 0, and Travel scales its sideways
  /// sweep relative to Radius. MinScale floors the side scale of non-ear features; only the nose
  /// overrides it, with NoseSide.
  /// </summary>
  readonly record struct Feature(NodeId Peg, float Degrees, float Travel, bool IsEar, Layer[] Layers, float MinScale = HiddenScale);
  public static AnimationProject Build(Func<FacePart, string> nameOf)
  {
    return Build(nameOf, out _);
  }

  public static AnimationProject Build(Func<FacePart, string> nameOf, out Rig rig)
  {
    var project = new AnimationProject(number => $"{nameOf(FacePart.HeadProject)} {number}")
    {
      Name = nameOf(FacePart.HeadProject),
      OutputFps = Fps,
      AuthorFps = Fps,
    };
    project.SetFrameCount(FrameCount);
    var center = new Vector2(project.Canvas.Width / 2f, project.Canvas.Height / 2f);

    var head = project.Graph.Add(NodeKind.Peg, nameOf(FacePart.Face));
    // The left ear reuses the project's existing first layer instead of adding one. The remaining
    // layers are created in this order: right ear, head, each eye followed by its pupil, nose,
    // mouth, hair.
    var (leftEar, leftEarLayer) = (Ear(project, nameOf, FacePart.LeftEar, head, project.Layers[0],
      center + new Vector2(-Radius * 1.02f, Radius * .12f)));
    var (rightEar, rightEarLayer) = (Ear(project, nameOf, FacePart.RightEar, head, project.AddLayer(),
      center + new Vector2(Radius * 1.02f, Radius * .12f)));
    var headLayer = Drawn(project, nameOf, FacePart.Head, head, project.AddLayer(),
      FaceSample.Circle(center, Radius, Radius, Skin));

    var (leftEye, leftEyeLayer, leftPupilLayer) = (Eye(project, nameOf, head,
      center + new Vector2(-Radius * .38f, -Radius * .12f), FacePart.LeftEye, FacePart.LeftPupil));
    var (rightEye, rightEyeLayer, rightPupilLayer) = (Eye(project, nameOf, head,
      center + new Vector2(Radius * .38f, -Radius * .12f), FacePart.RightEye, FacePart.RightPupil));
    var nosePivot = center + new Vector2(0, Radius * .18f);
    var (nose, noseLayer) = Piece(project, nameOf, FacePart.Nose, head, project.AddLayer(),
      FaceSample.Circle(nosePivot, Radius * .09f, Radius * .07f, NoseColor), nosePivot);
    var mouthPivot = center + new Vector2(0, Radius * .48f);
    var (mouth, mouthLayer) = Piece(project, nameOf, FacePart.Mouth, head, project.AddLayer(),
      FaceSample.Smile(mouthPivot, Radius * .30f, Radius * .10f), mouthPivot);
    var hairLayer = Hair(project, nameOf, head, center);
    project.SetControllerPivot(head, center);
    rig = new(head, leftEar, rightEar, leftEye, rightEye, nose, mouth,
      leftEarLayer, rightEarLayer, headLayer, leftEyeLayer, leftPupilLayer, rightEyeLayer,
      rightPupilLayer, noseLayer, mouthLayer, hairLayer);
    AddTurn(project, nameOf, rig);
    // Clears the history so the setup steps recorded while building do not stay in it.
    project.History.Clear();
    return project;
  }

  public sealed record Rig(
    NodeId Head,
    NodeId LeftEar,
    NodeId RightEar,
    NodeId LeftEye,
    NodeId RightEye,
    NodeId Nose,
    NodeId Mouth,
    Layer LeftEarLayer,
    Layer RightEarLayer,
    Layer HeadLayer,
    Layer LeftEyeLayer,
    Layer LeftPupilLayer,
    Layer RightEyeLayer,
    Layer RightPupilLayer,
    Layer NoseLayer,
    Layer MouthLayer,
    Layer HairLayer);

  /// <summary>
  /// An ear is a skin-colored ellipse, 0.14R by 0.20R, with its own peg pivoting at the ellipse
  /// center.
  /// </summary>
  static (NodeId Peg, Layer Layer) Ear(AnimationProject project, Func<FacePart, string> nameOf, FacePart part, NodeId head, Layer layer, Vector2 at)
    => Piece(project, nameOf, part, head, layer, FaceSample.Circle(at, Radius * .14f, Radius * .20f, Skin), at);

  static (NodeId Peg, Layer EyeLayer, Layer PupilLayer) Eye(AnimationProject project, Func<FacePart, string> nameOf, NodeId head, Vector2 at, FacePart eyePart, FacePart pupilPart)
  {
    var (eye, eyeLayer) = (Piece(project, nameOf, eyePart, head, project.AddLayer(), FaceSample.Circle(at, Radius * .15f, Radius * .19f, White), at));
    // The pupil is wired to the eye peg rather than to the head, so it inherits the eye's per-view
    // shift and scale.
    var pupilLayer = Drawn(project, nameOf, pupilPart, eye, project.AddLayer(), FaceSample.Circle(at, Radius * .065f, Radius * .065f, Ink));
    return (eye, eyeLayer, pupilLayer);
  }

  static (NodeId Peg, Layer Layer) Piece(AnimationProject project, Func<FacePart, string> nameOf, FacePart part, NodeId parent, Layer layer, Stroke drawing, Vector2 pivot)
  {
    var peg = project.Graph.Add(NodeKind.Peg, nameOf(part));
    // Port 0 of the parent feeds port 0 of the new peg, which makes every piece a child of the
    // head peg.
    project.Graph.TryConnect(parent, 0, peg, 0);
    project.SetControllerPivot(peg, pivot);
    return (peg, Drawn(project, nameOf, part, peg, layer, drawing));
  }

  static Layer Drawn(AnimationProject project, Func<FacePart, string> nameOf, FacePart part, NodeId peg, Layer layer, Stroke drawing)
  {
    layer.Name = nameOf(part);
    layer.Cel(0).Add(drawing);
    // Cel 0 is held across the whole timeline, frames 0 to 191.
    layer.Hold(0, FrameCount - 1);
    project.Graph.TryConnect(peg, 0, layer.Node, 0);
    return layer;
  }

  static Layer Hair(AnimationProject project, Func<FacePart, string> nameOf, NodeId head, Vector2 c)
  {
    var layer = project.AddLayer();
    layer.Name = nameOf(FacePart.Hair);
    layer.Cel(0).Add(HairShape(c + new Vector2(0, -Radius * .74f), Radius * .98f, Radius * .40f));
    // The base hair is held only up to frame 188, which leaves frames 189, 190 and 191 for the
    // three alternate hair shapes added below.
    layer.Hold(0, FrameCount - 4);
    project.Graph.TryConnect(head, 0, layer.Node, 0);
    layer.Cel(FrameCount - 3).Add(HairShape(c + new Vector2(-Radius * .35f, -Radius * .52f), Radius * .72f, Radius * .55f));
    layer.Cel(FrameCount - 2).Add(HairShape(c + new Vector2(0, -Radius * .08f), Radius * 1.03f, Radius * .95f));
    layer.Cel(FrameCount - 1).Add(HairShape(c + new Vector2(Radius * .35f, -Radius * .52f), Radius * .72f, Radius * .55f));
    return layer;
  }

  static Stroke HairShape(Vector2 center, float rx, float ry) => FaceSample.Circle(center, rx, ry, HairColor);

  static void AddTurn(AnimationProject project, Func<FacePart, string> nameOf, Rig rig)
  {
    var features = new[]
    {
      new Feature(rig.LeftEye, -25, 0.92f, false, [rig.LeftEyeLayer, rig.LeftPupilLayer]),
      new Feature(rig.RightEye, 25, 0.92f, false, [rig.RightEyeLayer, rig.RightPupilLayer]),
      new Feature(rig.Nose, 0, 1.08f, false, [rig.NoseLayer], NoseSide),
      new Feature(rig.Mouth, 0, 0.95f, false, [rig.MouthLayer]),
      new Feature(rig.LeftEar, -90, 0.97f, true, [rig.LeftEarLayer]),
      new Feature(rig.RightEar, 90, 0.97f, true, [rig.RightEarLayer]),
    };

    // Only the six feature pegs are posed by controller; the hair follows the pad through a
    // drawing target instead.
    var pad = project.AddPad(nameOf(FacePart.Turn), PadKind.Turn, Views, nodes: [
      rig.LeftEye, rig.RightEye, rig.Nose, rig.Mouth, rig.LeftEar, rig.RightEar]);
    project.AddPadDrawingTarget(pad.Id, rig.HairLayer.Node);
    for (var view = 0; view < Views; view++)
    {
      foreach (var feature in features) PoseFeature(project, pad.Id, view, feature, rig);
      project.SetPadCellDrawing(pad.Id, view, rig.HairLayer.Node, HairFor(view));
    }
    // The forward turn starts at frame 12 and spans 72 frames. The backward turn starts at frame
    // 108 with the same length.
    project.TurnAround(pad.Id, TurnStart, TurnFrames);
    project.TurnAround(pad.Id, BackStart, TurnFrames, forward: false);
  }

  static void PoseFeature(AnimationProject project, int pad, int view, Feature feature, Rig rig)
  {
    // Each view adds 45 degrees, so view 2 is 90° and view 4 is 180°.
    var angle = view * MathF.PI * 2 / Views;
    var rad = feature.Degrees * MathF.PI / 180;
    var cos = MathF.Cos(rad + angle);
    // The shift is relative to view 0, where it is always 0. For the nose (0°, Travel 1.08) at
    // view 1: 240 × 1.08 × sin 45° ≈ 183.3.
    var x = Radius * feature.Travel * (MathF.Sin(rad + angle) - MathF.Sin(rad));
    // Ear scale runs from 0.6 to 1. For example, the left ear (-90°) has cos 0 and scale 0.6 at
    // view 0, and cos 1 and scale 1 at view 2. Other features use cos floored at MinScale; the
    // nose at view 2 has cos 0, so its scale is 0.7.
    var sideScale = feature.IsEar ? EarSide + (1 - EarSide) * MathF.Max(0, cos) : MathF.Max(feature.MinScale, cos);
    project.SetPadCellController(pad, view, feature.Peg, new(x, 0, 0, sideScale, 1));
    if (feature.IsEar)
    {
      // When cos exceeds 0.25, depth is the head's layer index plus 0.5 minus the ear's own index.
      // If the head layer is at index 2 and the left ear at 0, the depth is 2.5. Otherwise the
      // depth is 0.
      var depth = cos > EarFront ? IndexOf(project, rig.HeadLayer) + .5f - IndexOf(project, feature.Layers[0]) : 0;
      project.SetPadCellDepth(pad, view, feature.Layers[0].Node, depth);
      return;
    }

    // Nose at view 3: cos ≈ -0.707, so (-0.707 + 0.3) / 0.25 ≈ -1.63, which clamps to 0. At view
    // 2, cos is 0 and the result 1.2 clamps to 1.
    var opacity = Math.Clamp((cos + FadeEnd) / FadeWidth, 0, 1);
    foreach (var layer in feature.Layers) project.SetPadCellOpacity(pad, view, layer.Node, opacity);
  }

  /// <summary>
  /// Views 3 to 5, around 180°, share hair drawing 2. Views 2 and 6, at 90° and 270°, get drawings
  /// 1 and 3. All other views use drawing 0.
  /// </summary>
  static int HairFor(int view) => view switch
  {
    2 => 1,
    3 or 4 or 5 => 2,
    6 => 3,
    _ => 0,
  };

  static int IndexOf(AnimationProject project, Layer layer)
  {
    for (var index = 0; index < project.Layers.Count; index++)
      if (ReferenceEquals(project.Layers[index], layer)) return index;
    // This is a reference search; a layer not found falls back to index 0.
    return 0;
  }
}
