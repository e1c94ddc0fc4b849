using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Builds a smooth path through a polyline — the vertices of a shape, or the
/// points of a new stroke — with tangent handles read off the polygon itself:
/// each point's handles run parallel to the line joining its two neighbours,
/// a third of the distance to each, so the curve goes through every vertex
/// without kinks.
/// </summary>
/// <remarks>
/// The ends of an open path, points pinned as corners and polylines of fewer than
/// three points keep corner anchors without handles. Points whose two segments meet
/// at an angle sharper than <see cref="TightTurn"/> get proportionally shorter
/// handles, so sharp spikes don't overshoot.
/// </remarks>
public static class CurvaturePath
{
    // Angle between a point's two segments below which its handles start to shrink.
    private const float TightTurn = 0.5f * MathF.PI / 3f; // 30 degrees

    /// <param name="points">The points, in order — shape vertices or stroke samples.</param>
    /// <param name="corners">`True` where the user has pinned a corner; those points
    /// get no handles.</param>
    /// <param name="closed">`True` for a shape, where the polyline closes in a loop.</param>
    public static StrokePoint[] Build(
        IReadOnlyList<Vector2> points, IReadOnlyList<bool> corners, bool closed)
    {
        var count = points.Count;
        var path = new StrokePoint[count];
        for (var i = 0; i < count; i++)
        {
            var p = points[i];
            bool endpoint = !closed && (i == 0 || i == count - 1);
            // A corners list shorter than points leaves the extra points unpinned. With fewer than
            // three points there is no neighbour pair to take a direction from.
            if (count < 3 || endpoint || (i < corners.Count && corners[i]))
            {
                path[i] = new StrokePoint(p.X, p.Y, 1f, false,
                    new AnchorHandles(0f, 0f, 0f, 0f, HandleMode.Free));
                continue;
            }
            // The +count wraps i = 0 to the last point of a loop. In an open path, i = 0 and
            // count-1 never get here because they are endpoints.
            var prev = points[(i - 1 + count) % count];
            var next = points[(i + 1) % count];
            path[i] = new StrokePoint(p.X, p.Y, 1f, true, Handles(prev, p, next));
        }
        return path;
    }

    // Tangent handles of Pi between P(i-1) and P(i+1): both run along the line from
    // P(i-1) to P(i+1), in opposite directions, so the curve doesn't kink at Pi; each
    // is a third of the distance to its neighbour.
    //
    // When the two segments meet at a sharp angle the handles are scaled down by
    // that angle, so a spike stays a spike instead of looping past its neighbours.
    private static AnchorHandles Handles(Vector2 prev, Vector2 p, Vector2 next)
    {
        var through = next - prev;
        // Both neighbours fall on the same spot, so there is no line to align the handles with,
        // and the handles stay at zero.
        if (through.LengthSquared() < 1e-9f)
            return new AnchorHandles(0f, 0f, 0f, 0f, HandleMode.Free);

        var direction = Vector2.Normalize(through);
        var back = prev - p;
        var forward = next - p;

        // The angle at p between its two segments: π on a straight line, near 0 at a spike. The
        // clamp keeps Acos inside its domain despite rounding. A zero-length side gives dot 0,
        // which means π/2 and full handles.
        var turn = MathF.Acos(Math.Clamp(Vector2.Dot(Unit(back), Unit(forward)), -1f, 1f));
        // Sharper than TightTurn → shorter handles in proportion to the angle;
        // from TightTurn on, the full third of each neighbour's distance.
        var relief = turn < TightTurn ? turn / TightTurn : 1f;

        // Each handle uses its own side's length, so uneven spacing gives unequal but collinear
        // handles. With back 6 and forward 3 the lengths are 2 and 1. At a 15° turn the relief is
        // 0.5, so they become 1 and 0.5.
        var inLength = back.Length() / 3f * relief;
        var outLength = forward.Length() / 3f * relief;
        // In and out point in opposite directions along the same line, which is what keeps the
        // curve from kinking at p.
        var inHandle = -direction * inLength;
        var outHandle = direction * outLength;
        return new AnchorHandles(inHandle.X, inHandle.Y, outHandle.X, outHandle.Y, HandleMode.Smooth);
    }

    private static Vector2 Unit(Vector2 v)
        => v.LengthSquared() < 1e-12f ? Vector2.Zero : Vector2.Normalize(v);
}
