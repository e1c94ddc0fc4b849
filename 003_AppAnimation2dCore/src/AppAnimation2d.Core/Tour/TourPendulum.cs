/*
 * Builds the pendulum chapter and the weight pass it uses. The learner gets a seeded drawing,
 * splits it into two bones along x = PinX and keys the swing's extremes at frames 0, 12 and 23.
 * AddWeight then inserts passing poses at 6 and 18 and sets easing, doing nothing until all three
 * extremes exist. The weight step has no goal, and its id is public so it can be matched
 * elsewhere.
 */
using AppAnimation2d.Core.Deform;
using System.Numerics;

namespace AppAnimation2d.Core.Tour;

/// <summary>課題V2.5「しぜんな振り子」(pendulum.md)。振り子の絵を受け取り、骨を組んで揺れを作る。</summary>
public static class TourPendulum
{
    /// <summary>この課題のIDとTourHostのWhenコードが共有する値。</summary>
    public const string Id = "pendulum";

    /// <summary>重みを足す手順のID。</summary>
    public const string WeightStep = "pendulum.weight";

    // 振り子は固定点からぶら下がる棒。上に支点があり、棒はそこから下へ長くのびている。
    public const float PinX = 0.5f;

    /// <summary>
    /// The upper bone runs from PinY to JointY and the lower one from JointY to TipY, each 0.36
    /// long.
    /// </summary>
    public const float PinY = 0.08f;
    public const float JointY = 0.44f;
    public const float TipY = 0.8f;

    // 両端の姿勢。
    private const float LeftX = 0.384f;

    /// <summary>
    /// LeftX and RightX sit 0.116 either side of PinX.
    /// </summary>
    private const float RightX = 0.616f;
    private const float HighY = 0.375f; // 両端の高さ
    /// <summary>
    /// Start and End both hold the left extreme and Far holds the right one; FirstPass and
    /// SecondPass fall six frames after Start and Far.
    /// </summary>
    private const int Start = 0;
    private const int FirstPass = 6;
    private const int Far = 12;
    private const int SecondPass = 18;
    private const int End = 23;
    /// <summary>
    /// Example with X values of -0.1 at the left and 0.1 at the right: Pass gives 0 + 0.2 × 0.08 =
    /// 0.016 for value 1 and -0.2 × 0.22 = -0.044 for the tip, so the tip trails against the swing.
    /// </summary>
    private const float Lead = 0.08f; // 通過で支点が先へ出るずれ
    private const float Lag = 0.22f; // 先端の遅れ
    /// <summary>
    /// AddWeight needs at least 2 + BoneCount = 4 pose values, which makes index 1 + BoneCount = 3,
    /// written as the tip, the last one required.
    /// </summary>
    private const int BoneCount = 2;
    private const string Help = "deformers";

    // 図形の場所はどれもキャンバスの上。
    private static readonly string[] Sheet = ["canvas"];

    /// <summary>両端の姿勢の間に通過の姿勢を足し、先端を支点より遅らせる。端の手前では減速させる。</summary>
    public static void AddWeight(Layer layer)
    {
        var rig = layer.Rig;
        // A missing rig or any missing extreme leaves the layer untouched.
        if (rig == null || !HasExtreme(rig, Start) || !HasExtreme(rig, Far) || !HasExtreme(rig, End)) return;
        var left = rig.PoseAt(Start);
        var right = rig.PoseAt(Far);
        // Equal lengths let Pass pair the two poses index by index.
        if (left.Length < 2 + BoneCount || right.Length != left.Length) return;
        layer.SetRigKey(FirstPass, Pass(left, right), EaseCurve.EaseOut, pinRest: false); // 行きは離れるほど速く
        // Swapping the arguments reverses the direction, so Lead and Lag change sign on the way
        // back.
        layer.SetRigKey(SecondPass, Pass(right, left), EaseCurve.EaseOut, pinRest: false);
        // End keeps whatever curve it had; only the two extremes that a pass key follows are
        // changed.
        foreach (var frame in new[] { Start, Far })
            layer.SetRigCurve(frame, EaseCurve.EaseIn); // 戻る手前で減速し、戻る速さを上げる
    }

    // 通過の姿勢。0番は両端の中点、1番は中点から行く向きへ少し先、先端は戻る向きへ遅れる。
    private static RigPose Pass(RigPose from, RigPose to)
    {
        // A copy of from's values, so entries that Pass does not set, such as index 2, keep the
        // from pose's values.
        var values = from.Values.ToArray();
        var fromX = from.Values[1].X;
        var toX = to.Values[1].X;
        values[0] = (from.Values[0] + to.Values[0]) / 2;
        values[1] = new Vector2((fromX + toX) / 2 + (toX - fromX) * Lead, 0);
        values[1 + BoneCount] = new Vector2((fromX - toX) * Lag, 0); // 支点の位置から測った先端の遅れ
        return new RigPose(values);
    }

    /// <summary>そのコマにキーがあるか。</summary>
    private static bool HasExtreme(RigData rig, int frame)
    {
        // Linear scan; several keys on one frame still give a single true.
        foreach (var key in rig.Keys)
            if (key.Frame == frame) return true;
        return false;
    }

    /// <summary>
    /// Guides are vertical lines at PinX between the two given heights.
    /// </summary>
    private static TourStep Bone(string name, float y1, float y2) => new("pendulum." + name,
        "canvas", Help,
        goal: TourGoal.BoneAt, tool: ToolKind.Deform, panel: "toolOptions",
        guide: TourGuide.Line(PinX, y1, PinX, y2));

    // 端に置く姿勢。
    private static TourStep Pose(string name, int frame, float x1, float y1, float x2, float y2)
        => new("pendulum." + name, "canvas", Help,
            goal: TourGoal.PoseAt, tool: ToolKind.Move,
            guide: TourGuide.Line(x1, y1, x2, y2),
            expected: frame, afterOpen: true);

    /// <summary>
    /// Sheet is declared above this property, so it is already set when the steps are built.
    /// </summary>
    public static TourChapter Chapter { get; } = new(
        Id,
        [
            // 先生。振り子の立ち絵を受け取る。
            new TourStep("pendulum.hello", "", Help, seed: TourSeed.Pendulum),

            // 骨。2本に組み替える。
            new TourStep("pendulum.deform", "tool.deform", Help, "tool.deform",
                TourGoal.PickTool, ToolKind.Deform, "tools", sheet: Sheet),
            new TourStep("pendulum.bones", "deform.bones", Help,
                goal: TourGoal.BonesAt, panel: "toolOptions", sheet: Sheet),
            Bone("upper", PinY, JointY),
            Bone("lower", JointY, TipY),

            new TourStep("pendulum.apply", "deform.apply", Help, goal: TourGoal.DeformSet, panel: "toolOptions",
                sheet: Sheet, count: BoneCount),

            // 動かすに変え、左の端、右の端、また左の端に姿勢を置く。
            new TourStep("pendulum.move", "tool.move", Help, "tool.move", TourGoal.PickTool,
                ToolKind.Move, "tools", sheet: Sheet),
            Pose("left", Start, PinX, JointY, LeftX, HighY),
            Pose("right", Far, LeftX, HighY, RightX, HighY),
            Pose("close", End, RightX, HighY, LeftX, HighY),

            // 重みを足す手順。
            new TourStep(WeightStep, "canvas", Help),

            // 再生して揺れを見る。
            new TourStep("pendulum.play", "timeline.play", "timeline", "playback.play",
                TourGoal.Played, panel: "timeline", sheet: Sheet),
            new TourStep("pendulum.done", "canvas", Help),
        ],
        Practice: true);
}
