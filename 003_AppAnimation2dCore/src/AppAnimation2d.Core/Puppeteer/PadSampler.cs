namespace AppAnimation2d.Core.Puppeteer;

/// <summary>
/// The sampling of a pad's grid: how a value is derived, independent of
/// what the pad is of (puppet, face, ring) and where it came from (a
/// typed pose, a profile).
/// </summary>
public static class PadSampler
{
    /// <summary>
    /// One channel of the grid at (u, v), both in 0..1. Cells are
    /// row-major: index = row * columns + col, with u across columns and
    /// v down rows.
    /// </summary>
    public static float Sample(
        ReadOnlySpan<float> values, int stride, int channel, int columns, int rows, float u, float v, PadInterpolation mode)
    {
        // The cell here is the lower corner of the containing pair, and s or t is how far along it
        // the point sits.
        var (col, s) = Locate(u, columns);
        var (row, t) = Locate(v, rows);

        return mode == PadInterpolation.Linear
            ? Linear(values, stride, channel, columns, rows, col, row, s, t)
            : Smooth(values, stride, channel, columns, rows, col, row, s, t);
    }

    /// <summary>
    /// The cell nearest (u, v), with both clamped into 0..1 first.
    /// </summary>
    public static int NearestCell(int columns, int rows, float u, float v)
    {
        // With 3 columns, u = 0.7 scales to 1.4 and rounds to column 1.
        int col = (int)MathF.Round(Math.Clamp(u, 0f, 1f) * (columns - 1));
        int row = (int)MathF.Round(Math.Clamp(v, 0f, 1f) * (rows - 1));
        return row * columns + col;
    }

    /// <summary>
    /// One channel of a ring of <paramref name="count"/> cells, where
    /// <paramref name="u"/> wraps around.
    /// </summary>
    public static float SampleCyclic(
        ReadOnlySpan<float> values, int stride, int channel, int count, float u,
        PadInterpolation mode)
    {
        var (cell, t) = LocateCyclic(u, count);
        float p1 = values[cell * stride + channel];
        // The cell after the last one wraps to cell 0.
        float p2 = values[((cell + 1) % count) * stride + channel];
        if (mode == PadInterpolation.Linear)
            return p1 + (p2 - p1) * t;

        float p0 = values[((cell + count - 1) % count) * stride + channel];
        float p3 = values[((cell + 2) % count) * stride + channel];
        return Monotone(p0, p1, p2, p3, t);
    }

    /// <summary>
    /// Where a ring of cells, each a turn of the same point about
    /// <paramref name="axis"/>, says the point is at <paramref name="u"/>:
    /// along the arc between the two neighbouring cells rather than the
    /// chord.
    /// </summary>
    public static float SampleArc(
        ReadOnlySpan<float> values, int stride, int channel, int count,
        float u, float axis)
    {
        var (cell, t) = LocateCyclic(u, count);
        float p1 = values[cell * stride + channel] - axis;
        float p2 = values[((cell + 1) % count) * stride + channel] - axis;

        // The cells are a point moving on a circle, a full turn split into
        // count steps. The two known neighbours give the point's component
        // along its direction and the one a quarter turn on; turning those
        // by part of a step gives the value between them.
        float delta = 2f * MathF.PI / count;
        var (sinDelta, cosDelta) = MathF.SinCos(delta);
        // Solves p2 = p1·cos δ + along·sin δ for the quarter-turn component.
        float along = (p2 - p1 * cosDelta) / sinDelta;

        var (sinT, cosT) = MathF.SinCos(t * delta);
        // At t = 0 this gives p1 and at t = 1 it gives p2, since that is the turn by a full step.
        return axis + p1 * cosT + along * sinT;
    }

    /// <summary>
    /// The cell of a ring that holds at <paramref name="u"/>: the next one
    /// once the way between them reaches <paramref name="threshold"/>.
    /// </summary>
    public static int ThresholdCellCyclic(int count, float u, float threshold)
    {
        var (cell1, t) = LocateCyclic(u, count);
        return t >= threshold ? (cell1 + 1) % count : cell1;
    }

