using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>The nearest point on an existing stroke and its distance. Distance is +infinity and X/Y are the query point when the frame holds nothing to snap to.</summary>
public readonly record struct SnapHit(bool Snapped, float X, float Y, float Distance);

/// <summary>
/// Magnetic alignment of a drawn line's end points onto strokes already on the page, so lines
/// meet instead of ending beside each other.
/// </summary>
public static partial class StrokeSnap
{
    /// <summary>
    /// Squared segment lengths below this count as a single point (t = 0), so a zero-length segment
    /// never divides by a near-zero length.
    /// </summary>
    private const float DegenerateLengthSq = 1e-12f;

    /// <summary>The closest point to (x, y) over every non-eraser stroke in the frame, and whether it lies closer than <paramref name="tolerance"/>.</summary>
    /// <remarks>
    /// Never binary-searches the flattening: closeness is not monotonic along a curve, so any reduced subset can miss the true nearest point by a whole span and snapping would stop being pixel-exact at random spots.
    /// </remarks>
    public static SnapHit Nearest(IReadOnlyList<Stroke> existing, float x, float y, float tolerance)
    {
        // Starts at +infinity so the first candidate always wins; with nothing to scan, the
        // distance stays infinite and never passes the strict tolerance test.
        var bestSq = float.PositiveInfinity;
        var bestX = x;
        var bestY = y;
        for (var i = 0; i < existing.Count; i++)
        { 
            var stroke = existing[i];
            
            if (stroke.IsEraser) continue;
            
            var shot  = stroke.Snapshot();
            var curve = StrokeCurve.IsCurved(shot);
            // Curved strokes are scanned on their flattened polyline, straight ones on their raw
            // points.
            ReadOnlySpan<StrokePoint> points = curve
                ? StrokeCurve.Flatten(shot)
                : shot.Points.AsSpan();

            Scan(points, stroke.Closed, x, y, ref bestSq, ref bestX, ref bestY);
        }

        var distance = MathF.Sqrt(bestSq);
        // The test is strict, so a tolerance of zero never snaps.
        return new SnapHit(distance < tolerance, bestX, bestY, distance);
    }
    
    /// <summary>
    /// A copy of the points with its two end points moved onto the nearest strokes in range, and whether any moved; an empty line or frame, or untouched ends, leave the points unchanged and false.
    /// </summary>
    public static bool TrySnap(ReadOnlySpan<StrokePoint> points, IReadOnlyList<Stroke> existing,
                               float tolerance, out StrokePoint[] snapped)
    {
        // The copy is made before the early return, so snapped holds the points even when nothing
        // moves.
        snapped = points.ToArray();
        if (points.Length == 0 || existing.Count == 0)
            return false;

        var last     = points.Length - 1;
        var movedStart = TryMove(snapped, 0, existing, tolerance);
        // A one-point line has start and end at the same index, so it is only moved once. The end
        // is searched against the existing strokes only, never against this line's moved start.
        var movedEnd   = last > 0 && TryMove(snapped, last, existing, tolerance);
        return movedStart || movedEnd;
    }

    private static bool TryMove(StrokePoint[] points, int index, IReadOnlyList<Stroke> existing, float tolerance)
    {
        var hit = Nearest(existing, points[index].X, points[index].Y, tolerance);
        if (!hit.Snapped)
            return false;
        
        var moved = points[  index];
        moved.X = hit.X;
        moved.Y = hit.Y;
        points[index] = moved;
        return true;
    }

    /// <summary>Walks every segment of the points (and the closing one of a closed stroke) and keeps the nearest point found; a lone point is its own segment.</summary>
    private static void Scan(ReadOnlySpan<StrokePoint> points, bool closed, float x, float y,
                             ref float bestSq, ref float bestX, ref float bestY)
    {
        if (points.Length == 0) return;
        if (points.Length == 1)
        {
            Consider(points[0].X, points[0].Y, points[0].X, points[0].Y, x, y, ref bestSq, ref bestX, ref bestY);
            return;
        }
        for (var i = 1; i < points.Length; i++)
            Consider(points[i - 1].X, points[i - 1].Y, points[i].X, points[i].Y, x, y, ref bestSq, ref bestX, ref bestY);
        // With exactly two points, the closing segment would repeat the only segment.
        if (closed && points.Length > 2)
            Consider(points[^1].X, points[^1].Y, points[0].X, points[0].Y, x, y, ref bestSq, ref bestX, ref bestY);
    }

    private static void Consider(float ax, float ay, float bx, float by, float x, float y, ref float bestSq, ref float bestX, ref float bestY)
    {
        var dx    = bx - ax;
        var dy    = by - ay;
        var lenSq = dx * dx + dy * dy;
        // Projection parameter clamped to the segment. For example, a segment from (0,0) to (10,0)
        // and a query at (4,3) give t = 40/100 = 0.4, the point (4,0) and sq = 9.
        var t     = lenSq > DegenerateLengthSq
            ? Math.Clamp(((x - ax) * dx + (y - ay) * dy) / lenSq, 0f, 1f)
            : 0f;
        var px = ax + t * dx;
        var py = ay + t * dy;

        var sq = (x - px) * (x - px) + (y - py) * (y - py);
        // Ties keep the earlier stroke and segment.
        if (sq >= bestSq) return;
        bestSq = sq;
        bestX  = px;
        bestY  = py;
    }
}
