/*
 * Cuts away the parts of lower strokes that opaque strokes above them cover. Apply walks the
 * layers from top to bottom, grows a list of the opaque strokes seen so far, and hands each layer
 * to ClipOrNull; ClipHidden does the same for a single pair. ClipOrNull collects its output in a
 * pooled buffer through Append and asks ClipStroke to split each stroke into uncovered runs, using
 * IsHidden to test each point. It returns null when nothing was cut, so callers keep their
 * existing array. Coverage uses each opaque stroke's raw Points as a polygon, plus an optional
 * distance margin to its edges.
 */
using System.Buffers;
using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// 图层遮挡裁切的平台无关内核:上层已经画出的不透明笔迹会把下层笔迹被盖住的部分切掉。
///
/// - 不透明笔迹指非橡皮擦、填充或封闭、且至少有三个点的笔迹;它们被当作多边形使用。
/// - 一个点算被盖住:它落在某条不透明笔迹的多边形内,或离该多边形的边不超过容差。
/// - 切下的片段是开放笔迹,除点和封闭标志外,其余属性与原笔迹相同。
/// - 没有任何笔迹被切到时,返回传入的快照本身。
/// </summary>
public static partial class RigPatch
{
    //多边形的最小顶点数。
    private const int MinPolygonPoints = 3;

    //切出的开放片段至少要有的点数。
    private const int MinPieceLength = 2;

    //租用缓冲区时额外预留的槽位(切割可能增加笔迹数)。
    private const int SpareSlots = 8;

    /// <summary>
    /// 用 <paramref name="upper"/> 中的不透明笔迹切掉 <paramref name="lower"/> 中被盖住的部分。
    /// <paramref name="tolerance"/>(工作区像素)是额外的遮盖距离:离不透明笔迹轮廓不超过
    /// 这段距离的点也算被盖住。<c>0</c> 表示只按多边形内部判断。
    /// 没有被切到时返回 <paramref name="lower"/> 的拷贝。
    /// </summary>
    public static StrokeSnapshot[] ClipHidden(
        ReadOnlySpan<StrokeSnapshot> lower, ReadOnlySpan<StrokeSnapshot> upper, float tolerance = 0.5f) =>
        ClipOrNull(lower, upper, tolerance) ?? lower.ToArray();

    /// <summary>
    /// 对一组自底向上排列的图层逐层裁切:每一层只被它上方各层的不透明笔迹切掉。
    /// 没有被切到的图层返回原数组。
    /// </summary>
    public static StrokeSnapshot[][] Apply(IReadOnlyList<StrokeSnapshot[]> layersBottomToTop, float tolerance = 0.5f)
    {
        int n = layersBottomToTop.Count;
        var result = new StrokeSnapshot[n][];
        // With fewer than two layers there is nothing above any layer, so each array is returned
        // as given.
        if (n < 2)
        {
            for (int i = 0; i < n; i++) result[i] = layersBottomToTop[i];
            return result;
        }

        //自顶向下处理,把已处理图层的不透明笔迹累积起来,
        //这样每一层只会被它上方的图层切割。
        var upper = new List<StrokeSnapshot>();
        // Going from the top down means upper holds only strokes from layers above i when layer i
        // is clipped. The layer's own opaque strokes are added afterwards, so a layer never clips
        // itself.
        for (int i = n - 1; i >= 0; i--)
        {
            var layer = layersBottomToTop[i];
            // The span views the list's current storage and is used only inside this call; the
            // list is added to only after the call returns.
            result[i] = ClipOrNull(layer, System.Runtime.InteropServices.CollectionsMarshal.AsSpan(upper), tolerance) ?? layer;
            foreach (var stroke in layer)
            {
                if (IsOpaque(stroke)) upper.Add(stroke);
            }
        }
        return result;
    }

