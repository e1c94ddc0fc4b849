/*
 * Defines the workspace chapter of the tour as one fixed list of steps, built once into Chapter.
 * Each workspace section opens with a Pick step carrying the workspace id and the TourSeed whose
 * artwork the following steps act on. Guides in those steps are canvas fractions that match shapes
 * drawn by TourSeeds. Pick and Bone only fill in the constant TourStep arguments.
 */
namespace AppAnimation2d.Core.Tour;

/// <summary>
/// The walk through the workspaces: what each one is for.
/// </summary>
public static class TourSpaces
{
    public const string Id = "spaces";
    /// <summary>
    /// Public, and also used as the workspace id of the storyboard Pick step.
    /// </summary>
    public const string Storyboard = "builtin.storyboard";

    private const string Canvas = "canvas";
    private const string Timeline = "timeline";
    private const string Options = "toolOptions";
    private const string Space = "workspaces";
    /// <summary>
    /// RaiseFrame is passed to both the frame step and the pose step of the deform section, so
    /// changing it moves both together.
    /// </summary>
    private const int RaiseFrame = 6;
    private const int StoryPanels = 3;
    /// <summary>
    /// Single-entry array shared by most steps. The nodes step passes its own panel name in this
    /// position instead.
    /// </summary>
    private static readonly string[] Sheet = [Canvas];

