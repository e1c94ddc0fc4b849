/*
 * Keeps one layer's motion keys sorted by frame and answers offset, pose and Z queries. Each query
 * finds the segment around the frame, runs the earlier key's curves on the 0..1 progress inside
 * it, and passes the result to MotionMath. The internal mutators edit the sorted list and reset
 * the cached key array that Keys rebuilds on demand. Snapshot and Restore pass each key through
 * CopyAt. The file also holds the new-project settings record, which resizes the canvas, sets fps
 * and length and clears undo history, and the onion-skin look record with its range clamping and
 * fading alpha.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// 레이어 하나의 모션 키 궤적. 키를 바꾸는 길은 이 클래스의 internal 메서드뿐이다.
/// </summary>
public sealed class MotionTrack
{
    /// <summary>
    /// Keyed by frame, so there is at most one key per frame and Values stays in frame order, which
    /// Segment and the first/last checks rely on.
    /// </summary>
    readonly SortedList<int, MotionKey> _keys = new();
    /// <summary>
    /// Null means stale. Each method that changes the list sets it back to null, so Keys rebuilds
    /// the array on its next read.
    /// </summary>
    MotionKey[]? _cache;

    public IReadOnlyList<MotionKey> Keys => _cache ??= [.. _keys.Values];
    public bool HasMotion => _keys.Count > 0;

    public MotionKey? KeyAt(int frame)
        => _keys.GetValueOrDefault(frame);

    /// <summary>
    /// Example: keys at frames 0 and 10 and frame 4 give t = 0.4. X follows Curve(0.4), and Y
    /// follows CurveY(0.4) when set, otherwise the same value, so both axes move together.
    /// </summary>
    public (float X, float Y) OffsetAt(float frame)
    {
        if (_keys.Count == 0) return (0, 0);
        var first = _keys.Values[0];
        var last = _keys.Values[^1];
        if (frame <= first.Frame) return (first.X, first.Y);
        if (frame >= last.Frame) return (last.X, last.Y);
        // The frame here lies strictly between the first and last key, so Segment always finds a
        // pair and .Value cannot throw.
        var (a, b) = Segment(frame)!.Value;
        var t = (frame - a.Frame) / (b.Frame - a.Frame);
        var tx = a.Curve.Evaluate(t);
        return MotionMath.PointAt(a, b, tx, a.CurveY is null ? tx : a.CurveY.Evaluate(t));
    }

    /// <summary>
    /// Uses the same segment lookup as OffsetAt, but angle and scale each use their own curve when
    /// one is set and otherwise fall back to the X progress.
    /// </summary>
    public ControllerPose PoseAt(float frame)
    {
        if (_keys.Count == 0) return ControllerPose.Rest;
        var first = _keys.Values[0];
        var last = _keys.Values[^1];
        if (frame <= first.Frame) return ControllerPose.Of(first);
        if (frame >= last.Frame) return ControllerPose.Of(last);
        var (a, b) = Segment(frame)!.Value;
        var t = (frame - a.Frame) / (b.Frame - a.Frame);
        var tx = a.Curve.Evaluate(t);
        var ty = a.CurveY is null ? tx : a.CurveY.Evaluate(t);
        var (x, y) = MotionMath.PointAt(a, b, tx, ty);
        var ta = a.CurveAngle is null ? tx : a.CurveAngle.Evaluate(t);
        var ts = a.CurveScale is null ? tx : a.CurveScale.Evaluate(t);
        return ControllerPose.Lerp(ControllerPose.Of(a), ControllerPose.Of(b), x, y, ta, ts);
    }

    public float ZAt(float frame) => MotionMath.ZAt(_keys.Values, frame);

    /// <summary>리깅 피벗. 없으면 null.</summary>
    public Vector2? Pivot { get; internal set; }

    /// <summary>이 프레임을 걸치는 구간. 키 범위 밖이면 null이다.</summary>
    public (MotionKey A, MotionKey B)? Segment(float frame)
    {
        for (var i = 0; i < _keys.Count - 1; i++)
        {
            var a = _keys.Values[i];
            var b = _keys.Values[i + 1];
            if (frame >= a.Frame && frame < b.Frame) return (a, b);
        }
        return null;
    }

    internal void Set(int frame, float x, float y)
    {
        // Before the first key placed after frame 0, a key at (0, 0) is added at frame 0, so the
        // motion starts from the origin.
        if (_keys.Count == 0 && frame > 0) _keys[0] = new MotionKey(0, 0, 0);
        if (_keys.TryGetValue(frame, out var key))
        {
            key.X = x;
            key.Y = y;
        }
        else
        {
            // 새 키는 그 프레임의 Z를 물려받는다.
            _keys[frame] = new MotionKey(frame, x, y) { Z = ZAt(frame) };
        }
        _cache = null;
    }

    /// <summary>위치 키를 두고 각도·스케일까지 주어진 자세로 박는다.</summary>
    internal void SetPose(int frame, ControllerPose pose)
    {
        // Set creates the key when it is missing, so the indexer below always finds one.
        Set(frame, pose.X, pose.Y);
        var key = _keys[frame];
        key.Angle = pose.Angle;
        key.ScaleX = pose.ScaleX;
        key.ScaleY = pose.ScaleY;
    }

    /// <summary>
    /// 쌓임 순서를 바꾼다. 키 없는 프레임이면 그 시점의 자세를 복제해 키를 만든 뒤
    /// Z만 바꾸므로 위치·자세는 튀지 않는다.
    /// </summary>
    internal void SetZ(int frame, float z)
    {
        // PoseAt runs before Set adds the key, so the new key copies the interpolated pose at that
        // moment.
        if (!_keys.ContainsKey(frame)) SetPose(frame, PoseAt(frame));
        _keys[frame].Z = z;
        _cache = null;
    }

    internal bool Remove(int frame)
    {
        _cache = null;
        return _keys.Remove(frame);
    }

    internal void Clear()
    {
        _keys.Clear();
        _cache = null;
    }

    internal bool Move(int from, int to)
    {
        // Rejects a move to the same frame, a negative target and a missing source. Any key
        // already at the target frame is dropped and replaced by the moved copy.
        if (from == to || to < 0 || !_keys.TryGetValue(from, out var key)) return false;
        _keys.Remove(from);
        _keys.Remove(to);
        _keys[to] = Clone(key, to);
        _cache = null;
        return true;
    }

    internal void SetEasing(int frame, Easing easing)
    {
        // Frames without a key are ignored, but the cache is still cleared.
        if (_keys.TryGetValue(frame, out var key)) key.Easing = easing;
        _cache = null;
    }

    /// <summary>이 프레임 키의 한 채널 진행 곡선을 바꾼다.</summary>
    internal void SetChannelCurve(int frame, MotionChannel channel, EaseCurve? curve)
    {
        if (_keys.TryGetValue(frame, out var key)) key.SetChannelCurve(channel, curve);
        _cache = null;
    }

    /// <summary>이 프레임 키의 진행 곡선을 바꾼다.</summary>
    internal void SetCurve(int frame, EaseCurve curve)
    {
        if (_keys.TryGetValue(frame, out var key)) key.Curve = curve;
        _cache = null;
    }

    internal void Shift(FrameShift shift)
    {
        var snapshot = Snapshot();
        // ShiftKeys works on copies, so the live list is replaced only after it returns. If two
        // shifted keys land on one frame, the later one in the result wins.
        var next = Layer.ShiftKeys(snapshot, shift);
        _keys.Clear();
        foreach (var key in next) _keys[key.Frame] = key;
        _cache = null;
    }

    internal MotionKey[] Snapshot()
    {
        var copy = new MotionKey[_keys.Count];
        var values = _keys.Values;
        for (var i = 0; i < copy.Length; i++)
        {
            // 깊은 복사는 CopyAt이 한다.
            copy[i] = Clone(values[i], values[i].Frame);
        }
        return copy;
    }

    internal void Restore(IEnumerable<MotionKey> keys)
    {
        _keys.Clear();
        // Keys are stored under their own Frame, so duplicate frames in the input collapse to the
        // last one.
        foreach (var key in keys) _keys[key.Frame] = Clone(key, key.Frame);
        _cache = null;
    }

    static MotionKey Clone(MotionKey k, int frame) => k.CopyAt(frame);
}

/// <summary>
/// 새 프로젝트 설정. <see cref="ApplyTo"/>가 캔버스 크기·배경·안전영역, 출력 fps,
/// 길이를 프로젝트에 적용하고 실행취소 기록을 비운다.
/// </summary>
/// <param name="SafeZone">캔버스에 그대로 넘기는 안전영역 값(null 허용).</param>
public sealed record NewProjectSpec(
    int Width,
    int Height,
    int OutputFps,
    int Seconds,
    bool WhiteBackground,
    string? SafeZone = null)
{
    public const int MinSeconds = 1;
    public const int MaxSeconds = 600;

    public static IReadOnlyList<int> FpsChoices { get; } = [12, 24, 25, 30, 60];
    public static IReadOnlyList<int> SecondChoices { get; } = [2, 5, 10, 15, 30, 60];

    /// <summary>
    /// Length is clamped to 1..600 seconds and multiplied by the authoring fps, not the output fps.
    /// For example, 30 s at an authoring rate of 24 gives 720 frames.
    /// </summary>
    public void ApplyTo(AnimationProject project)
    {
        project.Canvas.Resize(Width, Height);
        // A false flag leaves the current background unchanged.
        if (WhiteBackground) project.Canvas.SetBackground(0xFFFFFFFF);
        project.Canvas.SetSafeZone(SafeZone);
        project.OutputFps = OutputFps;
        project.SetFrameCount(Math.Clamp(Seconds, MinSeconds, MaxSeconds) * project.AuthorFps);
        // Runs after all the changes above, leaving an empty undo history.
        project.History.Clear();
    }
}

/// <summary>
/// 양파 껍질 표시 설정.
/// </summary>
/// <param name="Before">이전 몇 프레임(0이면 이전 껍질을 그리지 않는다).</param>
public sealed record OnionLook(
    int Before = 1,
    int After = 1,
    double Opacity = 0.35,
    uint PreviousColor = OnionLook.Red,
    uint NextColor = OnionLook.Green)
{
    /// <summary>
    /// Each pair holds the previous and next shell colours. The last pair uses one colour for both
    /// sides.
    /// </summary>
    public static IReadOnlyList<(uint Previous, uint Next)> ColorPairs { get; } =
    [
        (Red, Green),
        (0xFF3D9BFF, 0xFFFF8A3D),
        (0xFF8A96B8, 0xFF8A96B8),
    ];

    /// <summary>
    /// Normalized clamps Before and After to 0..5. AlphaAt fades linearly with distance: at opacity
    /// 0.35 and count 5, distance 1 gives 89 and distance 3 gives round(89.25 × 0.76) = 68.
    /// </summary>
    public const int MaxFrames = 5;
    /// <summary>
    /// Normalized raises opacity below 0.1 to this floor and resets NaN or infinity to 0.35.
    /// </summary>
    public const double MinOpacity = 0.1;
    public const uint Red = 0xFFFF4646;
    public const uint Green = 0xFF3CC85A;

    /// <summary>프레임 수와 불투명도를 허용 범위로 자른다. 불투명도가 유한하지 않으면 0.35.</summary>
    public OnionLook Normalized() => this with
    {
        Before = Math.Clamp(Before, 0, MaxFrames),
        After = Math.Clamp(After, 0, MaxFrames),
        Opacity = double.IsFinite(Opacity) ? Math.Clamp(Opacity, MinOpacity, 1) : 0.35,
    };

    /// <summary>거리가 멀수록 선형으로 옅어지는 껍질의 알파.</summary>
    public byte AlphaAt(int distance, int count)
        => (byte)Math.Round(255 * Opacity * (1 - 0.6 * (distance - 1) / Math.Max(1, count)));
}
