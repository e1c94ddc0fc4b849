using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// One row of one machine's views, and the angle each of its figures is drawn from.
/// </summary>
public sealed record ViewRow(
    IReadOnlyList<SheetFigure> Figures,
    IReadOnlyList<ViewKind>    Views,
    bool                       FrontOnLeft)
{
    public int Count => Figures.Count;

    /// <summary>
    /// The same views with the other end of the row first.
    /// </summary>
    public ViewRow Flipped()
        => this with { Views = Views.Reverse().ToList(), FrontOnLeft = !FrontOnLeft };
}

/// <summary>
/// Finding the rows of views on a figure sheet.
/// </summary>
public static class ViewRows
{
    /// <summary>
    /// Figures whose centres sit within this share of the taller figure's height
    /// of one another are one row.
    /// </summary>
    private const float RowTolerance = 0.25f;

    /// <summary>
    /// Figures shorter than this share of the taller one are not in its row.
    /// </summary>
    private const float MinHeightRatio = 0.6f;

    /// <summary>
    /// A part smaller than this share of the largest is removed from a row.
    /// </summary>
    private const float TinyShare = 0.05f;

    /// <summary>
    /// An end with this many times the shapes of the other end is the front.
    /// </summary>
    private const float PieceRatio = 1.5f;

    /// <summary>
    /// A gap this many times the typical gap of a row breaks it into parts.
    /// </summary>
    private const float GapJump = 3f;

    /// <summary>
    /// The highest-ranked row, or null when there is none.
    /// </summary>
    public static ViewRow Propose(IReadOnlyList<SheetFigure> figures)
        => FindAll(figures).FirstOrDefault();

    /// <summary>
    /// Every row of two or more views on the sheet, rows of three or more first,
    /// then by their figures' area.
    /// </summary>
    public static List<ViewRow> FindAll(IReadOnlyList<SheetFigure> figures)
    {
        var rows = new List<ViewRow>();
        foreach (var group in Groups(figures))
        foreach (var part in SplitByGap(group))
        {
            if (part.Count < 2) continue;

            var frontIsLeft = FrontIsLeft(part[0], part[^1]);

            // Views run from the front, so a row with its front on the right
            // takes them the other way round.
            var views = KindsFor(part.Count);
            if (!frontIsLeft) views.Reverse();

            rows.Add(new ViewRow(part, views, frontIsLeft));
        }

        rows.Sort((a, b) => Rank(b).CompareTo(Rank(a)));
        return rows;
    }

    /// <summary>
    /// Rows of three or more views rank above the rest; among equals the larger
    /// total area ranks higher.
    /// </summary>
    private static (int Count, float Area) Rank(ViewRow row)
        => (row.Count >= 3 ? 1 : 0, Area(row.Figures));

    private static List<List<SheetFigure>> SplitByGap(List<SheetFigure> row)
    {
        row.Sort((a, b) => a.Center.X.CompareTo(b.Center.X));
        var parts = new List<List<SheetFigure>> { new() { row[0] } };
        if (row.Count < 3)
        {
            parts[0].AddRange(row.Skip(1));
            return parts;
        }

        var gaps = new float[row.Count - 1];
        for (var i = 1; i < row.Count; i++)
            gaps[i - 1] = MathF.Max(0f, row[i].Min.X - row[i - 1].Max.X);

        var sorted = (float[])gaps.Clone();
        Array.Sort(sorted);
        var typical = MathF.Max(1f, sorted[sorted.Length / 2]);

        for (var i = 1; i < row.Count; i++)
        {
            if (gaps[i - 1] > typical * GapJump) parts.Add(new List<SheetFigure>());
            parts[^1].Add(row[i]);
        }
        return parts;
    }

