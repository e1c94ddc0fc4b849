namespace AppAnimation2d.Core;

/// <summary>
/// Change drawing length edits over one or more layers' runs of consecutive frames,
/// recording a single history step that also keeps the continuous mark holds aligned.
/// </summary>
public static class ExposureEdit
{
    /// <summary>
    /// Each layer's drawn-content exposure blocks as (first frame, length) pairs: the touching
    /// frames the changes merge into and run together.
    /// A repeated drawing is never a new key: it continues the block it sits in, whether the two
    /// saved as one drawing or (on a pre-run file) as linked levels.
    /// </summary>
    public static List<(int First, int Length)> Blocks(Layer layer, int from, int to)
    {
        ArgumentNullException.ThrowIfNull(layer);
        var blocks = new List<(int First, int Length)>();
        for (var f = from; f <= to; f++)
        {
            if (!layer.HasDrawing(f)) continue;
            // Only a drawing directly adjacent to the open block that ContinuesDrawing extends it.
            // A blank frame or a new key starts a new block. The block at `from` always opens
            // fresh, so blocks are clipped to the range.
            if (f > from && blocks.Count > 0
                         && blocks[^1].First + blocks[^1].Length == f
                         && layer.ContinuesDrawing(f))
                blocks[^1] = (blocks[^1].First, blocks[^1].Length + 1);
            else
                blocks.Add((f, 1));
        }
        // Empty when the range holds no drawing or from > to.
        return blocks;
    }

    /// <summary>
    /// Lengthen (+n) or shorten (-n) every block in the range by n, one history step. Returns
    /// the last affected frame to select after, or null when nothing changed (all locked
    /// layers, or a shorten where every block is already one frame long).
    /// </summary>
    public static int? Change(AnimationProject project, IReadOnlyList<Layer> layers, int from, int to, int step)
    {
        ArgumentNullException.ThrowIfNull(project);
        // This returns before any history group is opened.
        if (step == 0 || from > to) return null;

        var targets = new List<(Layer Layer, List<(int First, int Length)> Blocks)>();
        foreach (var layer in layers)
        {
            // Locked layers carry no frame edits.
            if (layer.IsLocked) continue;
            var blocks = ExposureEdit.Blocks(layer, from, to);
            if (blocks is { Count: > 0 }) targets.Add((layer, blocks));
        }
        if (targets.Count == 0) return null;
        // A block never shortens below one frame, so a shorten where every block is already
        // one frame long changes nothing and is refused.
        if (step < 0 && targets.All(p => p.Blocks.All(b => b.Length == 1))) return null;
        // Caps one Ctrl+Comma / Ctrl+Period, the keyboard stepper; bulk fills are unbounded.
        if (step > 0 && project.FrameCount + (long)step * targets.Max(p => p.Blocks.Count) > 100_000)
            return null;

        var focus = from;
        var frameCount = project.FrameCount;
        using (project.History.Group())
        {
            foreach (var (layer, blocks) in targets)
            {
                // Measured before Apply, so lastDrawing + extra is where the last drawing lands.
                // For example, a last drawing at 9 with +3 needs 13 frames. The -1 of an empty
                // layer then yields just extra.
                var lastDrawing = ExposureEdit.LastDrawing(layer, project.FrameCount);
                var extra = Apply(layer, blocks, step);
                // extra is negative when shortening, and Max keeps focus at or after `from`.
                focus = Math.Max(focus, to + extra);
                frameCount = Math.Max(frameCount, lastDrawing + extra + 1);
            }
            // The frame count only ever grows: a shorten leaves the trailing frames in place.
            if (frameCount > project.FrameCount) project.SetFrameCount(frameCount);
        }
        return focus;
    }

    // Bottom-up so each edit leaves everything above it where it stood.
    private static int Apply(Layer layer, List<(int First, int Length)> blocks, int step)
    {
        var extra = 0;
        // Math.Max never lets a block drop below one frame. Length 3 with step -5 gives a delta of
        // -2; length 1 with step -1 gives 0, a no-op.
        for (var i = blocks.Count - 1; i >= 0; i--)
            extra += Resize(layer, blocks[i], Math.Max(1, blocks[i].Length + step) - blocks[i].Length);
        return extra;
    }

    /// <summary>
    /// The held frame in the block's last slot repeats until the change: added when lengthening
    /// (the ShiftFrames choreography seats a copy of the block's last drawing), overwritten by
    /// the block's next frame (which slides up) when shortening. The Set Each fill reuses this
    /// for its insertions.
    /// </summary>
    private static int Resize(Layer layer, (int First, int Length) block, int extra)
    {
        var (first, length) = block;
        if (extra > 0)
        {
            // New slots open right after the block and are then filled as holds of its last frame.
            // With first 4, length 3, +2: shift at 7 by 2, hold 6..8.
            layer.ShiftFrames(new FrameShift(first + length, extra));
            layer.Hold(first + length - 1, first + length - 1 + extra);
        }
        else if (extra < 0)
        {
            // The shift starts at the slot that becomes the block's new end. With first 4, length
            // 3, -2 it is FrameShift(5, -2).
            layer.ShiftFrames(new FrameShift(first + length + extra, extra));
        }
        return extra;
    }

    /// <summary>
    /// Where a step change will leave the range, without assuming it: every drawing after it
    /// slides by what the sum of the per-block deltas comes to, which a one-block layer and a
    /// layer that has already grown both make different from the input step.
    /// </summary>
    public static int Growth(int[] lengths, int step) =>
        lengths.Sum(n => Math.Max(1, n + step) - n);

    /// <summary>
    /// The last frame holding drawn content, so a trailing blank run past the last drawing never
    /// stretches a block (ADDENDA C.3).
    /// </summary>
    private static int LastDrawing(Layer layer, int frameCount)
    {
        // Scans down from the end; -1 when the layer has no drawing at all.
        for (var f = frameCount - 1; f >= 0; f--)
            if (layer.HasDrawing(f)) return f;
        return -1;
    }

    /// <summary>
    /// Set every block in the range to exactly n frames, one history step: each drawing keeps
    /// its pace and its holds, the extra slots repeat the held frame, and the range is never
    /// over-filled – only layers already reaching the range grow, and only as far as the block
    /// that needs the most. Returns the last frame to select after, or null when
    /// nothing changed (all locked layers, or no drawing in the range).
    /// </summary>
    public static int? SetEach(AnimationProject project, IReadOnlyList<Layer> layers, int from, int to, int each)
    {
        ArgumentNullException.ThrowIfNull(project);
        // A count of zero or less is treated as one frame.
        each = Math.Max(1, each);

        // Stays null until some layer has a block, so all-locked or blank ranges return null.
        int? focus = null;
        using (project.History.Group())
        {
            foreach (var layer in layers)
            {
                if (layer.IsLocked) continue;
                var blocks = ExposureEdit.Blocks(layer, from, to);
                if (blocks is not { Count: > 0 }) continue;

                var lastDrawing = ExposureEdit.LastDrawing(layer, project.FrameCount);
                // Latest block first, so each left-shift leaves the blocks below it where they
                // stood.
                var extra = 0;
                for (var i = blocks.Count - 1; i >= 0; i--)
                    extra += Resize(layer, blocks[i], each - blocks[i].Length);
                focus = Math.Max(focus ?? from, to + extra);
                // Set inside the loop, unlike Change, so the next layer's LastDrawing already
                // scans the grown count.
                if (lastDrawing + extra + 1 > project.FrameCount)
                    project.SetFrameCount(lastDrawing + extra + 1);
            }
        }
        return focus;
    }
}
