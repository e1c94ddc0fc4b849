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

    /// <summary>Copies one half of the pad onto the other, mirrored (a turn around its ring), as one undo step.
    /// Each target reads from its partner on the other side, the node named with left and right swapped
    /// (<see cref="PadMirror.Partner"/>), or from itself when it has none. False when the pad has no cells to mirror.</summary>
    public bool MirrorPad(int id, bool leftToRight)
    {
        if (FindPad(id) is not { } pad || pad.Columns < 2 || pad.Targets.Count == 0) return false;
        var partner = new int[pad.Targets.Count];
        for (int t = 0; t < partner.Length; t++)
        {
            partner[t] = t;
            var target = pad.Targets[t];
            if (PadMirror.Partner(Graph.NameOf(target.Node)) is not { } other) continue;
            for (int u = 0; u < partner.Length; u++)
                if (u != t && pad.Targets[u].Kind == target.Kind && pad.Targets[u].RigSize == target.RigSize
                    && Graph.NameOf(pad.Targets[u].Node) == other)
                {
                    partner[t] = u;
                    break;
                }
        }
        MutatePad(pad, p => p.Mirror(leftToRight, partner));
        return true;
    }

    /// <summary>Whether a turnaround adds the camera's turn to its own, as one undo step.</summary>
    public void SetPadFollowsCamera(int id, bool follows)
    {
        if (FindPad(id) is not { IsCyclic: true } pad || pad.FollowsCamera == follows) return;
        MutatePad(pad, p => p.FollowsCamera = follows);
    }
}