    private static (int Cell, float T) LocateCyclic(float u, int count)
    {
        if (count < 2 || !float.IsFinite(u))
            return (0, 0f);

        // The wrap also covers negative u: with u = -0.25 and count 4, scaled is 3, so cell 3 with
        // t = 0.
        float scaled = (u - MathF.Floor(u)) * count;
        // This guards against float rounding that would otherwise land on count itself.
        int cell = Math.Min((int)scaled, count - 1);
        return (cell, scaled - cell);
    }

    public static int ThresholdCell(int columns, int rows, float u, float v, float threshold)
    {
        var (col0, s) = Locate(u, columns);
        var (row0, t) = Locate(v, rows);
        // With a single column, Locate gives cell 0, so a step past it is not taken.
        int col = s >= threshold && columns > 1 ? col0 + 1 : col0;
        int row = t >= threshold && rows > 1 ? row0 + 1 : row0;
        return row * columns + col;
    }

    /// <returns>The lower neighbour of the containing pair, and the 0..1
    /// position within it.</returns>
    private static (int Cell, float T) Locate(float value, int count)
    {
        if (count < 2)
            return (0, 0f);
        float scaled = Math.Clamp(float.IsFinite(value) ? value : 0f, 0f, 1f) * (count - 1);
        // The cell is capped at count - 2 so that value 1 lands on the last pair with T = 1. With
        // count 5 that is cell 3, T 1.
        int cell = Math.Min((int)scaled, count - 2);
        return (cell, scaled - cell);
    }

    /// <summary>
    /// Clamped at the edges, so a neighbour outside the grid reads as the
    /// edge cell.
    /// </summary>
    private static float At(
        ReadOnlySpan<float> values, int stride, int channel, int columns, int rows, int col, int row)
    {
        col = Math.Clamp(col, 0, columns - 1);
        row = Math.Clamp(row, 0, rows - 1);
        return values[(row * columns + col) * stride + channel];
    }

    private static float Linear(
        ReadOnlySpan<float> values, int stride, int channel, int columns, int rows,
        int col, int row, float s, float t)
    {
        float low = Lerp(
            At(values, stride, channel, columns, rows, col, row), At(values, stride, channel, columns, rows, col + 1, row), s);
        float high = Lerp(
            At(values, stride, channel, columns, rows, col, row + 1), At(values, stride, channel, columns, rows, col + 1, row + 1), s);
        return Lerp(low, high, t);
    }

    private static float Smooth(
        ReadOnlySpan<float> values, int stride, int channel, int columns, int rows,
        int col, int row, float s, float t)
    {
        // The 4×4 neighbourhood is interpolated along each of four rows first, then down the
        // column of those results.
        Span<float> rows4 = stackalloc float[4];
        for (int r = 0; r < 4; r++)
        {
            int sampleRow = row - 1 + r;
            rows4[r] = Monotone(
                At(values, stride, channel, columns, rows, col - 1, sampleRow),
                At(values, stride, channel, columns, rows, col, sampleRow),
                At(values, stride, channel, columns, rows, col + 1, sampleRow),
                At(values, stride, channel, columns, rows, col + 2, sampleRow), s);
        }

        return Monotone(rows4[0], rows4[1], rows4[2], rows4[3], t);
    }

    /// <summary>
    /// This is a cubic Hermite curve that passes through p1 at t = 0 and p2 at t = 1.
    /// </summary>
    internal static float Monotone(float p0, float p1, float p2, float p3, float t)
    {
        float mLeft = Tangent(p1 - p0, p2 - p1);
        float mRight = Tangent(p2 - p1, p3 - p2);
        float t2 = t * t, t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * p1
            + (t3 - 2 * t2 + t) * mLeft
            + (-2 * t3 + 3 * t2) * p2
            + (t3 - t2) * mRight;
    }

    /// <summary>
    /// Harmonic mean where the slopes agree, which keeps the curve
    /// monotone between the cells. Flat at a sign change.
    /// </summary>
    private static float Tangent(float before, float after)
    {
        // At a peak, a trough or a flat step the slope is zero, so the curve does not overshoot
        // the cells.
        if (before * after <= 0)
            return 0;
        // Slopes 1 and 3 give 1.5, which stays closer to the smaller slope.
        return 2 * before * after / (before + after);
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
