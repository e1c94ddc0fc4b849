using System.Globalization;
using AppAnimation2d.Core;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Import bookkeeping: natural ordering, bounded decode, layer construction.
/// </summary>
public static class BitmapImport
{
    /// <summary>Natural sort: frame2 before frame10.</summary>
    private static readonly StringComparer Natural =
        StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.NumericOrdering);

    /// <summary>Cap im Importpfad: N Dateien × Sheet-Raster ohne Obergrenze = Speicherbombe.</summary>
    public const int MaxSequenceFrames = 300;

    /// <summary>Sorts by name and caps an image sequence (bomb guard; the caller shows the truncation).</summary>
    public static List<T> NaturalOrder<T>(IEnumerable<T> items, Func<T, string> name)
    {
        var ordered = items.OrderBy(name, Natural).ToList();
        // Only the first 300 in natural order survive; the caller reports the cut.
        if (ordered.Count > MaxSequenceFrames)
            ordered.RemoveRange(MaxSequenceFrames, ordered.Count - MaxSequenceFrames);
        return ordered;
    }

    /// <summary>Decodes one bitmap per sorted file. null where the file is not a bitmap.</summary>
    public static RasterBitmap[] DecodeAll(IReadOnlyList<byte[]> files, int sheetWidth, int sheetHeight)
    {
        // Slot i always belongs to files[i], so the sequence order survives entries that come back
        // null.
        var bitmaps = new RasterBitmap[files.Count];
        for (int i = 0; i < files.Count; i++)
            bitmaps[i] = RasterImport.Decode(files[i], sheetWidth, sheetHeight);
        return bitmaps;
    }

    /// <summary>Paints a decoded bitmap onto a raster layer at one frame.</summary>
    public static void Paint(Layer layer, int frame, RasterBitmap bitmap)
    {
        var edit = layer.BeginRasterEdit(frame);
        edit.DrawPixels(bitmap.X, bitmap.Y, bitmap.Width, bitmap.Height, bitmap.Rgba.Span);
        edit.Commit();
    }

    /// <summary>
    /// A decoded raster as one undoable step: a new layer (or paint onto the
    /// given one), the bitmap onto the given frame.
    /// </summary>
    public static Layer Place(AnimationProject project, Layer? target, string newName, int frame, RasterBitmap bitmap)
    {
        // Disposing the group at method end makes the new layer and its pixels a single undo step.
        using var step = project.History.Group();
        Layer layer = target ?? project.AddRasterLayer(newName);
        Paint(layer, frame, bitmap);
        return layer;
    }

    /// <summary>An image sequence as one undoable step: one new raster layer, bitmap i on frame start+i; a read-failed frame stays empty.</summary>
    public static Layer PlaceSequence(AnimationProject project, string name,
        int start, IReadOnlyList<RasterBitmap> frames)
    {
        using var step = project.History.Group();
        Layer layer = project.AddRasterLayer(name);
        for (int i = 0; i < frames.Count; i++)
        {
            var bitmap = frames[i];
            // A skipped slot still uses its frame index, so later bitmaps keep their offset from
            // start.
            if (bitmap == null) continue;
            // Only frames that get pixels extend the timeline. Start 10, five bitmaps, 12 frames:
            // count becomes 15; trailing nulls add nothing.
            if (start + i >= project.FrameCount) project.SetFrameCount(start + i + 1);
            Paint(layer, start + i, bitmap);
        }
        return layer;
    }
}
