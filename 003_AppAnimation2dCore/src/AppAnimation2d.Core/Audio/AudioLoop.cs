namespace AppAnimation2d.Core.Audio;

/// <summary>
/// A loop region mapped onto the render/export sample timeline.  Without a set range the span is
/// the whole project, and it loops.
/// </summary>
public readonly record struct AudioLoop(long Start, long Low, long High, bool Loop)
{
    public long Length => Math.Max(1, High - Low);

    public static AudioLoop For(PlaybackRange range, int frameCount, double startFrame, int fps)
    {
        var r = range.Clamped(frameCount);
        int lowFrame = r.IsSet ? r.Start : 0;
        // End is inclusive, so High is one frame past it; an empty project still gets one frame.
        int highFrame = (r.IsSet ? r.End : Math.Max(0, frameCount - 1)) + 1;

        long low = AudioTime.FrameToSample(lowFrame, fps);
        long high = Math.Max(low + 1, AudioTime.FrameToSample(highFrame, fps));

        // At 48 kHz, frame 12 at 24 fps starts at sample 24000.
        long start = (long)Math.Round(startFrame * 48000.0 / fps);
        start = Math.Clamp(start, low, high - 1);
        return new AudioLoop(start, low, high, !r.IsSet || r.Loop);
    }

    /// <summary>
    /// Maps a running sample count onto the loop, reporting the moment the audio ran out when it
    /// does not loop.
    /// </summary>
    public long Map(long played, out bool ended)
    {
        ended = false;
        long local = Start + Math.Max(0, played);
        if (local < High) return local;
        if (!Loop) { ended = true; return High - 1; }
        // With Low 0 and High 48000, local 50000 wraps to 2000.
        return Low + ((local - Low) % Length);
    }
}
