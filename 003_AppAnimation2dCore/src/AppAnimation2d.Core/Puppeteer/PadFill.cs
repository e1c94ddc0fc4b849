namespace AppAnimation2d.Core.Puppeteer;

/// <summary>
/// Values for the cells of a pad that were never posed, worked out from
/// the ones that were. Type-blind: it only sees values and which cells
/// are known.
/// </summary>
public static class PadFill
{
    /// <summary>
    /// Fills the holes of a grid: straight lines along rows and columns
    /// first, then rectangle corners. Returns how many cells it set.
    /// </summary>
    public static int Fill(float[] values, int stride, int columns, int rows, bool[] known)
    {
        // Expects `known` to have columns * rows cells and `values` to have stride floats per
        // cell.
        int before = Count(known);
        bool changed = true;
        // Every pass that changes something sets at least one cell, so the loop runs at most once
        // per hole.
        while (changed)
        {
            // The single `|` is deliberate: the column pass runs even when the row pass already
            // set cells.
            changed = Lines(values, stride, columns, rows, known, true) |
                      Lines(values, stride, columns, rows, known, false);
            // Rectangle corners are only a fallback. Each one set gives the straight lines another
            // chance.
            if (!changed)
                changed = Crosses(values, stride, columns, rows, known);
        }
        return Count(known) - before;
    }

    /// <summary>
    /// For a ring: every run of holes between two known cells gets a
    /// straight line between them, going round past the end. Needs at
    /// least two known cells. Returns how many it set.
    /// </summary>
    public static int FillRing(float[] values, int stride, int count, bool[] known)
    {
        int firstKnown = Array.IndexOf(known, true);
        // With no known cell, or only one, nothing is set. This also keeps the search for the next
        // known cell from looping forever.
        if (firstKnown < 0 || Array.LastIndexOf(known, true) == firstKnown)
            return 0;

        int set = 0;
        int at = firstKnown;
        do
        {
            int after = (at + 1) % count;
            while (!known[after])
                after = (after + 1) % count;
            // This is the distance forward round the ring. With count 8, at 6 and after 1, span is
            // 3, and cells 7 and 0 are filled.
            int span = (after - at + count) % count;
            for (int step = 1; step < span; step++)
            {
                int hole = (at + step) % count;
                for (int c = 0; c < stride; c++)
                    values[hole * stride + c] = values[at * stride + c] +
                        (values[after * stride + c] - values[at * stride + c]) * step / span;
                set++;
            }
            at = after;
        } while (at != firstKnown);

        // Every cell is reachable around the loop now, so one pass is the
        // answer however many holes there were.
        for (int i = 0; i < known.Length; i++)
            known[i] = true;
        return set;
    }

    /// <summary>
    /// A run of knowns along a row or column with a hole inside it gets a
    /// straight line. Only where there is a known cell on each side: an
    /// end has nowhere to extrapolate to that the authoring did not show.
    /// </summary>
    private static bool Lines(
        float[] values, int stride, int columns, int rows, bool[] known, bool alongRows)
    {
        int lines = alongRows ? rows : columns;
        int extent = alongRows ? columns : rows;
        bool changed = false;
        for (int line = 0; line < lines; line++)
        {
            int previous = -1;
            for (int step = 0; step < extent; step++)
            {
                int index = alongRows ? line * columns + step : step * columns + line;
                if (!known[index])
                    continue;
                // A step of more than one from the previous known cell means holes lie between
                // them.
                if (previous >= 0 && step - previous > 1)
                    changed |= Between(values, stride, known, line, previous, step, columns, alongRows);
                previous = step;
            }
        }
        return changed;
    }

    private static bool Between(
        float[] values, int stride, bool[] known, int line, int from, int to, int columns, bool alongRows)
    {
        int At(int i) => alongRows ? line * columns + i : i * columns + line;
        // These are the offsets of the two end cells' first channel.
        int a = At(from) * stride, b = At(to) * stride;
        for (int step = from + 1; step < to; step++)
        {
            float t = (step - from) / (float)(to - from);
            int i = At(step);
            for (int c = 0; c < stride; c++)
                values[i * stride + c] = values[a + c] + (values[b + c] - values[a + c]) * t;
            known[i] = true;
        }
        return true;
    }

    /// <summary>
    /// A hole that is the fourth corner of a rectangle whose other three
    /// corners are known gets their sum across the diagonal. One cell at a
    /// time, so the lines can run again from it.
    /// </summary>
    private static bool Crosses(float[] values, int stride, int columns, int rows, bool[] known)
    {
        for (int free = 0; free < known.Length; free++)
        {
            if (known[free])
                continue;
            int col = free % columns, row = free / columns;
            for (int other = 0; other < known.Length; other++)
            {
                int otherCol = other % columns, otherRow = other / columns;
                int a = row * columns + otherCol, b = otherRow * columns + col;
                // The other corner must differ in both row and column, or the four cells do not
                // make a rectangle.
                if (!known[other] || !known[a] || !known[b] || otherCol == col || otherRow == row)
                    continue;
                for (int c = 0; c < stride; c++)
                    values[free * stride + c] = values[a * stride + c] + values[b * stride + c] - values[other * stride + c];
                known[free] = true;
                // It stops after one cell so the straight lines can run from it before any further
                // corner is guessed.
                return true;
            }
        }
        return false;
    }

    private static int Count(bool[] known)
    {
        int n = 0;
        foreach (bool isKnown in known)
            if (isKnown)
                n++;
        return n;
    }
}
