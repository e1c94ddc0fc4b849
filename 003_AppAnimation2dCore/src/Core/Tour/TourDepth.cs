using System.Numerics;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Deform;

namespace AppAnimation2d.Core.Tour;

/// <summary>
/// The depth and camera chapter. The canvas arrives already arranged: a background card and three drawn layers. The learner turns depth on, sends a
/// layer back and brings one forward, pans, moves and orbits the camera, turns the background and plays the result. Each step's check reads the project
/// directly, and <see cref="Perform"/> makes the same change the learner would have made.
/// </summary>
public static class TourDepth
{
    /// <summary>The identifier the chapter is known by and the record stores.</summary>
    public const string Id = "depth";

    /// <summary>How far a layer must sit back before the far step passes.</summary>
    public const float FarEnough = 150f;

    /// <summary>How far a layer must come forward before the near step passes.</summary>
    public const float NearEnough = -20f;

    /// <summary>How far the shot must have slid before the pan step passes.</summary>
    public const float PanEnough = 60f;

    /// <summary>Where the far step sets its layer.</summary>
    public const float FarTarget = 300f;

    /// <summary>Where the near step brings its layer.</summary>
    public const float NearTarget = -40f;

    /// <summary>How far the tour slides the shot itself for the pan step.</summary>
    public const float PanTarget = 280f;

    /// <summary>How far the camera must have come in before the move-in step passes.</summary>
    public const float InEnough = 15f;

    /// <summary>Where the camera rests when the tour moves it in itself.</summary>
    public const float InTarget = 30f;

    /// <summary>How far the camera must have orbited before the orbit step passes.</summary>
    public const float OrbitEnough = 10f;

    /// <summary>Where the tour swings the camera itself.</summary>
    public const float OrbitTarget = 30f;

    /// <summary>The index of the mountain layer.</summary>
    private const int Mountain = 1;

    /// <summary>The index of the bush layer, nearest the camera.</summary>
    private const int Bush = 3;

    /// <summary>The help section every step shares.</summary>
    private const string Help = "depth";

    /// <summary>The side panel the layer steps point at.</summary>
    private const string Side = "depth.side";

    /// <summary>The output size the camera is reset to.</summary>
    private const int OutputWidth = 1280;
    private const int OutputHeight = 720;

    /// <summary>The sheet most steps show, the canvas.</summary>
    private static readonly string[] Sheet = ["canvas"];

    /// <summary>The side panel and the canvas behind it.</summary>
    private static readonly string[] Panel = [Side, "canvas"];

    /// <summary>The chapter's steps in the order the learner meets them.</summary>
    public static TourChapter Chapter { get; } = new(Id,
    [
        new(Help + ".hello", "", Help, null, TourGoal.None, null, null, null, null, null, -1, 0, TourSeed.Depth),
        new(Help + ".on", Help + ".switch", Help, null, TourGoal.DepthOn, null, Help, null, Sheet),
        new(Help + ".far", Side, Help, null, TourGoal.LayerFar, null, Help, null, null, null, -1, 1),
        new(Help + ".near", Side, Help, null, TourGoal.LayerNear, null, Help, null, null, null, -1, 3),
        new(Help + ".end", "timeline.last", "timeline", "playback.last", TourGoal.LastFrame, null, "timeline", null, Sheet),
        new(Help + ".pick", Help + ".pick", Help, null, TourGoal.LayerPicked, null, Help, null, Sheet),
        new(Help + ".pan", "canvas", "camera", null, TourGoal.CameraPanned, null, null, null, null, TourGuide.Line(0.5f, 0.5f, 0.65f, 0.5f)),
        new(Help + ".in", Side, Help, null, TourGoal.CameraMovedIn, null, Help, null, Sheet),
        new(Help + ".orbit", Help + ".orbit", Help, null, TourGoal.CameraOrbited, null, Help, null, Sheet),
        new(Help + ".pickbg", Side, Help, null, TourGoal.BackgroundPicked, null, Help, null, null, null, -1, 1),
        new(Help + ".turn", Help + ".turn", Help, null, TourGoal.BackgroundTurned, null, Help, null, Sheet, null, -1, 1),
        new(Help + ".plane", Help + ".plane", Help, null, TourGoal.None, null, Help, null, Sheet),
        new(Help + ".play", "timeline.play", "timeline", "playback.play", TourGoal.Played, null, "timeline", null, Sheet),
        new(Help + ".done", "canvas", Help, null, TourGoal.None),
    ], true);

