namespace AppAnimation2d.Core.Audio;

/// <summary>Find where a take actually starts and ends.</summary>
public static class SilenceTrim
{
    /// <summary>A fixed level rather than anything derived from the clip, so the same
    /// breath counts the same way whatever it was recorded at.</summary>
    public const float ThresholdDb = -45f;

    /// <summary>Air to leave either side, so a trimmed consonant does not lose its onset.</summary>
    private const int PadFrames = 480;
    private const int Chunk = 4096;

    /// <summary>The clip narrowed to its audible span, or null when the clip was already tight
    /// or is silent throughout.</summary>
    public static AudioClip? Trim(AudioClip clip, IAudioSource source)
    {
        float threshold = AudioGain.ToLinear(ThresholdDb);
        // The buffer is interleaved stereo, so Chunk frames need twice as many floats.
        var buffer = new float[Chunk * 2];
        long first = -1, last = -1;

        for (long frame = 0; frame < clip.Length; frame += Chunk)
        {
            int count = (int)Math.Min(Chunk, clip.Length - frame);
            Span<float> chunk = buffer.AsSpan(0, count * 2);
            source.Read(clip.SourceIn + frame, chunk);

            // A frame counts as audible when either channel reaches the threshold.
            for (int i = 0; i < count; i++)
                if (Math.Max(Math.Abs(chunk[i * 2]), Math.Abs(chunk[i * 2 + 1])) >= threshold)
                {
                    if (first < 0) first = frame + i;
                    last = frame + i;
                }
        }

        if (first < 0) return null;

        // Padding is clamped to the clip. If the first audible frame is 1000, the trim starts 520
        // frames in. If it is 100, the trim starts at the clip's own start.
        long start = clip.Start + Math.Max(0, first - PadFrames);
        long end = clip.Start + Math.Min(clip.Length, last + 1 + PadFrames);
        // Padding that reaches both original edges means the trim would change nothing.
        if (start == clip.Start && end == clip.End) return null;

        return clip.TrimmedStart(start).TrimmedEnd(end, source.Frames);
    }
}
