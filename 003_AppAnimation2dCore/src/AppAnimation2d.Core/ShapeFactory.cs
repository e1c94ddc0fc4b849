namespace AppAnimation2d.Core;

/// <summary>
/// Builds anchor lists for the shape tools from a drag in document space, or from a point and a
/// number of sides for the polygon and star tools.
/// </summary>
/// <remarks>
/// A drag gives a bounding box; square or fromCenter reshape that box.
/// </remarks>
public static class ShapeFactory
{
    /// <summary>Side counts the polygon and star tools can reach.</summary>
    public const int MinSides = 3;
    public const int MaxSides = 15;

    /// <summary>Anchor count the ellipse is sampled at.</summary>
    public const int EllipseAnchors = 8;

    /// <summary>Whether a tool is one of the shape tools.</summary>
    public static bool IsShape(ToolKind tool)
    {
        // Relies on ToolKind order: every shape tool lies between LineTool and ArcTool. Reordering
        // the enum changes which tools count.
        return tool is >= ToolKind.LineTool and <= ToolKind.ArcTool;
    }

    /// <summary>Whether a shape tool commits on a drag.</summary>
    public static bool IsDragShape(ToolKind tool)
    {
        // The same order makes the drag shapes the run ending at StarTool. Shape tools after
        // StarTool up to ArcTool do not commit on a drag.
        return tool is >= ToolKind.LineTool and <= ToolKind.StarTool;
    }

    /// <summary>
    /// Pins the drag end to 45 degree increments when shift is held. The length is preserved, so
    /// the shape keeps its size and simply rotates onto the nearest snap angle.
    /// </summary>
    public static (float X, float Y) SnapDirection(float ax, float ay, float bx, float by)
    {
        float dx = bx - ax;
        float dy = by - ay;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        // A drag this short has no usable direction, so the end point is returned unchanged.
        if (length < 0.0001f)
        {
            return (bx, by);
        }

        const float step = MathF.PI / 4;
        // Rounds to the nearest multiple of 45 degrees: 30 degrees gives 30/45 = 0.67, which
        // rounds to 1 and snaps to 45. Exact halfway angles round to the even multiple.
        float snapped = MathF.Round(MathF.Atan2(dy, dx) / step) * step;
        return (ax + length * MathF.Cos(snapped), ay + length * MathF.Sin(snapped));
    }

    /// <summary>
    /// The drag's bounding box, squared to a shared edge and centred on the drag start when
    /// square and fromCenter ask for it.
    /// </summary>
    public static Box MakeBox(float ax, float ay, float bx, float by, bool square, bool fromCenter)
    {
        float dx = bx - ax;
        float dy = by - ay;
        if (square)
        {
            // Takes the longer side and keeps each sign, so the square grows toward the drag: a
            // drag of (10, -3) becomes (10, -10).
            float edge = MathF.Max(MathF.Abs(dx), MathF.Abs(dy));
            dx = (dx < 0 ? -1 : 1) * edge;
            dy = (dy < 0 ? -1 : 1) * edge;
        }

        if (!fromCenter)
        {
            return new Box(
                Left: MathF.Min(ax, ax + dx),
                Top: MathF.Min(ay, ay + dy),
                Right: MathF.Max(ax, ax + dx),
                Bottom: MathF.Max(ay, ay + dy));
        }

        // The drag start is the centre, so the box is twice the drag extent: a drag of (10, 4)
        // from (0, 0) gives the box from (-10, -4) to (10, 4).
        return new Box(
            Left: ax - MathF.Abs(dx),
            Top: ay - MathF.Abs(dy),
            Right: ax + MathF.Abs(dx),
            Bottom: ay + MathF.Abs(dy));
    }

    /// <summary>Two anchors joining the drag endpoints, moved onto 45 degree increments if snap asks.</summary>
    public static StrokePoint[] Line(float ax, float ay, float bx, float by, bool snap)
    {
        (float x, float y) = snap ? SnapDirection(ax, ay, bx, by) : (bx, by);
        return [P(ax, ay), P(x, y)];
    }