    /// <summary>
    /// Guides depend on the seeded art. The coloring fill uses ZoneLeft, inside the left Zones
    /// rectangle. The animation drag starts at the Ball center (0.2, 0.5) and ends at 0.8. The
    /// deform raise guide starts at the Limb line's right end (0.7, 0.5) and pulls it up to 0.25.
    /// The scenes and storyboard steps pass a default or null tool.
    /// </summary>
    public static TourChapter Chapter { get; } = new(Id,
    [
        Pick("drawing", "builtin.drawing", TourSeed.Clean),
        new TourStep("spaces.drawing.draw", Canvas, "brush", null, TourGoal.Draw),
        new TourStep("spaces.drawing.frame", "timeline.addframe", "frames", null, TourGoal.BecameFrame, null, Timeline, null, Sheet),
        Pick("focus", "builtin.focus", TourSeed.Clean),
        Pick("coloring", "builtin.coloring", TourSeed.Zones),
        new TourStep("spaces.coloring.palette", "color.newpalette", "color", null, TourGoal.MadePalette, null, "color", null, Sheet),
        new TourStep("spaces.coloring.fill", Canvas, "line-color", null, TourGoal.FillAt, ToolKind.Bucket,
            null, null, null, TourSeeds.ZoneLeft),
        Pick("painting", "builtin.painting", TourSeed.Shade),
        new TourStep("spaces.painting.tone", "art.tone", "shading", null, TourGoal.Tone, null, default, null, Sheet),
        new TourStep("spaces.painting.brush", "tool.brush", "shading", "tool.brush", TourGoal.PickTool, ToolKind.Brush, "tools", null, Sheet),
        new TourStep("spaces.painting.paint", Canvas, "shading", null, TourGoal.ToneStroke, ToolKind.Brush,
            null, null, null, TourGuide.Line(0.45f, 0.65f, 0.58f, 0.45f)),
        Pick("character", "builtin.character", TourSeed.Reference),
        new TourStep("spaces.character.trace", Canvas, "import", null, TourGoal.PathAt, ToolKind.Pen,
            null, null, null, TourGuide.Path(0.38f, 0.7f, 0.62f, 0.7f, 0.5f, 0.3f)),
        Pick("scenes", "builtin.scenes", TourSeed.Clean),
        new TourStep("spaces.scenes.guide", "perspective.kinds", "perspective", null, TourGoal.Kind, default, "perspective", null, Sheet),
        new TourStep("spaces.scenes.brush", "tool.brush", "perspective", "tool.brush", TourGoal.PickTool, ToolKind.Brush, "tools", null, Sheet),
        new TourStep("spaces.scenes.draw", Canvas, "perspective", null, TourGoal.Draw, ToolKind.Brush),
        Pick("animation", "builtin.animation", TourSeed.Ball),
        new TourStep("spaces.animation.end", "timeline.last", Timeline, "playback.last", TourGoal.Last, default, Timeline, null, Sheet),
        new TourStep("spaces.animation.drag", Canvas, Space, null, TourGoal.Drag, ToolKind.Move,
            null, null, null, TourGuide.Line(0.2f, 0.5f, 0.8f, 0.5f)),
        new TourStep("spaces.animation.feel", "feel.cards", Timeline, null, TourGoal.Halved, default, Options, null, Sheet,
            null, 0, 0, TourSeed.None, null, true),
        new TourStep("spaces.animation.play", "timeline.play", Timeline, "playback.play", TourGoal.Played, default, Timeline, null, Sheet),
        Pick("deform", "builtin.deform", TourSeed.Limb),
        new TourStep("spaces.deform.bones", "deform.bones", "deformers", null, TourGoal.Bones, default, Options, null, Sheet),
        Bone("upper", 0.3f, 0.5f),
        Bone("lower", 0.5f, 0.7f),
        new TourStep("spaces.deform.apply", "deform.apply", "deformers", null, TourGoal.Applied, default, Options, null, Sheet,
            null, -1, 2),
        new TourStep("spaces.deform.move", "tool.move", "deformers", "tool.move", TourGoal.PickTool, ToolKind.Move, "tools", null, Sheet),
        new TourStep("spaces.deform.frame", "timeline.ruler", Timeline, null, TourGoal.Frame, null, Timeline, null, Sheet, null, RaiseFrame),
        new TourStep("spaces.deform.raise", Canvas, "deformers", null, TourGoal.PoseAt, ToolKind.Move,
            null, null, null, TourGuide.Line(0.7f, 0.5f, 0.62f, 0.25f), RaiseFrame),
        Pick("puppeteer", "builtin.puppeteer", TourSeed.Face),
        new TourStep("spaces.puppeteer.gaze", "puppeteer.pad", "puppeteer", null, TourGoal.Gaze, default, "puppeteer", null, Sheet),
        new TourStep("spaces.puppeteer.blink", "panel:puppeteer", "puppeteer", "timeline.blink", TourGoal.Gaze, null, null, null, Sheet, null, -1, 1),
        Pick("sound", "builtin.sound", TourSeed.Sound),
        new TourStep("spaces.sound.track", "panel:timeline", "sound", null, TourGoal.Track, default, null, null, Sheet),
        Pick("nodes", "builtin.nodes", TourSeed.Ball),
        new TourStep("spaces.nodes.add", "nodes.add", "nodes", null, TourGoal.Node, default, "nodes", null, ["panel:nodes"]),
        Pick("social", "builtin.social", TourSeed.Clean),
        new TourStep("spaces.social.format", "canvas.settings", "new-project", null, TourGoal.Format, default, null, null, Sheet),
        Pick("storyboard", Storyboard, TourSeed.Clean),
        new TourStep("spaces.storyboard.add", "story.add", "storyboard", null, TourGoal.StoryGrew, default, "storyboard", null, null, null, -1, StoryPanels),
        new TourStep("spaces.storyboard.back", "top.storyboard", "storyboard", null, TourGoal.LeftStoryboard),
        new TourStep("spaces.done", "top.workspace", Space, null, TourGoal.None),
    ], true);

    /// <summary>
    /// Pick steps differ only in the id suffix, the seed and the workspace id. Each targets
    /// top.workspace with goal Left. For example, Pick("deform", "builtin.deform", TourSeed.Limb)
    /// yields id "spaces.deform" with the Limb seed.
    /// </summary>
    private static TourStep Pick(string name, string workspace, TourSeed seed)
    {
        return new TourStep("spaces." + name, "top.workspace", Space, null, TourGoal.Left, null, null, null, null, null, -1, 0, seed, workspace);
    }

    /// <summary>
    /// Builds a BoneAt step for the Deform tool with a horizontal guide at half height from x1 to
    /// x2. The upper (0.3 to 0.5) and lower (0.5 to 0.7) bones together cover the Limb stroke,
    /// split at its midpoint.
    /// </summary>
    private static TourStep Bone(string name, float x1, float x2)
    {
        return new TourStep("spaces.deform." + name, Canvas, "deformers", null, TourGoal.BoneAt, ToolKind.Deform,
            Options, null, null, TourGuide.Line(x1, 0.5f, x2, 0.5f));
    }
}
