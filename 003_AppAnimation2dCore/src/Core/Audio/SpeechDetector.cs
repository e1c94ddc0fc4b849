namespace AppAnimation2d.Core.Audio;

/// <summary>Per-frame level of a clip and whether it looks spoken.</summary>
public static class SpeechDetector
{
    // A fixed floor would leave quiet takes unvoiced and the avatar would never open,
    // so the gate is taken against the clip's own loudest frame instead, and -45 is
    // still the floor against a flat hiss.
    private const float SilenceDb = -45f;
    private const float RelativeGate = 0.12f;

    /// <summary>One RMS figure per output frame, reading the source at 48 kHz.</summary>
    public static float[] FrameLevels(IAudioSource source, AudioClip clip, int fps)
    {
        // One level per output frame, rounded up. 48000 samples at 24 fps give 24 frames, while
        // 48001 give 25, the last covering a single sample.
        int frames = (int)Math.Ceiling(clip.Length * fps / 48000d);
        float[] levels = new float[frames];
        // Sized for one frame's samples plus one, in stereo, so at 24 fps that is 4002 floats.
        var buffer = new float[(48000 / Math.Max(1, fps) + 1) * 2];

        for (int frame = 0; frame < frames; frame++)
        {
            long start = AudioTime.FrameToSample(frame, fps);
            long end = Math.Min(clip.Length, AudioTime.FrameToSample(frame + 1, fps));

            var chunk = buffer.AsSpan(0, (int)Math.Max(0, end - start) * 2);
            source.Read(clip.SourceIn + start, chunk);

            double sum = 0;
            foreach (float sample in chunk) sum += sample * sample;
            // The RMS runs over both channels together. An empty span reads as 0 rather than 0/0.
            levels[frame] = chunk.Length == 0 ? 0 : (float)Math.Sqrt(sum / chunk.Length);
        }

        return levels;
    }

    /// <summary>Mark each frame as speech or not, bridging single-frame gaps and dropping single-frame blips.</summary>
    public static bool[] Voiced(float[] levels)
    {
        float loudest = 0f;
        foreach (float level in levels) loudest = Math.Max(loudest, level);

        // A take that never comes up is flat noise, so a gate opened against its
        // own maximum alone would open the mouth on the mic hiss.
        float gate = Math.Max(AudioGain.ToLinear(SilenceDb), loudest * RelativeGate);

        // For example, a loudest level of 0.5 gives a gate of 0.06, which is used unless the -45
        // dB floor is higher.
        var voiced = new bool[levels.Length];
        for (int i = 0; i < levels.Length; i++)
            voiced[i] = levels[i] > gate;

        // Fill one-frame gaps and drop one-frame blips so the mouth does not flutter.
        for (int i = 1; i + 1 < voiced.Length; i++)
        {
            // Edits are made in place, so each test sees the already corrected previous frame. The
            // first and last frames are never changed.
            if (!voiced[i] && voiced[i - 1] && voiced[i + 1]) voiced[i] = true;
            else if (voiced[i] && !voiced[i - 1] && !voiced[i + 1]) voiced[i] = false;
        }

        return voiced;
    }
}
