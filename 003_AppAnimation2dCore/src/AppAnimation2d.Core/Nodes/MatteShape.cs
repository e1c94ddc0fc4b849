using System.Runtime.CompilerServices;

namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// The filled body of a drawn shape, for things that need the matte rather than the brush.
///
/// A closed outline that is neither filled nor an eraser gets an opaque fill, on a copy so the
/// document is never edited; every other stroke comes back untouched. The result is memoised per
/// strokes array, so an unchanged source hands out the very same operand every frame instead of
/// a fresh copy.
/// </summary>
public static class MatteShape
{
    /// <summary>
    /// Keyed by array identity, not content. An entry lives only as long as its source array does.
    /// </summary>
    private static readonly ConditionalWeakTable<StrokeSnapshot[], StrokeSnapshot[]> Solids = [];

    private const uint Opaque = unchecked((uint)0xFF000000);

    public static DrawItem Solid(DrawItem item)
    {
        // Only the exact DrawItem type is rewritten; derived items come back as they are.
        if (item.GetType() != typeof(DrawItem) || !NeedsFill(item.Strokes))
        {
            return item;
        }
        return item with { Strokes = Solid(item.Strokes) };
    }

    /// <summary>
    /// GetValue runs Fill once per array, so later calls get the same copy.
    /// </summary>
    public static StrokeSnapshot[] Solid(StrokeSnapshot[] strokes) =>
        NeedsFill(strokes) ? Solids.GetValue(strokes, Fill) : strokes;

    private static bool NeedsFill(StrokeSnapshot[] strokes)
    {
        foreach (StrokeSnapshot stroke in strokes)
        {
            if (IsOpenOutline(stroke))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsOpenOutline(StrokeSnapshot stroke) =>
        stroke.Closed && !stroke.Fill && !stroke.IsEraser;

    private static StrokeSnapshot[] Fill(StrokeSnapshot[] strokes)
    {
        var copy = new StrokeSnapshot[strokes.Length];
        for (int i = 0; i < strokes.Length; i++)
        {
            copy[i] = IsOpenOutline(strokes[i])
                ? strokes[i] with { Fill = true, FillColor = Opaque, FillSwatchId = 0 }
                : strokes[i];
        }
        return copy;
    }
}
