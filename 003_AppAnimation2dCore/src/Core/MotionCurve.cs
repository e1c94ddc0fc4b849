namespace AppAnimation2d.Core;

public static class MotionMath
{
    /// <summary>
    /// Z (쌓임 순서)를 키 사이에서 보간한다. 구간마다 앞 키의 Z 채널 곡선을 따른다.
    /// </summary>
    public static float ZAt(System.Collections.Generic.IList<MotionKey> keys, float frame)
    {
        var n = keys.Count;
        if (n == 0) return 0f;
        if (frame <= keys[0].Frame) return keys[0].Z;
        if (frame >= keys[n - 1].Frame) return keys[n - 1].Z;
        for (var s = 0; s < n - 1; s++)
        {
            var a = keys[s];
            // Segments are half-open, so a frame sitting exactly on a key belongs to the segment
            // that starts at that key.
            if (frame < a.Frame || frame >= keys[s + 1].Frame) continue;
            // Example: Z 0 at frame 10 and Z 4 at frame 20, at frame 15, with a curve that returns
            // its input, gives Z 2.
            return a.Z + (keys[s + 1].Z - a.Z) * a.CurveOf(MotionChannel.Z).Evaluate((frame - a.Frame) / (keys[s + 1].Frame - a.Frame));
        }
        // Reached only when the keys are not in ascending frame order.
        return keys[n - 1].Z;
    }

    /// <summary>
    /// 프리셋 이즈. 프리셋의 폼은 <c>EaseCurve.LegacyEase</c> 한 곳에만 둔다.
    /// </summary>
    public static float Ease(Easing easing, float t) => EaseCurve.LegacyEase(easing, t);

    /// <summary>프리셋 대신 손잡이가 박힌 곡선.</summary>
    public static float Ease(EaseCurve curve, float t) => curve.Evaluate(t);

    /// <summary>
    /// 구간 a→b 위의 한 점. 컨트롤 점이 없으면 직선, 있으면 2차 베지어.
    /// </summary>
    public static (float X, float Y) PathPoint(MotionKey a, MotionKey b, float s)
    {
        if (!a.HasControl) return (a.X + (b.X - a.X) * s, a.Y + (b.Y - a.Y) * s);
        var u = 1 - s;
        // Quadratic Bezier with the control point taken from a; at s = 0.5 the weights are 0.25,
        // 0.5 and 0.25.
        return (u * u * a.X + 2 * u * s * a.ControlX + s * s * b.X, u * u * a.Y + 2 * u * s * a.ControlY + s * s * b.Y);
    }

    /// <summary>경로 위에서 (x, y)에 가장 가까운 진행값. 65개 표본 중에서 고른다.</summary>
    public static float ProgressOnPath(MotionKey a, MotionKey b, float x, float y)
    {
        var t = 0f;
        var best = float.MaxValue;
        for (var i = 0; i <= 64; i++)
        {
            var u = i / 64f;
            var (px, py) = PathPoint(a, b, u);
            var d = (px - x) * (px - x) + (py - y) * (py - y);
            // Only a strictly smaller distance replaces the best, so the earlier sample wins a tie
            // and the result is always a multiple of 1/64.
            if (d >= best) continue;
            best = d;
            t = u;
        }
        return t;
    }

    /// <summary>두 축의 진행값에서 점 하나. X는 <paramref name="sx"/>, Y는
    /// <paramref name="sy"/>로 경로를 평가한다.</summary>
    public static (float X, float Y) PointAt(MotionKey a, MotionKey b, float sx, float sy)
    {
        // 두 진행값이 같으면 경로를 한 번만 평가한다.
        if (sx == sy) return PathPoint(a, b, sx);
        return (PathPoint(a, b, sx).X, PathPoint(a, b, sy).Y);
    }

    /// <summary>구간 가운데(s = 0.5)의 점.</summary>
    public static (float X, float Y) Midpoint(MotionKey a, MotionKey b) => PathPoint(a, b, 0.5f);

    /// <summary>가운데 점이 (mx, my)를 지나려면 컨트롤 점이 어디 있어야 하나(Midpoint의 역연산).</summary>
    public static (float X, float Y) ControlForMidpoint(MotionKey a, MotionKey b, float mx, float my)
        => (2 * mx - (a.X + b.X) / 2, 2 * my - (a.Y + b.Y) / 2);
}
