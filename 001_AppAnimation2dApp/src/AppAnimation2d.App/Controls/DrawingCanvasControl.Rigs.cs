/*
 * Draws faint outlines of the deformation rigs on visible layers other than the active one. This
 * happens only while a deform tool is selected and ShowControls is on. Each layer's posed outline
 * for its own frame is cached per layer and rebuilt when the rig object or the frame changes. It
 * is drawn by mode: a curve as a sampled polyline with dots on its control points, a lattice as
 * grid lines, and any other mode as bones running from each point to its tip. Every position is
 * mapped from that layer's coordinates to the screen through OtherScreen.
 */
using AppAnimation2d.Core;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Rendering;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// リグの外形図 — 他のレイヤーに付いたリグも描く。
/// </summary>
public sealed partial class DrawingCanvasControl
{
    /// <summary>ShowControls：ワークフローの道具（変形・変換など）が開いている間だけ外形図を出す。</summary>
    public bool ShowControls
    {
        get => GetValue(ShowControlsProperty);
        set => SetValue(ShowControlsProperty, value);
    }

    /// <summary>
    /// 他のレイヤーのリグを、転写の把手と迷わないよう色も濃さも落として描く —
    /// 棒は細く、点は小さく、線は薄く。
    /// 変形の道具を使っている間だけ出し、レイヤーごとの⛨（<see cref="Layer.ShowDeformers"/>）が
    /// 切ったものと、ShowControls=false のときは出さない。
    /// </summary>
    private void DrawOtherRigs(DrawingContext context)
    {
        if (!ShowControls || Tool is not (ToolKind.DeformPin or ToolKind.DeformCurve)) return;
        var project = Project;
        if (project is null) return;
        foreach (var layer in project.Layers)
        {
            if (ReferenceEquals(layer, ActiveLayer) || !layer.IsVisible || !layer.ShowDeformers) continue;
            var rig = layer.Rig;
            if (rig is null || rig.IsEmpty) continue;
            var outline = Outline(layer, rig);
            switch (rig.Mode)
            {
                case DeformMode.Curve: DrawOtherCurve(context, layer, outline); break;
                case DeformMode.Lattice: DrawOtherLattice(context, layer, outline); break;
                default: DrawOtherBones(context, layer, outline); break;
            }
        }
    }

    /// <summary>
    /// 他のレイヤーの外形（リグとフレームが同じ間は作り直さず使い回す）。
    /// </summary>
    private RigOutline Outline(Layer layer, RigData rig)
    {
        var frame = FrameOf(layer);
        // The cache matches the RigData by reference, so giving a layer a new rig object rebuilds
        // the outline even if its contents are equal. A new frame rebuilds it too.
        if (_outlines.TryGetValue(layer, out var cached)
            && ReferenceEquals(cached.Data, rig) && cached.Frame == frame) return cached;
        // The pose is taken at the frame of the layer being drawn, not the active layer's frame,
        // so each outline matches what that layer shows.
        var next = RigOutline.Create(rig, rig.PoseAt(frame), frame);
        _outlines.AddOrUpdate(layer, next);
        return next;
    }

    /// <summary>カーブのリグの外形図。</summary>
    private void DrawOtherCurve(DrawingContext context, Layer layer, RigOutline outline)
    {
        var curve = outline.Curve;
        // n is the number of line pieces drawn, and point i is evaluated at parameter i/16. For
        // example, i = 24 samples parameter 1.5, halfway along the second unit.
        int n = CurveMath.SegmentCount(curve) * CurveSamples;
        System.Numerics.Vector2 tangent = default;
        var previous = OtherScreen(layer, CurveMath.Evaluate(curve, 0, out tangent));
        for (int i = 1; i <= n; i++)
        {
            var p = OtherScreen(layer, CurveMath.Evaluate(curve, i / 16f, out tangent));
            context.DrawLine(OtherCurvePen, previous, p);
            previous = p;
        }
        // Dots go on the curve's own points, not on the samples, so they mark the control
        // positions.
        foreach (var c in curve) context.DrawEllipse(OtherDot, null, OtherScreen(layer, c.Position), 2.6, 2.6);
    }

    private void DrawOtherLattice(DrawingContext context, Layer layer, RigOutline outline)
    {
        int columns = outline.Data.Lattice.Columns, rows = outline.Data.Lattice.Rows;
        var pose = outline.Points;
        for (int i = 0; i < pose.Length; i++)
        {
            var p = OtherScreen(layer, pose[i]);
            // Points are stored row by row: index i is at column i % columns and row i / columns.
            // With 3 columns, i = 2 is in the last column and gets no line to the right. i +
            // columns is the point directly below, and that line is skipped on the last row.
            if (i % columns + 1 < columns)
                context.DrawLine(OtherLatticePen, p, OtherScreen(layer, pose[i + 1]));
            if (i / columns + 1 < rows)
                context.DrawLine(OtherLatticePen, p, OtherScreen(layer, pose[i + columns]));
        }
    }

    private void DrawOtherBones(DrawingContext context, Layer layer, RigOutline outline)
    {
        var pose = outline.Points;
        for (int i = 0; i < pose.Length; i++)
        {
            var p = OtherScreen(layer, pose[i]);
            // Tips is read at the same index as Points, so it needs at least as many entries.
            context.DrawLine(OtherBonePen, p, OtherScreen(layer, outline.Tips[i]));
            context.DrawEllipse(OtherDot, null, p, 2.6, 2.6);
        }
    }

    /// <summary>相手のレイヤーの座標から画面上の位置へ写す。</summary>
    private Point OtherScreen(Layer layer, System.Numerics.Vector2 v) =>
        LayerToScreen(layer, new Point(v.X, v.Y));
}
