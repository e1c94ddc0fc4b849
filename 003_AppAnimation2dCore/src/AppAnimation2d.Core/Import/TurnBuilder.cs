using System.Numerics;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// The turn as paper: one layer per garment track, each a single stroke whose points are the track's pose
/// scaled into canvas space; one turn pad, whose even cells hold the view snapshots and whose odd cells hold
/// the blends between neighbouring views.
/// </summary>
public static class TurnBuilder
{
    /// <summary>
    /// This must match the point count of the poses.
    /// </summary>
    private const int Resolution = 96;

    /// <summary>The drawing threshold set on the turn pad.</summary>
    public const float RelayThreshold = 0.95f;
    private const int MaxCells = 16;

    public sealed record Result(PosePad Pad, IReadOnlyList<Layer> Layers);

    public static Result Build(AnimationProject project, TurnPlan plan, Vector2 bottomCenter, float height,
        string padName, Func<int, string> layerName, int firstFrame, int turnFrames)
    {
        int ringViews = plan.ViewCount;
        // There are two cells per view, capped at 16. With 12 views there are 16 cells, covering
        // views 0..7 only.
        int cells = Math.Min(MaxCells, 2 * ringViews);
        int[] order = Order(plan);

        // The whole build undoes as one step.
        using var _ = project.History.Group();
        var layers = new Layer[plan.Tracks.Count];
        for (int i = 0; i < order.Length; i++)
            layers[order[i]] = AddLayer(project, plan, order[i], bottomCenter, height, layerName(i + 1));

        var pad = project.AddPad(padName, PadKind.Turn, cells, 1);
        project.SetPadTurnAxis(pad.Id, bottomCenter.X);
        project.SetPadDrawingThreshold(pad.Id, RelayThreshold);
        var depth = Depths(plan, order);
        for (int i = 0; i < plan.Tracks.Count; i++)
            FillTrack(project, pad.Id, plan, i, layers[i], bottomCenter, height, depth, cells);

        if (turnFrames > 0) project.TurnAround(pad.Id, firstFrame, turnFrames);
        return new Result(pad, layers);
    }

    /// <summary>The still drafted as a layer: the track's pose at the present view nearest view 0, on cel 0,
    /// held over all the project's frames.</summary>
    private static Layer AddLayer(AnimationProject project, TurnPlan plan, int track, Vector2 bottomCenter, float height, string name)
    {
        var layer = project.AddLayer(name);
        uint fill = plan.Fills[track];
        var stroke = new Stroke(fill, 1, false, true, fill);
        // Nearest(0) lets a track that is absent at view 0 still show its closest present pose.
        var first = plan.Poses[track][plan.Tracks[track].Nearest(0)];
        foreach (var pt in first.Points)
        {
            var p = bottomCenter + pt * height;
            stroke.Add(new StrokePoint(p.X, p.Y, 1f, false));
        }
        stroke.Seal();
        layer.Cel(0).Add(stroke);
        // The Max guards an empty project, which would otherwise hold to frame -1.
        layer.Hold(0, Math.Max(0, project.FrameCount - 1));
        return layer;
    }