    /// <summary>
    /// Arranges a fresh project for the depth steps. The background is a colour card; the mountain, the house and the bush follow it to the front, each
    /// drawn as a single stroke held across every frame. The camera is then reset to the output size.
    /// </summary>
    public static void Prepare(AnimationProject project, Layer mountain, string backgroundName)
    {
        // Proportional stroke points are multiplied by these, so the scene scales with whatever
        // canvas the project has.
        var w = (float)project.Canvas.Width;
        var h = (float)project.Canvas.Height;

        // Rename and the layer steps read layers by index: the card at 0, the mountain at 1, the
        // house at 2 and the bush at 3.
        project.AddColorCard(backgroundName, 0xFFBFE3F5);

        // The mountain, furthest back.
        Draw(mountain, project, 0xFF7C93A8, w, h,
            (-0.20f, 1.00f), (0.25f, 0.30f), (0.55f, 0.62f), (0.80f, 0.20f), (1.20f, 1.00f));

        // The house, in the middle.
        Draw(project.AddLayer("-"), project, 0xFFD9694A, w, h,
            (0.42f, 0.86f), (0.42f, 0.60f), (0.50f, 0.46f), (0.58f, 0.60f), (0.58f, 0.86f));

        // The bush, nearest the camera.
        Draw(project.AddLayer("-"), project, 0xFF3E8E4F, w, h,
            (0.12f, 1.00f), (0.16f, 0.76f), (0.26f, 0.68f), (0.36f, 0.78f), (0.40f, 1.00f));
        // The camera is reset after the layers are drawn, and to the output size rather than to
        // the canvas size.
        project.ActiveCameraReset(OutputWidth, OutputHeight);
    }

    /// <summary>
    /// Gives the four layers the names the steps use, so the timeline reads as a scene rather than as default numbers. The history is cleared
    /// afterwards so the setup cannot be undone.
    /// </summary>
    public static void Rename(AnimationProject project, string sky, string mountain,
        string house, string bush)
    {
        // Indexing expects at least the four layers that Prepare leaves.
        var back = project.Layers[0]; var mid = project.Layers[Mountain];
        var front = project.Layers[2]; var near = project.Layers[Bush];
        (back.Name, mid.Name, front.Name, near.Name) = (sky, mountain, house, bush);
        // The history is cleared after the renames, so the names cannot be undone either.
        project.History.Clear();
    }

    /// <summary>Whether the step's layer has been sent back far enough.</summary>
    public static bool IsFar(TourStep step, TourWorld world) =>
        step.Count < world.Project.Layers.Count && world.Project.Layers[step.Count].Distance >= FarEnough;

    /// <summary>Whether the step's layer has come forward far enough.</summary>
    public static bool IsNear(TourStep step, TourWorld world) =>
        step.Count < world.Project.Layers.Count && world.Project.Layers[step.Count].Distance <= NearEnough;

    /// <summary>Whether the shot has moved, comparing the view at the last frame against the first.</summary>
    public static bool IsPanned(TourWorld world) =>
        MathF.Abs(world.Project.ViewAt(world.Project.FrameCount - 1).CenterX - world.Project.ViewAt(0).CenterX) >= PanEnough;

    /// <summary>
    /// False when the project has no camera data. The depth is read at the last frame, the same
    /// frame that Perform keys.
    /// </summary>
    public static bool IsMovedIn(TourWorld world) => world.Project.CameraData is { } camera
        && CameraMath.DepthAt(camera.Keys, world.Project.FrameCount - 1) >= InEnough;

