using System;
using System.Numerics;

namespace AppAnimation2d.Core.Puppeteer;

/// <summary>
/// Shapes drawn where the stroke does not face the camera. A puppet turned on its axis is every cell
/// foreshortened at once, so those frames have only a line to read: one fine stroke, or a shape
/// collapsed edge on to nothing.
///
/// Giving a hidden column the line it should have is done from the columns that do show the stroke:
/// its x is rotated about the turn's axis from the two nearest known columns on each side, and its
/// height is kept.
///
/// Measured on the turn's columns rather than the rig's degrees, so a different forward is
/// handled without a second set of thresholds here.
/// </summary>
public static class TurnShapeFill
{
    /// <summary>Below this the two sides no longer carry a usable direction, and the neighbour's own
    /// outline is used as it is.</summary>
    private const float MinDet = 1e-3f;

    /// <summary>
    /// Fills every stroke a hidden column has no line for. <paramref name="axis"/> is the world x of the
    /// turn's axis, or NaN for a view-aligned turn (which rotates about no point we know): where it is
    /// known, the next step is by rotation rather than by letting the nearest facing column stand for
    /// it, so the columns facing away have a shape per column instead of one reused.
    /// </summary>
    /// <param name="cells">
    /// Every column's cells, all of the same column's cell count.
    /// </param>
    /// <param name="known">Per column, per stroke: whether the fit wrote these cells.</param>
    /// <param name="layout">Cells per stroke, stroke order. The row offset follows it.</param>
    public static void Fill(Vector2[][] cells, bool[][] known, int[] layout, float axis)
    {
        int columns = cells.Length;
        if (columns < 2) return;  // A lone column has neighbours in neither direction: there is nothing to rotate towards.

        // For example, 8 columns give a step of π/4.
        float step = MathF.Tau / columns;  // Column order is turn order, so a column's phase follows its index.
        int row = 0;
        for (int s = 0; s < layout.Length; s++)
        {
            // Fill never sets known, so every prediction comes only from columns the fit wrote,
            // never from ones filled earlier.
            for (int c = 0; c < columns; c++)
                if (!known[c][s])
                    FillStroke(cells, known, s, c, row, layout[s], step, axis);
            row += layout[s];
        }
    }

    private static void FillStroke(Vector2[][] cells, bool[][] known, int stroke, int cell, int at,
        int count, float step, float axis)
    {
        var down = Nearest(known, stroke, cell, -1);
        var up = Nearest(known, stroke, cell, +1);
        if (down.First < 0 && up.First < 0) return;  // No column shows this stroke: there is no outline to borrow.

        // A hidden column leans on whichever neighbour is closer, or on both equally when they tie.
        bool byDown = down.First >= 0 && (up.First < 0 || down.Distance <= up.Distance);
        // On a tie both flags are true and the sample is the mean of the two predictions.
        bool byUp = up.First >= 0 && (down.First < 0 || up.Distance <= down.Distance);

        var outline = cells[cell];

        // sides is at least 1 here, because a neighbour exists and the flags cover whichever one
        // it is.
        for (int i = at; i < at + count; i++)
        {
            var sum = Vector2.Zero;
            int sides = 0;
            if (byDown)
            {
                sum += Predict(cells, down, i, -step, axis);
                sides++;
            }
            if (byUp)
            {
                sum += Predict(cells, up, i, +step, axis);
                sides++;
            }
            outline[i] = sum / sides;
        }
    }

    /// <summary>
    /// The nearest column that has this stroke, and the nearest after it. Two, not one: the second is what
    /// turns extrapolating past a facing column into rotating about the axis.
    /// </summary>
    private static Side Nearest(bool[][] known, int stroke, int cell, int direction)
    {
        int columns = known.Length;
        int near = -1, nearGap = 0;
        // d stops at columns − 1, so the search never returns the cell itself. Distances are
        // unsigned; Predict adds the sign through step.
        for (int d = 1; d < columns; d++)
        {
            int c = ((cell + direction * d) % columns + columns) % columns;  // Normalize: the turn's columns wrap, C# % does not.
            if (!known[c][stroke]) continue;
            if (near < 0) (near, nearGap) = (c, d);
            else return new Side(near, c, nearGap, d);
        }
        // Only one known column in this direction: Second is −1 and Gap is 0.
        return new Side(near, -1, nearGap, 0);
    }

    /// <summary>
    /// Where one side supposes sample <paramref name="i"/> is, turned about the axis by the gap
    /// between the two known columns so that the result faces the same way the column being filled does.
    /// </summary>
    /// <remarks>
    /// <para><b>Only x is touched.</b> A turn is about the vertical, so a shape's height is the same on every
    /// column.</para>
    /// <para>
    /// About the axis, not about the point itself: positions are measured from the axis so that rotating
    /// by zero returns the point unchanged. When the second column is missing, too far from the first,
    /// or the axis is unknown, the nearest column's sample is used as it is.
    /// </para>
    /// </remarks>
    private static Vector2 Predict(Vector2[][] cells, Side side, int i, float step, float axis)
    {
        var sample = cells[side.First][i];
        // Falls back when the second column lies more than a quarter of the columns beyond the
        // first. With 8 columns, a difference of 2 still rotates, but 3 does not (12 > 8).
        if (side.Second < 0 || (side.Gap - side.Distance) * 4 > cells.Length || !float.IsFinite(axis)) return sample;

        // The sign comes from the caller: down passes −step.
        float near = side.Distance * step;             // Signed: negative backwards, turning the other way.
        float far = side.Gap * step;

        // Cramer's rule on the two visible columns.
        float det = MathF.Sin(far - near);
        // det is near zero when the two columns sit at the same phase or half a turn apart.
        if (MathF.Abs(det) < MinDet) return sample;

        float lo = sample.X - axis;
        float hi = cells[side.Second][i].X - axis;
        float x = (lo * MathF.Sin(far) - hi * MathF.Sin(near)) / det;

        // Height comes from the nearest known column.
        return new Vector2(axis + x, sample.Y);
    }

    /// <summary>
    /// The two known columns on one side of a hidden one, for one stroke, and how far away each was.
    /// </summary>
    private readonly record struct Side(int First, int Second, int Distance, int Gap);
}
