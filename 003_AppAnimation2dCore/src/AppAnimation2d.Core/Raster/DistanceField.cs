namespace AppAnimation2d.Core.Raster;

/// <summary>
/// Distance of every pixel from the nearest background pixel, with the area
/// outside the grid counting as background. Chamfer 3-4: fast and
/// deterministic.
/// </summary>
public sealed class DistanceField
{
    /// <summary>
    /// Costs are scaled by three so both steps stay integers. A straight step costs 3 and a
    /// diagonal 4, about 1.33 pixels against the true 1.41.
    /// </summary>
    private const int Straight = 3, Diagonal = 4;
    private readonly int[] _cost;

    private DistanceField(int width, int height, int[] cost)
    {
        Width = width;
        Height = height;
        _cost = cost;
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Distance in pixels; zero outside the field, beyond which there
    /// is nothing to measure.</summary>
    public float At(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height)
            return 0f;
        // Dividing by Straight turns cost into pixels. A cost of 7, one straight plus one diagonal
        // step, reads as about 2.33.
        return _cost[y * Width + x] / (float)Straight;
    }

    /// <summary>The distance transform of <paramref name="opaque"/> — a pixel
    /// counts as interior when the mask says so.</summary>
    public static DistanceField Of(bool[] opaque, int width, int height)
    {
        // Half of int.MaxValue, so adding a step cost to an unsettled pixel cannot overflow.
        const int infinity = int.MaxValue / 2;

        // opaque must hold at least width * height entries, in row-major order.
        var cost = new int[width * height];
        for (var i = 0; i < cost.Length; i++)
            cost[i] = opaque[i] ? infinity : 0;

        // Forward sweep down-right, then a backward sweep up-left: two passes
        // over the grid settle a 3-4 mask.
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                Relax(cost, width, height, x, y, step: -1);

        for (var y = height - 1; y >= 0; y--)
            for (var x = width - 1; x >= 0; x--)
                Relax(cost, width, height, x, y, step: 1);

        return new DistanceField(width, height, cost);
    }

    private static void Relax(int[] cost, int w, int h, int x, int y, int step)
    {
        var i = y * w + x;
        if (cost[i] == 0)
            return;

        // Each pass reads only neighbours it has already visited. With step -1 these are the left,
        // upper, upper-left and upper-right cells; with step 1 they are their mirror below.
        var best = cost[i];
        best = Math.Min(best, Neighbor(cost, w, h, x + step, y) + Straight);
        best = Math.Min(best, Neighbor(cost, w, h, x, y + step) + Straight);
        best = Math.Min(best, Neighbor(cost, w, h, x + step, y + step) + Diagonal);
        best = Math.Min(best, Neighbor(cost, w, h, x - step, y + step) + Diagonal);
        cost[i] = best;
    }

    /// <summary>
    /// Outside the grid costs zero, so a mask pixel on the edge ends at cost 3, which is one pixel.
    /// </summary>
    private static int Neighbor(int[] cost, int w, int h, int x, int y) =>
        x < 0 || y < 0 || x >= w || y >= h ? 0 : cost[y * w + x];
}