    /// <summary>Four corner anchors, at the box edges.</summary>
    public static StrokePoint[] Rectangle(Box box)
    {
        return
        [
            P(box.Left, box.Top),
            P(box.Right, box.Top),
            P(box.Right, box.Bottom),
            P(box.Left, box.Bottom),
        ];
    }

    /// <summary>
    /// Eight anchors sampled around the ellipse.
    /// </summary>
    public static StrokePoint[] Ellipse(Box box)
    {
        float radiusX = box.Width / 2;
        float radiusY = box.Height / 2;
        StrokePoint[] points = new StrokePoint[EllipseAnchors];
        for (int index = 0; index < EllipseAnchors; index++)
        {
            // Index 0 is the rightmost point at (Right, CenterY). With Y growing down, the samples
            // run clockwise on screen.
            float angle = MathF.Tau * index / EllipseAnchors;
            points[index] = new StrokePoint(
                box.CenterX + radiusX * MathF.Cos(angle),
                box.CenterY + radiusY * MathF.Sin(angle),
                1f,
                true);
        }

        return points;
    }

    /// <summary>Three corner anchors, apex at the middle of the top box edge.</summary>
    public static StrokePoint[] Triangle(Box box)
    {
        return [P(box.CenterX, box.Top), P(box.Right, box.Bottom), P(box.Left, box.Bottom)];
    }

    /// <summary>
    /// Rotation, in radians, that turns the local up onto the direction (dx, dy).
    /// </summary>
    /// <remarks>
    /// In screen space Y grows downward, so "up" is (0, -1); the angle whose cosine is 0 and
    /// sine is -1 is Atan2(-1, 0) = -pi/2. Subtracting that from Atan2(dy, dx) gives
    /// Atan2(dy, dx) + pi/2.
    /// </remarks>
    public static float RotationToward(float dx, float dy)
    {
        return MathF.Atan2(dy, dx) + MathF.PI / 2;
    }

    /// <summary>
    /// Evenly spaced corners of a regular polygon. <paramref name="sides"/> is clamped to the
    /// supported range; rotation turns the whole figure around its centre, in radians.
    /// </summary>
    public static StrokePoint[] Polygon(float cx, float cy, float radius, int sides, float rotation = 0)
    {
        // Out-of-range counts are clamped instead of rejected: 2 sides gives a triangle and 20
        // gives 15.
        sides = System.Math.Clamp(sides, MinSides, MaxSides);
        float step = MathF.Tau / sides;
        // Straight down (pi/2, since Y grows down) plus half a step puts a flat edge along the
        // bottom. Four sides give corners at 135, 225, 315 and 45 degrees, an axis-aligned square.
        // Three sides put the apex at the top.
        float start = MathF.PI / 2 + step / 2 + rotation;
        StrokePoint[] points = new StrokePoint[sides];
        for (int index = 0; index < sides; index++)
        {
            float angle = start + index * step;
            points[index] = P(cx + radius * MathF.Cos(angle), cy + radius * MathF.Sin(angle));
        }

        return points;
    }

    /// <summary>
    /// A star with <paramref name="tips"/> outer points alternating with as many inner points at
    /// <paramref name="innerRatio"/> of the radius. Rotation is as for <see cref="Polygon"/>.
    /// </summary>
    public static StrokePoint[] Star(float cx, float cy, float radius, int tips, float rotation = 0,
        float innerRatio = 0.45f)
    {
        tips = System.Math.Clamp(tips, MinSides, MaxSides);
        StrokePoint[] points = new StrokePoint[tips * 2];
        float step = MathF.PI / tips;
        for (int index = 0; index < tips * 2; index++)
        {
            // Even indices are the tips and odd ones the inner points, so the output always
            // alternates and has 2 * tips entries.
            float r = index % 2 == 0 ? radius : radius * innerRatio;
            // The first tip points straight up (-pi/2 with Y down). Each index advances half the
            // tip spacing, 36 degrees for five tips.
            float angle = -MathF.PI / 2 + rotation + index * step;
            points[index] = P(cx + r * MathF.Cos(angle), cy + r * MathF.Sin(angle));
        }

        return points;
    }

