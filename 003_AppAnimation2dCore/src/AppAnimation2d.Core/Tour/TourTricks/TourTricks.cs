using System.Linq;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core.Tour;

/// <summary>
/// The tricks chapter: the layer things that are on screen every day but
/// never get named.
/// </summary>
public static class TourTricks
{
    /// <summary>The id in the progress file and the page name.</summary>
    public const string Id = "tricks";

    /// <summary>The frame the onion-skin step asks for.</summary>
    public const int GhostFrame = 1;

    /// <summary>
    /// The hide, show and mask steps all point at the layer name in the timeline. Keeping the
    /// target in one constant keeps those three steps outlining the same place.
    /// </summary>
    private const string Name = "timeline.layername";

    /// <summary>The canvas, shown beside most steps.</summary>
    private static readonly string[] Sheet = ["canvas"];

    /// <summary>The chapter.</summary>
    public static TourChapter Chapter { get; } = new(

        Id,

        [

            // ---- the eye: the two things nobody knows by name ----

            new TourStep(
                "tricks.layers.hide", Name, "timeline", "layer.visible",
                TourGoal.LayerHidden, Panel: "timeline", Also: Sheet, Seed: TourSeed.Ball),
            new TourStep(
                "tricks.layers.show", Name, "timeline", "layer.visible",
                TourGoal.LayerShown, Panel: "timeline", Also: Sheet),

            // ---- new layer and the panels ----

            new TourStep(
                "tricks.layers.add", "timeline.addlayer", "timeline", "layer.new",
                TourGoal.LayerAdded, Panel: "timeline", Also: Sheet),

            // ---- onion skin, using the panel that already exists ----

            new TourStep(
                "tricks.onion.on", "timeline.onion", "onion-skin", "view.onion",
                TourGoal.OnionOn, Panel: "timeline", Also: Sheet, Seed: TourSeed.Flower),

            new TourStep(
                "tricks.onion.frame", "timeline.ruler", "onion-skin",
                Goal: TourGoal.Frame, Panel: "timeline",
                Also: Sheet, Frame: GhostFrame),

            // ---- draw over the ghost: it is there for tracing ----

            new TourStep(
                "tricks.onion.brush", "tool.brush", "onion-skin", Shortcut: "tool.brush",
                Goal: TourGoal.ToolSelected,
                Tool: ToolKind.Brush, Panel: "tools", Also: Sheet),
            new TourStep(
                "tricks.onion.draw", "canvas", "onion-skin",
                Goal: TourGoal.Strokes, Tool: ToolKind.Brush),

            // ---- color and fill ----

            new TourStep(
                "tricks.art.color", "art.color", "line-color",
                Goal: TourGoal.DrawColor, Also: Sheet, Seed: TourSeed.Zones),
            new TourStep(
                "tricks.art.bucket", "tool.bucket", "line-color", Shortcut: "tool.bucket",
                Goal: TourGoal.ToolSelected,
                Tool: ToolKind.Bucket, Panel: "tools", Also: Sheet),
            new TourStep(
                "tricks.art.fill", "canvas", "line-color",
                Goal: TourGoal.FillAt, Tool: ToolKind.Bucket,
                Guide: TourSeeds.ZoneLeft),

            // ---- the mask, which is only a regular layer asking to be one ----

            new TourStep(
                "tricks.mask.do", Name, "masks",
                Goal: TourGoal.Masked, Panel: "timeline", Also: Sheet, Seed: TourSeed.Eye),
            new TourStep(
                "tricks.mask.move", "tool.move", "masks", Shortcut: "tool.move",
                Goal: TourGoal.ToolSelected,
                Tool: ToolKind.Move, Panel: "tools", Also: Sheet),

            new TourStep(
                "tricks.mask.drag", "canvas", "masks",
                Goal: TourGoal.Drag, Tool: ToolKind.Move,
                Guide: TourGuide.Line(0.5f, 0.5f, 0.62f, 0.4f)),

            // ---- a filter from the nodes panel ----

            new TourStep(
                "tricks.effect.add", "nodes.add", "effects",
                Goal: TourGoal.EffectAdded, Panel: "nodes",
                Also: ["panel:nodes", "canvas"], Seed: TourSeed.Ball),
            new TourStep(
                "tricks.effect.tune", "panel:inspector", "effects",
                Goal: TourGoal.EffectChanged, Panel: "inspector", Also: Sheet),

            // ---- the camera: how it moves the part that is picked ----

            new TourStep(
                "tricks.camera.add", "", "camera", "layer.new.camera",
                TourGoal.HasCamera, Seed: TourSeed.Ball),
            new TourStep(
                "tricks.camera.end", "timeline.last", "camera",
                Shortcut: "playback.last", Goal: TourGoal.LastFrame, Panel: "timeline", Also: Sheet),
            new TourStep(
                "tricks.camera.move", "tool.move", "camera", Shortcut: "tool.move",
                Goal: TourGoal.CameraTool, Tool: ToolKind.Move, Panel: "tools", Also: Sheet),
            new TourStep(
                "tricks.camera.pan", "canvas", "camera",
                Goal: TourGoal.Drag,
                Guide: TourGuide.Line(0.5f, 0.5f, 0.65f, 0.5f)),

            // ---- the shared palette: why nothing else breaks ----

            new TourStep(
                "tricks.palette.new", "color.newpalette", "color",
                Goal: TourGoal.PaletteWritten, Panel: "color", Also: Sheet, Seed: TourSeed.Clean),
            new TourStep(
                "tricks.palette.why", "panel:color", "color",
                Also: Sheet),

            // ---- import: an image and a vector shape, not two doors ----

            new TourStep(
                "tricks.import.image", "top.file", "import",
                Shortcut: "file.import.image"),
            new TourStep(
                "tricks.import.vector", "top.file", "import"),

            // ---- the generated characters ----

            new TourStep(
                "tricks.character", "top.file", "characters"),

            // ---- the preferences: the keys that already work everywhere ----

            new TourStep(
                "tricks.keys.eraser", "tool.eraser", "preferences",
                Goal: TourGoal.ToolSelected, Shortcut: "tool.eraser",
                Tool: ToolKind.Eraser, Panel: "tools", Also: Sheet),
            new TourStep(
                "tricks.keys.brush", "tool.brush", "preferences",
                Goal: TourGoal.ToolSelected, Shortcut: "tool.brush",
                Tool: ToolKind.Brush, Panel: "tools", Also: Sheet),
            new TourStep(
                "tricks.keys.all", "top.help", "preferences", "help.shortcuts"),

            // ---- the prize ----

            new TourStep(
                "tricks.done", "top.help", "learn")

        ],

        true);

