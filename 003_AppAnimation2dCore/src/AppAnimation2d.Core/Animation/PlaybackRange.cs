/*
 * Answers playback questions for an optional inclusive frame window against a frame count: the
 * next frame, a wrapped fractional position, and the frame to start from. Each query first clamps
 * the window to the frame count. Next and Wrap treat an unset or out-of-range window as the whole
 * timeline.
 */
using System;

namespace AppAnimation2d.Core;

public readonly record struct PlaybackRange(int Start, int End, bool Loop = true)
{
    public static PlaybackRange None => new PlaybackRange(-1, -1, true);
    public bool IsSet => Start >= 0 && End >= Start;
    public PlaybackRange Clamped(int frameCount)
    {
        if (!IsSet) return this;
        var max = Math.Max(0, frameCount - 1);
        // A window starting past the last frame becomes unset; otherwise only End is trimmed, so
        // (2,9) with 5 frames becomes (2,4).
        if (Start > max) return this with { Start = -1, End = -1 };
        return this with { End = Math.Min(End, max) };
    }
    public int? Next(int frame, int frameCount)
    {
        if (!IsSet) return (frame + 1) % Math.Max(1, frameCount);
        var r = Clamped(frameCount);
        if (!r.IsSet) return (frame + 1) % Math.Max(1, frameCount);
        if (frame < r.Start) return r.Start;
        if (frame < r.End) return frame + 1;
        // Null tells the caller that a non-looping window has reached its end.
        if (!r.Loop) return null;
        return r.Start;
    }

    public double Wrap(double position, int frameCount, out bool stopped)
    {
        stopped = false;
        var r = Clamped(frameCount);
        var start = r.IsSet ? r.Start : 0;
        // End is exclusive here, one past the last frame, so fractional positions inside the last
        // frame stay valid.
        var end = (r.IsSet ? r.End : Math.Max(0, frameCount - 1)) + 1;
        if (position < start) return start;
        if (position < end) return position;
        if (r.IsSet && !r.Loop) { stopped = true; return end - 1; }
        // Example: window (2,4) gives end 5, and position 6.5 wraps to 2 + (4.5 % 3) = 3.5.
        return start + ((position - start) % (end - start));
    }

    public int StartFrame(int current, int frameCount)
    {
        var r = Clamped(frameCount);
        if (!r.IsSet) return current;
        return current < r.Start || current >= r.End ? r.Start : current;
    }
}