    /// <summary>
    /// The absolute yaw is used, so swinging either way by 10 or more passes. Perform's 30 clears
    /// this.
    /// </summary>
    public static bool IsOrbited(TourWorld world) => world.Project.CameraData is { } camera
        && MathF.Abs(CameraMath.OrbitAt(camera.Keys, world.Project.FrameCount - 1).Yaw) >= OrbitEnough;

    /// <summary>
    /// Only the very same layer object counts as picked. A count past the last layer gives false.
    /// </summary>
    public static bool IsPicked(TourStep step, TourWorld world) =>
        step.Count < world.Project.Layers.Count && ReferenceEquals(world.Layer, world.Project.Layers[step.Count]);

    /// <summary>
    /// The rig must hold more than one key; a single key does not count as a turn.
    /// </summary>
    public static bool IsTurned(TourStep step, TourWorld world) =>
        step.Count < world.Project.Layers.Count && world.Project.Layers[step.Count].Rig is { } rig
            && rig.Keys.Length > 1;

    /// <summary>
    /// Makes the change a step asks for, as the learner would have made it: the depth switch through the camera settings, the layer distances through
    /// the layers, and the camera steps through the project's key writers.
    /// </summary>
    public static void Perform(TourStep step, TourWorld world)
    {
        // Guards the steps that index a layer by the step's count, so an out-of-range count does
        // nothing instead of failing.
        var project = world.Project;
        if (step.Goal is (TourGoal.LayerFar or TourGoal.LayerNear or TourGoal.BackgroundTurned)
            && step.Count >= project.Layers.Count) return;
        switch (step.Goal)
        {
            // Without camera data no case matches and the step is left undone.
            case TourGoal.DepthOn when project.CameraData is { } state:
                // The settings are copied with only the depth switch changed.
                project.SetCameraSettings(state.Settings with { DepthOn = true }); break;
            // 300 lies well past the 150 that IsFar needs.
            case TourGoal.LayerFar: project.Layers[step.Count].SetDistance(FarTarget); break;
            // -40 lies past the -20 that IsNear needs.
            case TourGoal.LayerNear: project.Layers[step.Count].SetDistance(NearTarget); break;
            // Keyed at the last frame, which IsMovedIn reads. 30 clears the 15 it needs.
            case TourGoal.CameraMovedIn: project.SetCameraZ(project.FrameCount - 1, InTarget); break;
            case TourGoal.CameraOrbited: project.SetCameraOrbit(project.FrameCount - 1, OrbitTarget, 0f); break;
            // The turn spans the first frame to the last.
            case TourGoal.BackgroundTurned: project.ApplyBackgroundTurn(
                project.Layers[step.Count], 0, project.FrameCount - 1, 30f, TurnShape.Plane); break;
            // The last frame's pose is slid by 280 while frame 0 is left alone. IsPanned compares
            // those two views and needs 60.
            case TourGoal.CameraPanned:
                var end = project.FrameCount - 1;
                var key = project.KeyFromPose(end);
                project.SetCameraKey(key with { X = key.X + PanTarget });
                break;
        }
    }

    /// <summary>
    /// One stroke through the given proportional points, drawn on the first frame and held to the last, so every frame shows the picture.
    /// </summary>
    private static void Draw(Layer layer, AnimationProject project, uint color, float w, float h,
        params (float X, float Y)[] points)
    {
        var outline = new Stroke(color, 2f, false);
        // Points are proportions of the canvas. On a 1000 by 500 canvas, (0.25, 0.30) lands at
        // (250, 150). Values below 0 or above 1, as in the mountain, run past the edges.
        foreach (var (x, y) in points) outline.Add(new StrokePoint(x * w, y * h, 1f, false));
        outline.Seal();
        layer.Cel(0).Add(outline);
        // Math.Max keeps the hold range at frame 0 when the frame count is zero, instead of
        // passing -1.
        layer.Hold(0, Math.Max(0, project.FrameCount - 1));
    }
}