    public static List<ViewKind> KindsFor(int count) => count switch
    {
        1 => new() { ViewKind.Front },
        2 => new() { ViewKind.Front, ViewKind.Profile },
        3 => new() { ViewKind.Front, ViewKind.ThreeQuarter, ViewKind.Profile },
        <= 4 => new() { ViewKind.Front, ViewKind.ThreeQuarter, ViewKind.Profile, ViewKind.Back },

        // More views are spread evenly over a half-turn, each taking the
        // nearest of five angles.
        _ => Enumerable.Range(0, count)
                       .Select(i => 180f * i / (count - 1))
                       .Select(d => d < 22.5f ? ViewKind.Front :
                                    d < 67.5f ? ViewKind.ThreeQuarter :
                                    d < 112.5f ? ViewKind.Profile :
                                    d < 157.5f ? ViewKind.ThreeQuarterBack :
                                                 ViewKind.Back)
                       .ToList()
    };

    private static List<List<SheetFigure>> Groups(IReadOnlyList<SheetFigure> figures)
    {
        var used   = new bool[figures.Count];
        var groups = new List<List<SheetFigure>>();

        for (var i = 0; i < figures.Count; i++)
        {
            if (used[i]) continue;
            var set = new List<SheetFigure> { figures[i] };
            used[i] = true;

            for (var j = i + 1; j < figures.Count; j++)
            {
                if (used[j]) continue;
                if (!SameRow(figures[i], figures[j])) continue;
                set.Add(figures[j]);
                used[j] = true;
            }
            DropTiny(set);
            groups.Add(set);
        }
        return groups;
    }

    /// <summary>
    /// Two figures are one row when their centres sit level and they are about
    /// the same height.
    /// </summary>
    private static bool SameRow(SheetFigure a, SheetFigure b)
    {
        var tall = MathF.Max(a.Height, b.Height);
        if (MathF.Min(a.Height, b.Height) / MathF.Max(0.001f, tall) < MinHeightRatio)
            return false;
        return MathF.Abs(a.Center.Y - b.Center.Y) <= tall * RowTolerance;
    }

    private static void DropTiny(List<SheetFigure> row)
    {
        var biggest = 0f;
        foreach (var f in row) biggest = MathF.Max(biggest, f.Area);
        row.RemoveAll(f => f.Area < biggest * TinyShare);
    }

    private static float Area(IReadOnlyList<SheetFigure> row)
    {
        var sum = 0f;
        foreach (var f in row) sum += f.Area;
        return sum;
    }

    /// <summary>
    /// Which of a row's two ends is the front.
    ///
    /// An end with clearly more shapes is the front. Otherwise the more
    /// symmetric end is, and when both are alike the one with at least as many
    /// shapes.
    /// </summary>
    private static bool FrontIsLeft(SheetFigure left, SheetFigure right)
    {
        var lp = left.Items.Count;
        var rp = right.Items.Count;
        if (lp >= rp * PieceRatio) return true;
        if (rp >= lp * PieceRatio) return false;

        var leftAsym  = Asymmetry(left);
        var rightAsym = Asymmetry(right);
        if (MathF.Abs(leftAsym - rightAsym) > 0.02f) return leftAsym < rightAsym;

        return left.Items.Count >= right.Items.Count;
    }

    /// <summary>
    /// How far a figure is from its own mirror image.
    ///
    /// Each shape's centre is mirrored about the figure's centre line and
    /// matched with the nearest centre of a shape with the same fill. The
    /// distances are averaged and scaled by the figure's height.
    /// </summary>
    private static float Asymmetry(SheetFigure figure)
    {
        var n = figure.Items.Count;
        var mids = new Vector2[n];
        for (var i = 0; i < n; i++)
        {
            var (lo, hi) = VectorBounds.Of(figure.Items[i]);
            mids[i] = (lo + hi) / 2f;
        }

        var axis = figure.Center.X;
        var missed = 0f;
        for (var i = 0; i < n; i++)
        {
            var mirrored = new Vector2(2f * axis - mids[i].X, mids[i].Y);

            // Only shapes with the same fill count as a partner.
            var best = float.MaxValue;
            for (var j = 0; j < n; j++)
            {
                if (figure.Items[j].Fill != figure.Items[i].Fill) continue;
                best = MathF.Min(best, Vector2.Distance(mirrored, mids[j]));
            }

            missed += best == float.MaxValue ? figure.Height : best;
        }

        // Zero where the figure would draw the same from either end.
        return missed / MathF.Max(1f, n) / MathF.Max(0.001f, figure.Height);
    }
}
