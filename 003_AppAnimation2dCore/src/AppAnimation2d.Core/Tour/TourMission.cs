/*
 * Builds one fixed practice chapter: the learner draws a figure from an ellipse head and five
 * lines, gives it six puppet bones, keys a raised and then a lowered right hand, plays it, saves
 * and exports. Positions are fractions of the preview. The same point constants feed both the
 * stroke guides and the bone guides, so each bone lies along the line drawn for it. Stroke and
 * Bone fill in the fields shared by those repeated canvas steps. Sheet and Head are declared above
 * Chapter because static initializers run in text order; placed below it, they would not yet be
 * set when the steps are built.
 */
using AppAnimation2d.Core.Deform;
using System.Numerics;

namespace AppAnimation2d.Core.Tour;

/// <summary>課題V3「人形をしぜんに動かす」(character.md)。図形で人形を描き、パペットの骨で腕を高く上げ、キーの動きを作って書き出す。</summary>
public static class TourMission
{
    /// <summary>この課題のIDとTourHostのWhenコードが共有する値。</summary>
    public const string Character = "character";

    /// <summary>
    /// Used both as the help topic and as the panel name of the timeline steps.
    /// </summary>
    private const string Timeline = "timeline";

    /// <summary>
    /// Panel named by every tool-picking step.
    /// </summary>
    private const string Tools = "tools";
    /// <summary>
    /// Panel used by every bone step, both through Bone and by the bones and apply steps.
    /// </summary>
    private const string Options = "toolOptions";

    // 図形はプレビュー上の比で置く。
    private static readonly string[] Sheet = ["canvas"];

    // 頭は縦に長い。
    private static readonly TourGuide Head = TourGuide.Box(0.45f, 0.09f, 0.55f, 0.27f);

    /// <summary>
    /// Shared by the body line's lower end, both leg starts, the spine bone's start and both leg
    /// bones.
    /// </summary>
    private const float HipY = 0.68f; // 腰の高さ

    /// <summary>
    /// The figure is symmetric about MidX: the hands sit 0.095 to either side (0.405 and 0.595) and
    /// the feet 0.07 to either side (0.43 and 0.57).
    /// </summary>
    private const float MidX = 0.5f;
    private const float ShoulderY = 0.43f;
    private const float HandY = 0.6f;
    private const float FootY = 0.93f;
    private const float HandLeftX = 0.405f;
    private const float HandRightX = 0.595f;
    private const float FootLeftX = 0.43f;
    private const float FootRightX = 0.57f;

    /// <summary>
    /// Midpoint of the Head box, (0.09 + 0.27) / 2 = 0.18, used as the bucket fill point and as the
    /// end of the neck bone.
    /// </summary>
    private const float HeadY = 0.18f; // 頭の中心
    /// <summary>
    /// Equals the bottom edge of the Head box, so the body line starts where the head ends; the
    /// spine bone stops at ShoulderY instead, and the neck bone carries on from there to HeadY.
    /// </summary>
    private const float NeckY = 0.27f; // 背骨のふもと(首の下)

    /// <summary>
    /// Target of the raised right hand: the raise guide runs from (0.595, 0.6) to (0.628, 0.35),
    /// and the lower guide runs back along the same line.
    /// </summary>
    private const float RaisedX = 0.628f;
    private const float RaisedY = 0.35f;

    // キーを置くコマ。指示と確認で同じコマをさす。
    private const int RaiseFrame = 6;

    /// <summary>
    /// Each frame constant is used twice, as the frame the timeline step must reach and as the
    /// frame the following pose step checks; the step ids char.frame7 and char.frame13 are one
    /// above these values.
    /// </summary>
    private const int LowerFrame = 12;

    // パペットの骨は6本。
    private const int BoneTotal = 6;