    /// <summary>
    /// Whether the goals of this chapter are reached, measured against the
    /// world as it stood when the step began. Other goals count as met.
    /// </summary>
    public static bool IsMet(TourStep step, TourWorld world, TourBaseline start) => step.Goal switch
    {
        TourGoal.LayerHidden => !world.Layer.IsVisible,
        TourGoal.LayerShown => world.Layer.IsVisible,
        TourGoal.LayerAdded => world.Project.Layers.Count > start.LayerCount,
        TourGoal.OnionOn => world.OnionOn,
        TourGoal.DrawColor => world.DrawColor,
        TourGoal.Masked => world.Project.MaskOf(world.Layer) is not null,
        TourGoal.EffectChanged => EffectsOf(world) != start.Effects,
        TourGoal.HasCamera => world.Project.HasCamera,
        _ => true,
    };

    /// <summary>The effects wrapped around the current layer, as one string.</summary>
    public static string EffectsOf(TourWorld world) =>
        string.Join('|', world.Project.WrapperChainOf(world.Layer)
            .Where(world.Project.IsEffect)
            .Select(id => world.Project.EffectOf(id).ToString()));

    /// <summary>Swaps the first effect on the current layer between shadow and glow.</summary>
    public static void ChangeEffect(TourWorld world)
    {
        // Taken once so the filter, the lookup of the current kind and the write all go through
        // the same project.
        AnimationProject project = world.Project;
        // Effects are filtered from the wrapper chain in the same order EffectsOf walks it. So
        // "first" here is the first entry in that joined string.
        var effects = project.WrapperChainOf(world.Layer).Where(project.IsEffect).ToList();
        // A layer with no effect wrapped around it has nothing to swap. The call then leaves the
        // project untouched, and EffectChanged stays unmet until some other change moves the
        // string.
        if (effects.Count == 0)
        {
            // Returning early also skips the kind lookup, which would otherwise index into an
            // empty list.
            return;
        }

        // Shadow becomes Glow, and every other kind, Glow included, becomes Shadow. Repeated calls
        // therefore settle into swapping between the two, whatever kind the layer started with.
        EffectKind kind = project.EffectOf(effects[0]).Kind == EffectKind.Shadow
            ? EffectKind.Glow
            : EffectKind.Shadow;
        // The new kind gets its default settings, so any values tuned on the old effect are
        // dropped. Only the first effect in the chain changes, and any others stay as they were.
        // Changing the kind is meant to move the joined string that EffectsOf builds away from the
        // baseline taken when the step began, which is what the EffectChanged goal in IsMet
        // compares.
        project.SetEffect(effects[0], EffectSettings.Default(kind), null);
    }
}
