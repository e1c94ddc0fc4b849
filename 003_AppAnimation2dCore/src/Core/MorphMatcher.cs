using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Pairs the strokes of one frame with those of another.
///
/// Pairs are chosen greedily by nearest bounding-box centre, so a stroke
/// that moved pairs with the stroke now in its place rather than with
/// whichever stroke has the same index. Eraser strokes only pair with
/// eraser strokes, and ink only with ink.
/// </summary>
public static class MorphMatcher
{
    private const int NoMatch = -1;

    /// <summary>
    /// <c>result[i]</c> is the index in <paramref name="to"/> of
    /// <paramref name="from"/>[i]'s partner, or -1 when that stroke has
    /// none.
    /// </summary>
    public static int[] Match(IReadOnlyList<Stroke> from, IReadOnlyList<Stroke> to)
    {
        var result = new int[from.Count];
        Array.Fill(result, NoMatch);

        var centreA = new Vector2[from.Count];
        var centreB = new Vector2[to.Count];
        for (int a = 0; a < from.Count; a++) centreA[a] = Center(from[a]);
        for (int b = 0; b < to.Count; b++) centreB[b] = Center(to[b]);

        var usedFrom = new bool[from.Count];
        var usedTo = new bool[to.Count];

        // At most one pair per stroke on the smaller side.
        int pairs = Math.Min(from.Count, to.Count);
        for (int n = 0; n < pairs; n++)
        {
            int fromIndex = -1;
            int toIndex = -1;
            float best = float.MaxValue;

            // Every round rescans all free pairs, so the cost grows with pairs × from × to.
            for (int f = 0; f < from.Count; f++)
            {
                if (usedFrom[f])
                    continue;
                for (int t = 0; t < to.Count; t++)
                {
                    // Ink never pairs with an eraser stroke, and vice versa.
                    if (usedTo[t] || from[f].IsEraser != to[t].IsEraser)
                        continue;
                    float d = Vector2.DistanceSquared(centreA[f], centreB[t]);
                    // Strict comparison keeps the lowest from index, then the lowest to index, on
                    // ties.
                    if (d >= best)
                        continue;
                    best = d;
                    fromIndex = f;
                    toIndex = t;
                }
            }

            // No pair was found when only strokes of different kinds are left, so the rest stay at
            // -1.
            if (fromIndex == NoMatch)
                break;
            result[fromIndex] = toIndex;
            usedFrom[fromIndex] = true;
            usedTo[toIndex] = true;
        }

        return result;
    }

    // The centre of the stroke's bounding box.
    private static Vector2 Center(Stroke stroke)
    {
        var pts = stroke.Snapshot().Points;
        // An empty stroke is treated as centred at the origin.
        if (pts.Length == 0)
            return Vector2.Zero;

        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        foreach (var p in pts)
        {
            minX = MathF.Min(minX, p.X);
            minY = MathF.Min(minY, p.Y);
            maxX = MathF.Max(maxX, p.X);
            maxY = MathF.Max(maxY, p.Y);
        }

        // Example: x values 0, 0 and 10 give a centre x of 5, not the point average of about 3.3.
        return new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
    }
}
