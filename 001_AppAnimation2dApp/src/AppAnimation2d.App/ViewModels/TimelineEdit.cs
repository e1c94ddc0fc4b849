using System;
using System.Collections.Generic;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Raster;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// Cel edits on a frame range of several layers at once: copy, paste, clear and move. Each edit
/// that changes the project is one undo step.
/// </summary>
public static class TimelineEdit
{
    /// <summary>The cels of <paramref name="layers"/> from <paramref name="start"/> to
    /// <paramref name="end"/> (both included), one row per layer in the order given.</summary>
    public static CelBlock Copy(IReadOnlyList<Layer> layers, int start, int end)
    {
        if (end < start) (start, end) = (end, start);
        var width = end - start + 1;
        var rows = new object?[layers.Count][];
        for (var r = 0; r < layers.Count; r++)
        {
            var row = new object?[width];
            for (var f = 0; f < width; f++) row[f] = CopyOne(layers[r], start + f);
            rows[r] = row;
        }
        return new CelBlock(width, rows);
    }

    /// <summary>
    /// Puts the block back from <paramref name="start"/>, row by row onto
    /// <paramref name="targets"/> (extra rows or targets are left out). Frames the block needs past
    /// the end are added. A cel pasted onto a layer of the other kind (strokes onto a bitmap, or
    /// pixels onto a vector layer) leaves that frame as it is.
    /// </summary>
    public static void Paste(AnimationProject project, IReadOnlyList<Layer> targets, int start, CelBlock block)
    {
        start = Math.Max(0, start);
        using (project.History.Group())
        {
            if (start + block.Width > project.FrameCount) project.SetFrameCount(start + block.Width);
            var rows = Math.Min(targets.Count, block.Rows.Length);
            for (var r = 0; r < rows; r++)
                for (var f = 0; f < block.Width; f++)
                    PasteOne(targets[r], start + f, block.Rows[r][f]);
        }
    }

    /// <summary>Empties the cels of <paramref name="layers"/> from <paramref name="start"/> to
    /// <paramref name="end"/> (both included).</summary>
    public static void Clear(AnimationProject project, IReadOnlyList<Layer> layers, int start, int end)
    {
        if (end < start) (start, end) = (end, start);
        using (project.History.Group())
            foreach (var layer in layers)
                for (var f = Math.Max(0, start); f <= end; f++)
                    if (layer.HasDrawing(f)) PasteOne(layer, f, null);
    }

    /// <summary>
    /// Shifts the cels of <paramref name="layers"/> from <paramref name="start"/> to
    /// <paramref name="end"/> by <paramref name="delta"/> frames: the range is emptied and the block
    /// written at its new place, over what was there. Frames past the end are added as needed.
    /// False, with nothing changed, when the block would go before the first frame.
    /// </summary>
    public static bool Move(AnimationProject project, IReadOnlyList<Layer> layers, int start, int end, int delta)
    {
        if (end < start) (start, end) = (end, start);
        if (start + delta < 0) return false;
        if (delta == 0 || layers.Count == 0) return true;
        var block = Copy(layers, start, end);
        using (project.History.Group())
        {
            Clear(project, layers, start, end);
            Paste(project, layers, start + delta, block);
        }
        return true;
    }

    private static object? CopyOne(Layer layer, int frame) =>
        layer.IsRaster ? layer.CopyRaster(frame) : layer.CopyCel(frame);

    private static void PasteOne(Layer layer, int frame, object? content)
    {
        if (layer.IsRaster)
        {
            if (content is null or RasterCel) layer.PasteRaster(frame, content as RasterCel);
        }
        else if (content is null or Stroke[])
        {
            layer.PasteCel(frame, content as Stroke[]);
        }
    }
}
