namespace AppAnimation2d.Core;

using System.Numerics;
using System.Runtime.CompilerServices;

/// <summary>
/// Turns a dashed stroke into ordinary ones, for the places where geometry is all that can be
/// traded in. The path is walked through the Dash/Gap cycle, and every drawn stretch becomes a
/// plain stroke of its own.
/// </summary>
public static class StrokeDash
{
    /// <summary>What one dashed stroke comes to. <see cref="FillOnly"/> is the stroke with its dash
    /// cleared while keeping <c>Fill</c>: it draws the body of a dashed fill, which really is
    /// continuous. Null when there is no such body.</summary>
    public sealed record Parts(StrokeSnapshot? FillOnly, StrokeSnapshot[] Pieces);

    /// <summary>
    /// Only checked between dense segments, so one long segment with a short cycle can push the
    /// count a little past this cap.
    /// </summary>
    private const int MaxPieces = 4096;

    /// <summary>
    /// An entry lives as long as its snapshot; nothing here evicts it.
    /// </summary>
    private static readonly ConditionalWeakTable<StrokeSnapshot, Parts> Cache = new();

    /// <summary>Cached for whole strokes.</summary>
    public static Parts For(StrokeSnapshot stroke)
        => stroke.Points.IsWhole ? Cache.GetValue(stroke, Build) : Build(stroke);

    public static Parts Build(StrokeSnapshot stroke)
    {
        StrokeStyle style = stroke.Style;

        // What the forms share: nothing dashed, and nothing closed either, since a loop was broken
        // into segments and closing a segment back on itself would draw a line where the loop is.
        StrokeSnapshot plain = stroke with
        {
            Style = style with { Dash = 0, Gap = 0 },
            Fill = false,
            Closed = false,
        };

        StrokeSnapshot? fillOnly = stroke.Fill
            ? stroke with { Style = style with { Dash = 0, Gap = 0 }, Outline = false }
            : null;

        // For a closed stroke the first point is repeated so the closing edge is dashed too; a
        // stroke of one or two points gets no closing edge.
        List<StrokePoint> dense = new(PathEdit.Dense(stroke));
        if (stroke.Closed && dense.Count > 2)
            dense.Add(dense[0]);

        List<StrokeSnapshot> pieces = [];
        List<StrokePoint> piece = [];
        bool drawing = true;
        // The cycle always begins on a full dash at the first point.
        float left = style.Dash;
        if (dense.Count > 0)
            piece.Add(dense[0]);

        for (int i = 1; i < dense.Count && pieces.Count < MaxPieces; i++)
            Walk(dense[i - 1], dense[i], style, piece, pieces, plain, ref drawing, ref left);

        // A dash still open when the path runs out is kept; a lone point draws nothing and is
        // dropped.
        if (drawing && piece.Count > 1)
            pieces.Add(plain with { Points = piece.ToArray() });

        return new Parts(fillOnly, [.. pieces]);
    }

    /// <summary>Runs the cycle along one dense segment, emitting each drawn part and parking the
    /// cycle where the segment ended, so the next segment carries on from there.</summary>
    private static void Walk(StrokePoint a, StrokePoint b, StrokeStyle style, List<StrokePoint> piece,
        List<StrokeSnapshot> pieces, StrokeSnapshot plain, ref bool drawing, ref float left)
    {
        float length = Vector2.Distance(new(a.X, a.Y), new(b.X, b.Y));
        float walked = 0;
        // Each pass moves to the next Dash/Gap boundary inside this segment; whatever is left over
        // carries into the next segment.
        while (length - walked > left)
        {
            walked += left;
            // The zero-length guard stops a division by zero when two dense points coincide.
            StrokePoint at = Lerp(a, b, length <= 0 ? 1 : walked / length);
            if (drawing)
            {
                piece.Add(at);
                if (piece.Count > 1)
                    pieces.Add(plain with { Points = piece.ToArray() });
            }

            // The boundary point begins the next stretch, so the next dash starts exactly where
            // the gap ended.
            piece.Clear();
            piece.Add(at);
            drawing = !drawing;
            left = drawing ? style.Dash : style.Gap;
        }

        // Counts down what remains of the current dash or gap by the part of the segment past the
        // last boundary.
        left -= length - walked;
        if (drawing)
            piece.Add(b);
    }

    /// <summary>Linear in screen space, pressure included.</summary>
    private static StrokePoint Lerp(StrokePoint a, StrokePoint b, float t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
            a.Pressure + (b.Pressure - a.Pressure) * t, false, null);
}
