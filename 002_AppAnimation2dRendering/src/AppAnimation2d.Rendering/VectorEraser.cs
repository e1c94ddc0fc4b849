using System;
using System.Collections.Generic;
using System.Linq;
using AppAnimation2d.Core;

namespace AppAnimation2d.Rendering;

/// <summary>The base eraser, non-destructive. An eraser stroke carries no pixels of its own:
/// the strokes under it come out as derived pieces.</summary>
public static class VectorEraser
{
    /// <summary>The derived rendering list: eraser strokes kept as they are and every stroke the
    /// sweep reaches replaced by its pieces. Null when nothing was touched.</summary>
    public static List<Stroke>? Erase(IReadOnlyList<Stroke> strokes, EraserPath eraser)
    {
        if (eraser.IsEmpty)
        {
            // An empty eraser reports the same as a miss, so callers keep the original list.
            return null;
        }
        var list = new List<Stroke>(strokes.Count);
        var touched = false;
        foreach (var stroke in strokes)
        {
            // Eraser strokes are never cut and keep their place in the order.
            var pieces = stroke.IsEraser ? null : Pieces(stroke, eraser);
            if (pieces is null)
            {
                list.Add(stroke);
                continue;
            }
            touched = true;
            list.AddRange(pieces);
        }
        // Null instead of an unchanged copy when every stroke was missed.
        return touched ? list : null;
    }

    /// <summary>A stroke's cut: for a fill, its fill pieces plus its line pieces, for a line
    /// stroke its pieces. Null when the eraser missed.</summary>
    private static List<Stroke>? Pieces(Stroke stroke, EraserPath eraser)
    {
        var snapshot = stroke.Snapshot();
        if (!snapshot.Fill)
        {
            var parts = LineEraser.Cut(stroke, eraser);
            return parts is null ? null : parts.ToList();
        }
        var filled = FillEraser.Cut(stroke, eraser);
        // Only outlined fills have a line to cut, so otherwise the fill result alone decides.
        var lineParts = snapshot.Outline ? LineEraser.Cut(stroke, eraser) : null;
        if (filled is null && lineParts is null)
        {
            return null;
        }
        var result = new List<Stroke>();
        // Once either half is hit the stroke is replaced, so a missed half must be re-added whole
        // or it would vanish.
        if (filled is null)
        {
            result.Add(stroke.Derive(null, null, null, null, null, false)); // the line alone was touched
        }
        else
        {
            result.AddRange(filled);
        }
        if (lineParts is not null)
        {
            result.AddRange(lineParts);
        }
        else if (snapshot.Outline)
        {
            result.Add(stroke.Derive(null, null, null, false)); // the fill alone was touched
        }
        return result;
    }
}
