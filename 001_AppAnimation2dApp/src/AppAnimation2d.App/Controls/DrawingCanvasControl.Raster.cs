/*
 * Handles pointer input on bitmap layers. While a raster stroke is open in _raster, each pointer
 * sample in a move extends it. Release ends the stroke, commits it and drops it. A bucket click
 * flood-fills from the pixel under the pointer and reports whether anything changed.
 */
using AppAnimation2d.Core;
using AppAnimation2d.Core.Raster;
using AppAnimation2d.Rendering;
using Avalonia.Input;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl
{
    /// <summary>ペン / 消しゴム / モザイク共通のブラシ。</summary>
    private RasterBrush CurrentRasterBrush() =>
        Tool == ToolKind.Mosaic
            ? new RasterBrush(BrushColor.ToUInt32(), (float)Pencil.Size, 1, 1, false, PressureSensitive)
            : new RasterBrush(
                BrushColor.ToUInt32(), (float)BrushSize, (float)RasterHardness,
                (float)RasterOpacity, Tool == ToolKind.Eraser, PressureSensitive);

    // ===== ビットマップ面への描画 / 消し =====

    private void RasterMoved(PointerEventArgs e)
    {
        if (_raster is null) return;
        // GetIntermediatePoints yields every sample gathered since the last event, so a fast drag
        // still passes through each point instead of jumping to the newest one.
        foreach (var point in e.GetIntermediatePoints(this))
        {
            var sp = ToStrokePoint(point);
            _raster.StrokeTo(sp.X, sp.Y, sp.Pressure);
        }
        InvalidateVisual();
    }

    private void RasterReleased()
    {
        _raster?.EndStroke();
        _raster?.Commit();
        // With _raster cleared, later moves return at the null check until a new raster stroke is
        // set up.
        _raster = null;
        InvalidateVisual();
    }

    /// <summary>バケツ塗りつぶし（ビットマップ面）。</summary>
    private void RasterBucket(Layer layer, PointerPoint point)
    {
        var local = ToLocal(point.Position, constrain: false);
        var edit = layer.BeginRasterEdit(FrameOf(layer));
        // Math.Floor rather than a plain cast keeps negative positions on the right pixel: -0.5
        // floors to -1, where a cast would give 0.
        edit.Fill((int)Math.Floor(local.X), (int)Math.Floor(local.Y),
            BrushColor.ToUInt32(), DefaultFillTolerance);
        BucketCompleted?.Invoke(
            edit.Commit() ? BucketResult.Filled : BucketResult.NothingToFill);
    }
}