    /// <summary>
    /// The timeline is sent to its last frame, extended and returned to frame 0 before the deform
    /// tool is picked. The apply step expects BoneTotal bones, matching the six Bone steps above
    /// it, so adding or removing a bone step means changing BoneTotal too.
    /// </summary>
    public static TourChapter Chapter { get; } = new(
        Character,
        [
            // 先生。人形の一生を見せ、つくる手順へ運ぶ。
            new TourStep("char.hello", "", "getting-started"),

            new TourStep("char.background", "canvas.addbg", "getting-started", goal: TourGoal.Background),

            // 人形は図形でかく。
            new TourStep("char.ellipse", "tool.shape", "select-transform", "tool.shape.ellipse",
                TourGoal.PickTool, ToolKind.Ellipse, Tools, "tour.help.others", Sheet),
            new TourStep("char.head", "canvas", "select-transform",
                goal: TourGoal.ShapeAt, tool: ToolKind.Ellipse, next: "tour.help.others", guide: Head),

            // 色見本で選ぶと線の色になる。
            new TourStep("char.color", "color.swatches", "color", goal: TourGoal.PickColor, panel: "color"),
            new TourStep("char.bucket", "tool.bucket", "line-color", "tool.bucket", TourGoal.PickTool, ToolKind.Bucket, Tools, sheet: Sheet),
            new TourStep("char.fill", "canvas", "line-color",
                goal: TourGoal.FillAt, tool: ToolKind.Bucket, guide: TourGuide.Point(MidX, HeadY)),

            // 体は長方形ではなく、首と手足。
            new TourStep("char.line", "tool.shape", "select-transform", "tool.shape.line",
                TourGoal.PickTool, ToolKind.Line, Tools, "tour.help.others", Sheet),

            // 体。首の下から腰まで背骨のように。
            Stroke("char.body", MidX, NeckY, MidX, HipY),
            Stroke("char.armleft", MidX, ShoulderY, HandLeftX, HandY),
            Stroke("char.armright", MidX, ShoulderY, HandRightX, HandY),
            Stroke("char.legleft", MidX, HipY, FootLeftX, FootY),
            Stroke("char.legright", MidX, HipY, FootRightX, FootY),

            new TourStep("char.end", "timeline.last", Timeline, "playback.last",
                TourGoal.TimelineLast, panel: Timeline, sheet: Sheet),
            new TourStep("char.extend", "timeline.extend", "frames", "timeline.extend",
                TourGoal.Extended, panel: Timeline, sheet: Sheet),
            new TourStep("char.start", "timeline.first", Timeline, "playback.first",
                TourGoal.TimelineFrame, panel: Timeline, sheet: Sheet, expected: 0),

            // 骨。骨を選んで、図形の上に骨の位置を引く。
            new TourStep("char.deform", "tool.deform", "deformers", "tool.deform",
                TourGoal.PickTool, ToolKind.Deform, Tools, sheet: Sheet),
            new TourStep("char.bones", "deform.bones", "deformers", goal: TourGoal.BonesAt, panel: Options, sheet: Sheet),

            // 背骨は腰から肩まで、首は肩から頭の中心まで。
            Bone("char.bonespine", MidX, HipY, MidX, ShoulderY),
            Bone("char.boneneck", MidX, ShoulderY, MidX, HeadY),
            Bone("char.bonearmleft", MidX, ShoulderY, HandLeftX, HandY),
            Bone("char.bonearmright", MidX, ShoulderY, HandRightX, HandY),
            Bone("char.bonelegleft", MidX, HipY, FootLeftX, FootY),
            Bone("char.bonelegright", MidX, HipY, FootRightX, FootY),

            new TourStep("char.apply", "deform.apply", "deformers",
                goal: TourGoal.DeformSet, panel: Options, sheet: Sheet, count: BoneTotal),

            // いまの姿勢から動かした右手を置いて、2つ目の姿勢にする。
            new TourStep("char.move", "tool.move", "deformers", "tool.move",
                TourGoal.PickTool, ToolKind.Move, Tools, sheet: Sheet),
            new TourStep("char.frame7", "timeline.ruler", Timeline, goal: TourGoal.TimelineFrame,
                panel: Timeline, sheet: Sheet, expected: RaiseFrame),

            // 右手を上げて、1つ目のキー。
            new TourStep("char.raise", "canvas", "deformers",
                goal: TourGoal.PoseAt, tool: ToolKind.Move, expected: RaiseFrame, guide: TourGuide.Line(HandRightX, HandY, RaisedX, RaisedY)),
            new TourStep("char.frame13", "timeline.ruler", Timeline, goal: TourGoal.TimelineFrame,
                panel: Timeline, sheet: Sheet, expected: LowerFrame),

            // 右手を下げて、2つ目のキー。
            new TourStep("char.lower", "canvas", "deformers",
                goal: TourGoal.PoseAt, tool: ToolKind.Move, expected: LowerFrame, guide: TourGuide.Line(RaisedX, RaisedY, HandRightX, HandY)),

            // 再生して動きを見る。
            new TourStep("char.play", "timeline.play", Timeline, "playback.play", TourGoal.Played,
                panel: Timeline, sheet: Sheet),

            // 保存し、書き出しを開く。
            new TourStep("char.save", "top.file", "getting-started", "file.save", TourGoal.Saved, sheet: Sheet),
            new TourStep("char.export", "top.file", "export", "file.export.render", TourGoal.ExportOpen),

            // GIFを書き出すと課題V3が通る。
            new TourStep("char.gif", TourHost.Export, "export",
                goal: TourGoal.Exported),
            new TourStep("char.done", "canvas", "learn"),
        ],
        Practice: true);

    // 直線を2点で作る。
    private static TourStep Stroke(string id, float x1, float y1, float x2, float y2)
        => new(id, "canvas", "select-transform", goal: TourGoal.LineAt, tool: ToolKind.Line,
            next: "tour.help.others", guide: TourGuide.Line(x1, y1, x2, y2));

    // 骨は図形の選び方と別のパネルで指定する。
    private static TourStep Bone(string id, float x1, float y1, float x2, float y2)
        => new(id, "canvas", "deformers", goal: TourGoal.BoneAt, tool: ToolKind.Deform,
            panel: Options, guide: TourGuide.Line(x1, y1, x2, y2));
}
