namespace AppAnimation2d.Core.Raster;

/// <summary>
/// The outer contour of a mask, traced Moore-neighbour. Holes are not traced;
/// only the external boundary is walked.
/// </summary>
public static class MaskContour
{
    // Moore neighbourhood, clockwise from west.
    private static readonly (int dx, int dy)[] Ring =
    [
        (-1, 0), (-1, -1), (0, -1), (1, -1),
        (1, 0), (1, 1), (0, 1), (-1, 1),
    ];

    /// <summary>The outer boundary as an ordered pixel walk starting at the
    /// first mask pixel in raster order. Empty for an all-background mask.</summary>
    public static List<(int x, int y)> TraceOuter(bool[] mask, int w, int h)
    {
        var path = new List<(int x, int y)>();
        // The first set pixel in raster order has nothing set above it or to its left. Its west
        // cell is therefore background or off-grid, so the sweep can start from there.
        var start = Array.IndexOf(mask, true);
        if (start < 0)
            return path;

        // Row-major layout: index 23 with w 10 is (3, 2).
        var startX = start % w;
        var startY = start / w;
        var cx = startX;
        var cy = startY;

        // Entering `cx` from the west, Moore-neighbour tracing.
        var backtrack = 0; // clockwise direction index of the west neighbour
        (int x, int y)? firstStep = null;

        // A well-formed trace ends back at the start within this many steps;
        // the cap stops a mask patterned to fool the stop rules from hanging.
        var budget = Math.Max(16, mask.Length * 2);

        for (var step = 0; ; step++)
        {
            path.Add((cx, cy));

            var moved = false;
            // Resume the sweep just past the cell we came from.
            for (var i = 1; i <= 8; i++)
            {
                var dirIdx = (backtrack + i) % 8;
                var (dx, dy) = Ring[dirIdx];
                var nx = cx + dx;
                var ny = cy + dy;

                if (nx < 0 || ny < 0 || nx >= w || ny >= h || !mask[ny * w + nx])
                    continue;

                // Continue from the background cell checked just before the
                // move, seen from the new pixel. Neighbouring ring cells touch,
                // so that cell always lies in the new pixel's ring.
                var (bx, by) = Ring[(dirIdx + 7) % 8];
                // Example: the walk moves east (index 4) after the north-east cell (index 3)
                // proved background. Seen from the new pixel, that cell sits at (0, -1), which is
                // index 2.
                backtrack = Array.IndexOf(Ring, (cx + bx - nx, cy + by - ny));

                cx = nx;
                cy = ny;
                moved = true;
                break;
            }

            // A lone pixel has no set neighbour, so the path is just the start.
            if (!moved)
                break;

            firstStep ??= (cx, cy);

            // Stop once the walk has returned to its start and repeats its first step.
            if (path.Count > 1 && path[^1] == (startX, startY) && firstStep == (cx, cy))
            {
                // The start was added a second time on the closing lap. Dropping that copy leaves
                // a closed walk that lists the start once.
                path.RemoveAt(path.Count - 1);
                break;
            }
            if (step + 1 >= budget)
                break;
        }

        return path;
    }
}
