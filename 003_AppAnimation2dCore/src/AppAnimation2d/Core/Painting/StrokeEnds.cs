namespace AppAnimation2d.Core;

using System.Numerics;

/// <summary>
/// Tidies the ends of a freehand stroke.
///
/// Three passes, in order:
/// <list type="number">
/// <item>When the pen presses at least <see cref="PressureJump"/> harder within the first 1.5x[size]
///   of the path, the points before that take its pressure (<see cref="FixStartPressure"/>).</item>
/// <item>Points packed inside half[size] of either end point are dropped (<see cref="DropCluster"/>).</item>
/// <item>Where an end folds back on itself, the part up to the sharpest fold near that end is cut
///   (<see cref="TrimHook"/>).</item>
/// </list>
/// </summary>
public static class StrokeEnds
{
    /// <summary>
    /// How much harder the pen has to press than the first point to count as a fresh touch.
    /// A stroke whose pressure does not change passes through unchanged.
    /// </summary>
    public const float PressureJump = 0.2f;

    /// <summary>
    /// Cosine below which an end counts as folding back: 1 runs straight on, -1 doubles back.
    /// </summary>
    private const float HookTurn = -0.17f;

    public static StrokePoint[] Clean(ReadOnlySpan<StrokePoint> input, float size)
    {
        List<StrokePoint> points = new(input.Length);
        foreach (StrokePoint p in input)
            points.Add(p);
        // Fewer than three points come back as they are, with no pass run.
        if (points.Count < 3)
            return points.ToArray();
        // The window is never under 8. Size 4 gives 8, size 10 gives 15.
        FixStartPressure(points, MathF.Max(size * 1.5f, 8));

        // Size 10 gives a reach of 5. A path shorter than twice the reach (10) skips both the
        // cluster and hook passes.
        float reach = MathF.Max(size * 0.5f, 1.5f);
        if (FillGeometry.PathLength(input) < reach * 2f) return points.ToArray();
        DropCluster(points, reach, false);
        DropCluster(points, reach, true);

        float hook = MathF.Max(size * 1.5f, 6);
        // Hooks are only trimmed on strokes at least three hook lengths long. Size 10 gives a hook
        // of 15, so the stroke needs 45.
        if (Length(points) >= hook * 3)
        {
            TrimHook(points, hook, true);
            TrimHook(points, hook, false);
        }

        return points.ToArray();
    }

    /// <summary>Gives the points before the first real press its pressure, if it comes within
    /// <paramref name="window"/> of the start and is at least <see cref="PressureJump"/> harder.</summary>
    private static void FixStartPressure(List<StrokePoint> points, float window)
    {
        float start = points[0].Pressure;
        float walked = 0;
        for (int i = 1; i < points.Count; i++)
        {
            walked += Distance(points[i - 1], points[i]);
            if (walked > window)
                return;

            StrokePoint p = points[i];
            // Changes under 0.02 are treated as noise, and the scan goes on.
            if (MathF.Abs(p.Pressure - start) < 0.02f)
                continue;
            // The first real change decides. If it is a drop or smaller than the jump, nothing is
            // changed.
            if (p.Pressure - start < PressureJump)
                return;

            for (int j = 0; j < i; j++)
                points[j] = points[j] with { Pressure = points[i].Pressure };
            return;
        }
    }

    private static void DropCluster(List<StrokePoint> points, float reach, bool atEnd)
    {
        StrokePoint anchor = atEnd ? points[points.Count - 1] : points[0];
        // Never drops below two points, and the anchor itself is never removed.
        while (points.Count > 2)
        {
            int i = atEnd ? points.Count - 2 : 1;
            if (Distance(points[i], anchor) >= reach)
                break;
            points.RemoveAt(i);
        }
    }

    /// <summary>
    /// Cuts an end up to where the stroke folds back on itself, looking no further than <paramref name="hook"/> along the path.
    /// </summary>
    private static void TrimHook(List<StrokePoint> points, float hook, bool atEnd)
    {
        // Reversing lets HookStart handle both ends by looking only at the start.
        if (atEnd)
            points.Reverse();

        int keep = HookStart(points, hook);
        if (keep > 0)
            points.RemoveRange(0, keep);

        if (atEnd)
            points.Reverse();
    }

    /// <summary>The index that becomes the stroke's first point after the hook at this end is cut. 0 keeps everything.</summary>
    private static int HookStart(List<StrokePoint> points, float hook)
    {
        Vector2 anchor = At(points[0]);
        int keep = 0;
        // Only folds sharper than HookTurn count. Among them the sharpest wins, and a tie keeps
        // the earlier one.
        float score = HookTurn;
        float walked = 0;
        for (int h = 1; h < points.Count - 1; h++)
        {
            walked += Distance(points[h - 1], points[h]);
            if (walked > hook)
                break;

            Vector2 p = At(points[h]);
            // The direction away from p is measured over a full hook length ahead. If the rest of
            // the path is shorter, no later point can qualify either.
            int away = Ahead(points, h, hook);
            if (away < 0)
                break;

            // Compares the direction back to the start with the direction back from further on.
            // Straight on gives 1, doubling back gives -1.
            float against = Vector2.Dot(Unit(anchor - p), Unit(p - At(points[away])));
            if (against >= score)
                continue;

            score = against;
            keep = h;
        }

        return keep;
    }

    /// <summary>First index at least <paramref name="span"/> past <paramref name="h"/>, or -1.</summary>
    private static int Ahead(List<StrokePoint> points, int h, float span)
    {
        float walked = 0;
        for (int i = h + 1; i < points.Count; i++)
        {
            walked += Distance(points[i - 1], points[i]);
            if (walked >= span)
                return i;
        }
        return -1;
    }

    private static float Length(List<StrokePoint> points)
    {
        float sum = 0;
        for (int i = 1; i < points.Count; i++)
            sum += Distance(points[i - 1], points[i]);
        return sum;
    }

    private static Vector2 At(StrokePoint p) => new(p.X, p.Y);
    private static float Distance(StrokePoint a, StrokePoint b) => Vector2.Distance(At(a), At(b));

    /// <summary>
    /// Near-coincident points give a zero vector, so the dot product is 0 rather than NaN.
    /// </summary>
    private static Vector2 Unit(Vector2 v)
        => v.LengthSquared() < 1e-12f ? Vector2.Zero : Vector2.Normalize(v);
}
