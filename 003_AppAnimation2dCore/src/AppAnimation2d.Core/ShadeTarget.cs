namespace AppAnimation2d.Core;

/// <summary>
/// Resolves where the shade bucket's click lands against the artwork under it.
/// </summary>
/// <remarks>
/// The paint under the cursor decides what a colour click repaints and what it reads: the
/// topmost paint stroke whose ink covers the point. Strokes that are not paint are skipped, and
/// an eraser on top means there is nothing to shade.
/// </remarks>
public static class ShadeTarget
{
    /// <summary>Target of a bucket click, and whether there is one.</summary>
    /// <param name="strokes">The artwork, bottom to top.</param>
    /// <param name="x">X in document space.</param>
    /// <param name="y">Y in document space.</param>
    /// <param name="mode">The ink or the paint.</param>
    /// <param name="oneColor">True to target the one colour under the point; false for a shade
    /// without a colour.</param>
    /// <param name="shade">The shade to send; meaningful only when this returns true.</param>
    public static bool TryAt(IReadOnlyList<Stroke> strokes, float x, float y,
        ShadeMode mode, bool oneColor, out StrokeShade shade)
    {
        shade = new StrokeShade(mode, 0, 0);
        if (!TryPaintAt(strokes, x, y, out uint color, out int swatch))
        {
            // With no paint under the point, a shade without a colour still applies, but a
            // one-colour shade has nothing to read and fails.
            return !oneColor;
        }

        if (oneColor)
        {
            shade = new StrokeShade(mode, color, swatch);
        }

        return true;
    }

    /// <summary>Topmost paint covering a point.</summary>
    /// <remarks>A click over eraser answers false: there is nothing there to shade.</remarks>
    public static bool TryPaintAt(IReadOnlyList<Stroke> strokes, float x, float y,
        out uint color, out int swatch)
    {
        color = 0;
        swatch = 0;
        // Walks from the top down, so the first covering paint stroke wins and anything beneath it
        // is ignored.
        for (int index = strokes.Count - 1; index >= 0; index--)
        {
            if (!ArtLayers.IsPaint(strokes[index].Art))
            {
                continue;
            }

            StrokeSnapshot snapshot = strokes[index].Snapshot();
            if (!Covers(snapshot, x, y))
            {
                continue;
            }

            // An eraser covering the point hides every stroke below it, so the search stops here
            // instead of looking further down.
            if (snapshot.IsEraser)
            {
                return false;
            }

            (color, swatch) = StrokeShade.PaintOf(snapshot);
            return true;
        }

        return false;
    }

    private static bool Covers(StrokeSnapshot s, float x, float y)
    {
        PointSlice points = s.Points;
        // A fill needs at least three points to enclose area. Smaller strokes are tested only
        // against their line.
        if (s.Fill && points.Length >= 3 && FillGeometry.Inside(points, x, y))
        {
            return true;
        }

        // Half the line width plus half a unit of slack: a size 4 stroke is hit within 2.5.
        float reach = s.Size / 2 + 0.5f;
        for (int index = 0; index < points.Length; index++)
        {
            // No closing segment is tested; the last point pairs with itself.
            int next = index + 1 < points.Length ? index + 1 : index;
            if (SegmentDistance(points[index], points[next], x, y) <= reach)
            {
                return true;
            }
        }

        return false;
    }

    private static float SegmentDistance(StrokePoint a, StrokePoint b, float x, float y)
    {
        float dx = b.X - a.X;
        float dy = b.Y - a.Y;
        float lengthSquared = dx * dx + dy * dy;
        // A zero-length segment keeps t at 0, so the distance is measured to point a.
        float t = lengthSquared > 0
            ? System.Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / lengthSquared, 0f, 1f)
            : 0;
        float cx = a.X + dx * t - x;
        float cy = a.Y + dy * t - y;
        return MathF.Sqrt(cx * cx + cy * cy);
    }
}
