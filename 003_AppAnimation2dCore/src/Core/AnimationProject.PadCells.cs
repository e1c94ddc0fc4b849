using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

/// <summary>What the puppeteer panel reads and copies of a pad's cells.</summary>
public sealed partial class AnimationProject
{
    /// <summary>The drawings a pad can swap a layer between, in the order a cell's drawing index counts them
    /// (<see cref="AlternateDrawings"/>): each with its library name when it has one and the first frame showing it.</summary>
    public IReadOnlyList<LayerDrawing> PadAlternatesOf(Layer layer)
    {
        var frames = AlternateDrawings(layer.Node);
        var drawings = new List<LayerDrawing>(frames.Count);
        foreach (int frame in frames)
        {
            var strokes = layer.PeekCel(frame).Strokes;
            int library = layer.DrawingLibraryIndexOf(strokes);
            drawings.Add(new LayerDrawing(library >= 0 ? layer.DrawingLibrary[library].Name : null!, library, frame, strokes));
        }
        return drawings;
    }

    /// <summary>The drawing a pad's cell picks for a layer; -1 when the pad has no drawing target on it or the cell is
    /// out of range.</summary>
    public int PadCellDrawing(int id, int cell, Layer layer)
    {
        if (FindPad(id) is not { } pad || (uint)cell >= (uint)pad.CellCount) return -1;
        int target = pad.IndexOf(PadTargetKind.Drawing, layer.Node);
        return target < 0 ? -1 : pad.CellDrawing(cell, target);
    }

    /// <summary>Copies everything one cell of a pad holds onto another, as one undo step.</summary>
    public bool CopyPadCell(int id, int from, int to)
    {
        if (FindPad(id) is not { } pad || from == to
            || (uint)from >= (uint)pad.CellCount || (uint)to >= (uint)pad.CellCount) return false;
        MutatePad(pad, p => p.CopyCell(from, to));
        return true;
    }
}