    /// <summary>Cells and their depths: snapshots on cells <c>0, 2, …</c>, blends filling the odd ones; when any of
    /// the track's poses is folded, each cell carries an opacity too.</summary>
    private static void FillTrack(AnimationProject project, int pad, TurnPlan plan, int i,
        Layer layer, Vector2 bottomCenter, float height, float[,] depth, int cells)
    {
        int ringViews = plan.ViewCount;
        var poses = plan.Poses[i];
        var joined = new Vector2[Resolution];
        var canvas = new Vector2[Resolution];
        // Opacity is only written for tracks that fold at some view.
        bool fold = poses.Any(pose => pose.State == PoseState.Folded);
        ToCanvas(poses[0].Points, canvas, bottomCenter, height);
        project.AddPadShapeTarget(pad, layer.Node, canvas);

        for (int s = 0; s * 2 < cells; s++)
        {
            // When every view has a cell, the last odd cell blends the last view with view 0.
            int next = (s + 1) % ringViews;
            var (a, b) = (poses[s], poses[next]);
            ToCanvas(a.Points, canvas, bottomCenter, height);
            project.SetPadCellShape(pad, 2 * s, layer.Node, canvas, a.State != PoseState.Mounted);
            project.SetPadCellDepth(pad, 2 * s, layer.Node, depth[i, s]);
            if (fold) project.SetPadCellOpacity(pad, 2 * s, layer.Node, a.State == PoseState.Shown ? 1f : 0f);

            if (2 * s + 1 >= cells) break;
            // The step is the angle between views. With 8 views it is π/4, and the blend sits at
            // π/8.
            Midway(a.Points, b.Points, joined, MathF.Tau / ringViews);
            ToCanvas(joined, canvas, bottomCenter, height);
            project.SetPadCellShape(pad, 2 * s + 1, layer.Node, canvas, b.State != PoseState.Mounted);
            project.SetPadCellDepth(pad, 2 * s + 1, layer.Node, depth[i, next]);
            // One shown view and one hidden view give a blend opacity of 0.5.
            if (fold) project.SetPadCellOpacity(pad, 2 * s + 1, layer.Node, ((a.State == PoseState.Shown ? 1f : 0f) + (b.State == PoseState.Shown ? 1f : 0f)) / 2f);
        }
    }

    /// <summary>The pose halfway between two views: x along the turn's arc, y the plain average.</summary>
    private static void Midway(Vector2[] a, Vector2[] b, Vector2[] dest, float step)
    {
        for (int p = 0; p < dest.Length; p++)
            dest[p] = new Vector2(Arc.X(a[p].X, b[p].X, step / 2f, step), (a[p].Y + b[p].Y) / 2f);
    }

    private static void ToCanvas(Vector2[] figure, Vector2[] dest, Vector2 bottomCenter, float height)
    {
        for (int p = 0; p < dest.Length; p++)
            dest[p] = bottomCenter + figure[p] * height;
    }

    /// <summary>The tracks in ascending order of their mean depth over the views where they are mounted.</summary>
    private static int[] Order(TurnPlan plan)
    {
        var meanZ = new float[plan.Tracks.Count];
        var order = new int[plan.Tracks.Count];
        for (int t = 0; t < order.Length; t++)
        {
            order[t] = t;
            float sum = 0f;
            int mounted = 0;
            for (int v = 0; v < plan.ViewCount; v++)
                if (plan.Poses[t][v].State == PoseState.Mounted)
                {
                    sum += plan.Poses[t][v].Z;
                    mounted++;
                }
            // A track that is never mounted counts as depth 0.
            meanZ[t] = mounted == 0 ? 0f : sum / mounted;
        }
        // Sorts meanZ and carries the track indices along with it.
        Array.Sort(meanZ, order);
        return order;
    }

    private static float[,] Depths(TurnPlan plan, int[] order)
    {
        int ringViews = plan.ViewCount;
        var rank = new int[plan.Tracks.Count];
        for (int r = 0; r < order.Length; r++) rank[order[r]] = r;
        var spine = new float[plan.Tracks.Count, ringViews];
        var z = new float[plan.Tracks.Count];
        var idx = new int[plan.Tracks.Count];
        for (int v = 0; v < ringViews; v++)
        {
            for (int t = 0; t < z.Length; t++) { z[t] = plan.Poses[t][v].Z; idx[t] = t; }
            Array.Sort(z, idx);
            // This is the track's rank at this view minus its overall rank. Overall rank 2 and
            // rank 4 here give depth 2; zero means the track sits where its layer order puts it.
            for (int r = 0; r < idx.Length; r++) spine[idx[r], v] = r - rank[idx[r]];
        }
        return spine;
    }
}