    //裁切的核心:返回 null 表示没有任何笔迹被切到,调用方可以沿用原来的数组。
    //被切到的笔迹由 ClipStroke 写入切下的片段,其余笔迹原样保留。
    private static StrokeSnapshot[]? ClipOrNull(
        ReadOnlySpan<StrokeSnapshot> lower, ReadOnlySpan<StrokeSnapshot> upper, float tolerance)
    {
        // An empty layer, or an upper set with no opaque stroke, cannot lose any point, so it is
        // reported as untouched without renting a buffer.
        if (lower.IsEmpty || !HasOpaque(upper)) return null;

        // A negative tolerance becomes zero, which turns off the edge-distance test in IsHidden.
        float margin = tolerance > 0 ? tolerance : 0f;
        // Append may swap this rented array for a larger one through the ref parameter. The
        // finally block returns whichever array is current and clears it, so pooled slots do not
        // keep strokes.
        var buffer = ArrayPool<StrokeSnapshot>.Shared.Rent(lower.Length + SpareSlots);
        int count = 0;
        bool done = false;
        try
        {
            foreach (var stroke in lower)
            {
                if (ClipStroke(stroke, upper, margin, ref buffer, ref count)) done = true;
                else Append(ref buffer, ref count, stroke);
            }
            if (!done) return null;
            // The result is copied out because the rented array goes back to the pool and may be
            // longer than count.
            return buffer.AsSpan(0, count).ToArray();
        }
        finally { ArrayPool<StrokeSnapshot>.Shared.Return(buffer, true); }
    }

    //切一条笔迹:被盖住的点去掉,其余连续的点各成一条开放片段写入缓冲区。
    //曲线笔迹先展平,片段沿着画出来的线走;封闭笔迹从一个被盖住的点起绕一圈,
    //这样跨过首尾的那段不会断成两截。一个点都没被盖住时返回 false,由调用方原样保留;
    //全被盖住时返回 true 且不写入任何片段。
    private static bool ClipStroke(
        StrokeSnapshot stroke, ReadOnlySpan<StrokeSnapshot> upper, float margin, ref StrokeSnapshot[] buffer, ref int count)
    {
        // Curved strokes are tested on their flattened points, so the emitted pieces carry those
        // flattened points and follow the drawn line.
        ReadOnlySpan<StrokePoint> points = StrokeCurve.IsCurved(stroke) ? StrokeCurve.Flatten(stroke) : stroke.Points.AsSpan();
        if (points.IsEmpty) return false;

        var hidden = new bool[points.Length];
        int firstHidden = -1;
        for (int i = 0; i < points.Length; i++)
        {
            hidden[i] = IsHidden(points[i].X, points[i].Y, upper, margin);
            if (hidden[i] && firstHidden < 0) firstHidden = i;
        }
        // When no point is covered, the caller keeps the stroke unchanged.
        if (firstHidden < 0) return false;

        //封闭笔迹:从第一个被盖住的点开始绕一圈,回到它为止。
        bool ring = stroke.Closed && points.Length >= MinPolygonPoints;
        // For a ring the walk has one extra slot, so it starts and ends on the first hidden point.
        // Example: five closed points with only index 1 hidden give indices 1,2,3,4,0,1 and
        // covered flags T,F,F,F,F,T, which yields one piece 2,3,4,0 that crosses the seam.
        int length = ring ? points.Length + 1 : points.Length;
        var walk = new StrokePoint[length];
        var covered = new bool[length];
        for (int k = 0; k < length; k++)
        {
            int i = ring ? (firstHidden + k) % points.Length : k;
            walk[k] = points[i];
            covered[k] = hidden[i];
        }

        // start is -1 while no uncovered run is open; each covered point closes the current run.
        int start = -1;
        for (int k = 0; k < length; k++)
        {
            if (!covered[k])
            {
                if (start < 0) start = k;
                continue;
            }
            EmitRun(stroke, walk, start, k, ref buffer, ref count);
            start = -1;
        }
        // Flushes a run that reaches the end of the walk. For an open five-point stroke with index
        // 2 hidden, this emits points 3-4 after the earlier piece 0-1.
        EmitRun(stroke, walk, start, length, ref buffer, ref count);
        return true;
    }

