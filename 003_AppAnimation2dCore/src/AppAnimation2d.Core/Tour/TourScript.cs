using System;
using System.Collections.Generic;
using System.Linq;

namespace AppAnimation2d.Core.Tour;

/// <summary>解説の台本。</summary>
public static class TourScript
{
    /// <summary>課題Aの役「はじめてのアニメ」。</summary>
    public const string First = "first";

    /// <summary>課題Bの役「道具たち」。</summary>
    public const string Tools = "tools";

    /// <summary>画面案内の節。役はない。</summary>
    public const string Screen = "screen";

    /// <summary>描く場所。</summary>
    public const string Canvas = "canvas";

    /// <summary>課題ごとの台本。解説はまとまりごとに並べる。</summary>
    public static IReadOnlyList<TourChapter> Chapters { get; } =
    [
        // 課題A。はじめてのアニメ。
        new (First,
        [
            // 先生。役を受け取り、アニメがなにかと、道具入れを指で示す。
            new TourStep("first.hello", "", "getting-started"),

            // 線画。キャンバスに直接描くためレイアーはいじらない。
            new TourStep("first.brush", "tool.brush", "brush",
                "tool.brush", TourGoal.PickTool, ToolKind.Brush, Tools),

            // 色見本で選ぶと、選んである色の輪がつく。
            new TourStep("first.color", "color.swatches", "color",
                goal: TourGoal.PickColor, panel: "color"),

            // キャンバスに線をのこす。
            new TourStep("first.draw", Canvas, "brush",
                goal: TourGoal.Draw),

            // 動きを作る手順。
            new TourStep("first.end", "timeline.last", "timeline", "playback.last",
                goal: TourGoal.TimelineLast, panel: "timeline", sheet: [Canvas]),
            // コマを足す。
            new TourStep("first.extend", "timeline.extend", "frames", "timeline.extend",
                goal: TourGoal.Extended, panel: "timeline", sheet: [Canvas]),
            new TourStep("first.move", "tool.move", "select-transform", "tool.move",
                TourGoal.PickTool, ToolKind.Move, Tools, sheet: [Canvas]),
            new TourStep("first.drag", Canvas, "select-transform",
                goal: TourGoal.Drag),

            // 再生して動きを見る。
            new TourStep("first.play", "timeline.play", "timeline", "playback.play", TourGoal.Played, panel: "timeline", sheet: [Canvas]),
            // 書き出しを指す。
            new TourStep("first.done", "top.file", "export", "file.export.mp4", TourGoal.None, sheet: [Canvas]),
        ], Practice: false),

        // ほかの課題の台本。
        TourMission.Chapter,
        TourPendulum.Chapter,
        TourWorkshop.Chapter,
        TourSpaces.Chapter,
        TourTricks.Chapter,
        
        // 課題C。案内(画面とはたらき)。

        new (Screen,
        [
            // 作業の器。
            new TourStep("screen.timeline", "panel:timeline", "timeline"),
            // レイアーの台。
            new TourStep("screen.layers", "timeline.addlayer", "timeline", "layer.new", panel: "timeline"),
            new TourStep("screen.depth", "panel:depth", "depth", goal: TourGoal.None, sheet: [Canvas]),
            new TourStep("screen.onion", "timeline.onion", "onion-skin", "view.onion", panel: "timeline", sheet: [Canvas]),
            new TourStep("screen.strip", "artstrip", "line-color", "layer.art.cycle"),
            new TourStep("screen.options", "panel:toolOptions", "brush",
                goal: TourGoal.None),
            new TourStep("screen.color", "panel:color", "color",
                goal: TourGoal.None),
            new TourStep("screen.workspaces", "top.workspace", "workspaces", goal: TourGoal.None),
            new TourStep("screen.storyboard", "top.storyboard", "storyboard",
                goal: TourGoal.None),
            new TourStep("screen.export", "top.file", "export", "file.export.render",
                goal: TourGoal.None),
            new TourStep("screen.help", "top.help", "learn", "help.docs",
                goal: TourGoal.None),
        ], Practice: false),

        // 先の課題。
        TourDepth.Chapter,
    ];

    /// <summary>先生を出すか。</summary>
    public static bool ShouldWelcome(AppSettings settings)
        => !settings.TourOffered && !settings.FirstRunCompleted;

    /// <summary>この端末で始めてを済ませた後の誘い。</summary>
    public static bool ShouldInvite(AppSettings settings)
        => !settings.TourOffered && settings.FirstRunCompleted;

    /// <summary>印の立つ単元に保つ。末尾に足し、すでにあったら並べない。</summary>
    public static string[] MarkDone(string[] done, string chapter)
        => done == null || Array.IndexOf(done, chapter) < 0
            ? [.. done ?? [], chapter] : done;

    /// <summary>記録から、台本にある課題の名前だけを重ねずに残す。</summary>
    public static string[] NormalizeDone(string[] done)
        => done?.Where(id => Chapters.Any(c => c.Id == id)).Distinct().ToArray();
}