    /// <summary>
    /// Anchors for an open arc from <c>(sx, sy)</c> to <c>(ex, ey)</c> that passes through
    /// <c>(tx, ty)</c>.
    /// </summary>
    /// <remarks>
    /// Only one circle passes through three points. The sweep from start to end runs in the
    /// direction that passes the third point, and the arc is flattened into at most nine steps.
    /// Collinear points have no arc and are left as the plain chord.
    /// </remarks>
    public static StrokePoint[] Arc(float sx, float sy, float ex, float ey, float tx, float ty)
    {
        // Proportional to the signed area of the triangle formed by the three points, so it
        // vanishes when they are collinear. The threshold is absolute, in squared document units.
        float denom = 2 * (sx * (ey - ty) + ex * (ty - sy) + tx * (sy - ey));
        if (MathF.Abs(denom) < 0.001f)
        {
            return [P(sx, sy), P(ex, ey)];
        }

        float s = sx * sx + sy * sy;
        float e = ex * ex + ey * ey;
        float t = tx * tx + ty * ty;
        // Circumcentre of the three points, the centre of the only circle through them.
        float cx = (s * (ey - ty) + e * (ty - sy) + t * (sy - ey)) / denom;
        float cy = (s * (tx - ex) + e * (sx - tx) + t * (ex - sx)) / denom;
        float radius = MathF.Sqrt((sx - cx) * (sx - cx) + (sy - cy) * (sy - cy));

        float startAngle = MathF.Atan2(sy - cy, sx - cx);
        float endSweep = Normalize(MathF.Atan2(ey - cy, ex - cx) - startAngle);
        float middleSweep = Normalize(MathF.Atan2(ty - cy, tx - cx) - startAngle);
        // If the third point lies past the end when sweeping the positive way, the arc goes the
        // other way round. An end at 90 and a third point at 200 degrees give a sweep of -270.
        if (middleSweep > endSweep)
        {
            endSweep -= MathF.Tau;
        }

        // One segment per 45 degrees of sweep with at least two: 90 degrees gives 2 segments, and
        // 270 gives 6 segments and 7 points.
        int segments = System.Math.Clamp((int)MathF.Ceiling(MathF.Abs(endSweep) / (MathF.PI / 4)),
            2, 9);
        StrokePoint[] points = new StrokePoint[segments + 1];
        for (int index = 0; index <= segments; index++)
        {
            float angle = startAngle + endSweep * index / segments;
            points[index] = new StrokePoint(cx + radius * MathF.Cos(angle), cy + radius * MathF.Sin(angle), 1f, true);
        }

        return points;
    }

    /// <summary>Folds an angle into [0, 2*pi) so half circles pick the side the third point is on.</summary>
    private static float Normalize(float angle)
    {
        // C# % keeps the sign of the dividend, so negative remainders need Tau added to land in
        // [0, 2*pi).
        angle %= MathF.Tau;
        return angle < 0 ? angle + MathF.Tau : angle;
    }

    private static StrokePoint P(float x, float y)
    {
        return new StrokePoint(x, y);
    }
}

/// <summary>Bounding box in document space, edges defining a shape's extent during a drag.</summary>
/// <param name="Left">Minimum x.</param>
/// <param name="Top">Minimum y.</param>
/// <param name="Right">Maximum x.</param>
/// <param name="Bottom">Maximum y.</param>
public readonly record struct Box(float Left, float Top, float Right, float Bottom)
{
    /// <summary>Horizontal centre.</summary>
    public float CenterX => (Left + Right) / 2;

    /// <summary>Vertical centre.</summary>
    public float CenterY => (Top + Bottom) / 2;

    /// <summary>Horizontal extent.</summary>
    public float Width => Right - Left;

    /// <summary>Vertical extent.</summary>
    public float Height => Bottom - Top;
}
