using System;
using System.Collections.Generic;
using System.Globalization;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.App.Services;

/// <summary>
/// The short label of a time change, as the timeline row and the orchestrator node show it, in
/// signs that need no translating: <c>+12</c> starts twelve frames later, <c>⇶4</c> staggers the
/// children four frames apart, <c>×1.5</c> plays faster, <c>↻24</c> loops every 24 frames.
/// Empty when nothing moves the clock.
/// </summary>
public static class TimeShiftText
{
    /// <summary>
    /// The time change a layer gets on its way to the master, stage by stage (each orchestrator
    /// it passes through), joined with <c>·</c>; empty for a node that is no layer or keeps the
    /// master's clock.
    /// </summary>
    public static string Of(AnimationProject project, NodeId node)
    {
        if (project.FindLayer(node) is not { } layer) return "";
        project.LocalTimeOf(layer, 0f); // brings the time map up to date
        if (project.Engine.TimeMap is not { } map) return "";
        var stages = new List<string>();
        foreach (var stage in map.StagesOf(node.Index))
        {
            var text = Join(Offset(stage.Offset), Speed(stage.Speed), Loop(stage.Loop));
            if (text.Length > 0) stages.Add(text);
        }
        return string.Join(" · ", stages);
    }

    /// <summary>What an orchestrator does to the clock of what it gathers: its start, its
    /// stagger, its speed and its loop.</summary>
    public static string Summary(OrchestratorSettings settings) => Join(
        Offset(settings.Start),
        settings.Cascade != 0 ? "⇶" + settings.Cascade.ToString(CultureInfo.CurrentCulture) : "",
        Speed(settings.Speed),
        Loop(settings.Loop));

    private static string Offset(float frames) => frames == 0f ? ""
        : (frames > 0f ? "+" : "−") + Math.Abs(frames).ToString("0.#", CultureInfo.CurrentCulture);

    private static string Speed(float speed) => speed == 1f ? ""
        : "×" + speed.ToString("0.##", CultureInfo.CurrentCulture);

    private static string Loop(int frames) => frames <= 0 ? ""
        : "↻" + frames.ToString(CultureInfo.CurrentCulture);

    private static string Join(params string[] parts) =>
        string.Join(" ", Array.FindAll(parts, p => p.Length > 0));
}
