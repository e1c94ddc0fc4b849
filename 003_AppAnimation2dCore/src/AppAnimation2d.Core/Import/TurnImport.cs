using System.Numerics;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// The turn machine end to end: measure the ring, follow its pieces, and draw the turn into the canvas. Mounts and
/// outlines are figure coordinates everywhere upstream; canvas coordinates appear only here, mapped while the cels
/// are built.
/// </summary>
public static class TurnImport
{
    /// <summary>The figure stands this share of the canvas height.</summary>
    public const float HeightShare = 0.75f;
    /// <summary>The figure's feet sit this far down the canvas.</summary>
    public const float BottomShare = 0.92f;

    /// <summary>A turn's length: 2 s at the project's frame rate, at least 8 frames.</summary>
    public static int TurnFrames(int outputFps) => Math.Max(8, outputFps * 2);

    public static TurnPlan Plan(ViewRow row)
    {
        var ring = TurnRing.Build(row);
        // The tracks are built from the same ring the poses are built from.
        return TurnPoses.Build(ring, PieceTracks.Build(ring));
    }

    /// <summary>Draft the turn into a project. Returns the shared pad and one layer per garment track.</summary>
    public static TurnBuilder.Result Build(AnimationProject project, TurnPlan plan,
        string padName, Func<int, string> layerName, int frame)
    {
        int turnFrames = TurnFrames(project.OutputFps);
        using var _ = project.History.Group();
        // The frame count only grows, never shrinks. At 24 fps the turn takes 48 frames, so a turn
        // starting at frame 10 needs 59 frames.
        if (project.FrameCount < frame + turnFrames + 1) project.SetFrameCount(frame + turnFrames + 1);
        var canvas = project.Canvas;
        // For a 1920×1080 canvas the feet sit at (960, 993.6) and the figure is 810 high.
        var bottomCenter = new Vector2(canvas.Width / 2f, canvas.Height * BottomShare);
        return TurnBuilder.Build(project, plan, bottomCenter, canvas.Height * HeightShare,
            padName, layerName, frame, turnFrames);
    }
}