    //把点区间 [start, end) 作为一条开放片段追加到缓冲区;
    //起点无效或不足两个点的区间被丢弃。
    private static void EmitRun(
        StrokeSnapshot stroke, ReadOnlySpan<StrokePoint> points, int start, int end, ref StrokeSnapshot[] buffer, ref int count)
    {
        // A lone uncovered point between covered ones is dropped here, since a piece needs at
        // least two points.
        if (start < 0 || end - start < MinPieceLength) return;
        var piece = points.Slice(start, end - start).ToArray();
        // Only Points and Closed change; the with expression carries over the record's other
        // properties.
        Append(ref buffer, ref count, stroke with { Points = piece, Closed = false });
    }

    //向租用的缓冲区追加一项;缓冲区满时换成两倍大小的缓冲区。
    private static void Append(ref StrokeSnapshot[] buffer, ref int count, StrokeSnapshot item)
    {
        // The first rent holds at least eight slots, so count * 2 is always larger than the
        // current size.
        if (count == buffer.Length)
        {
            var grown = ArrayPool<StrokeSnapshot>.Shared.Rent(count * 2);
            Array.Copy(buffer, grown, count);
            ArrayPool<StrokeSnapshot>.Shared.Return(buffer, true);
            buffer = grown;
        }
        buffer[count++] = item;
    }

    /// <summary>
    /// Only non-eraser strokes that are filled or closed and have at least three points act as
    /// covering polygons.
    /// </summary>
    private static bool IsOpaque(StrokeSnapshot stroke) =>
        !stroke.IsEraser && (stroke.Fill || stroke.Closed) && stroke.Points.Count >= MinPolygonPoints;

    private static bool HasOpaque(ReadOnlySpan<StrokeSnapshot> strokes)
    {
        foreach (var stroke in strokes)
        {
            if (IsOpaque(stroke)) return true;
        }
        return false;
    }

    //(x, y) 是否被盖住:落在某条不透明笔迹的多边形内,
    //或离它的轮廓小于 margin。
    private static bool IsHidden(float x, float y, ReadOnlySpan<StrokeSnapshot> upper, float margin)
    {
        foreach (var stroke in upper)
        {
            // The opacity check is repeated because ClipHidden can pass an upper span holding any
            // strokes.
            if (!IsOpaque(stroke)) continue;
            var polygon = stroke.Points.AsSpan();
            // The polygon is the stroke's raw Points, not its flattened curve.
            if (FillGeometry.Inside(polygon, x, y) || (margin > 0 && IsNearContour(polygon, x, y, margin))) return true;
        }
        return false;
    }

    //点到封闭多边形某条边的距离是否小于 margin。
    private static bool IsNearContour(ReadOnlySpan<StrokePoint> polygon, float x, float y, float margin)
    {
        float limitSquared = margin * margin;
        // Starting with previous at the last vertex makes the closing edge from last to first part
        // of the test.
        int i = 0, previous = polygon.Length - 1;
        while (i < polygon.Length)
        {
            // The comparison is strict, so a point exactly margin away is not near.
            if (SegmentDistanceSquared(x, y, polygon[previous], polygon[i]) < limitSquared) return true;
            previous = i++;
        }
        return false;
    }

    private static float SegmentDistanceSquared(float x, float y, StrokePoint a, StrokePoint b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float lengthSquared = dx * dx + dy * dy;
        // t is the clamped projection of the point onto the segment; a near-zero segment falls
        // back to its start point. Example: a=(0,0), b=(10,0) and point (15,3) give t=1.5, clamped
        // to 1, so the nearest point is (10,0) and the result is 25+9=34.
        float t = lengthSquared > 1e-9f
            ? Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / lengthSquared, 0, 1)
            : 0f;
        float ox = x - (a.X + t * dx), oy = y - (a.Y + t * dy);
        return ox * ox + oy * oy;
    }
}
