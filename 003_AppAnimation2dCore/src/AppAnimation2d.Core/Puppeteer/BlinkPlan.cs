namespace AppAnimation2d.Core.Puppeteer;

/// <summary>
/// When a character blinks, and how long each blink takes.
///
/// Hand-drawn layers are exposures, so every phase of a blink holds for
/// at least one frame, and the phases are scaled from their length at
/// 24 fps so a blink takes about the same time at every fps. The lids
/// close over two frames at 24 fps, hold for one and open over three.
/// </summary>
public static class BlinkPlan
{
    private const float BaseFps = 24f;
    private const int BaseClose = 2;
    private const int BaseHold = 1;
    private const int BaseOpen = 3;
    private const int BaseGap = 2;

    /// <summary>
    /// Each phase is rounded from its 24 fps length and kept to at least one frame. At 12 fps that
    /// gives (1, 1, 2), and at 60 fps (5, 2, 8), because MathF.Round rounds halves to even.
    /// </summary>
    public static (int Close, int Hold, int Open) Timing(int fps)
    {
        // A zero or negative fps counts as 1, so the scale never drops to zero or below.
        float scale = Math.Max(1, fps) / BaseFps;
        return (Scaled(BaseClose, scale), Scaled(BaseHold, scale), Scaled(BaseOpen, scale));
    }

    /// <summary>The frames one blink takes, all three phases together.</summary>
    public static int Length(int fps)
    {
        var (close, hold, open) = Timing(fps);
        return close + hold + open;
    }

    /// <summary>
    /// Where each blink starts, by walking forwards from
    /// <paramref name="from"/>. A double blink's second one sits
    /// <see cref="BaseGap"/> frames (scaled) after the first.
    ///
    /// Built fresh each time from the options' seed, so two uses of the
    /// same <paramref name="options"/> always reach the same blinks.
    /// </summary>
    public static IReadOnlyList<int> Starts(int from, int to, int fps, BlinkOptions options)
    {
        options = options.Normalized();
        int length = Length(fps);
        // The gap gets the same scale and one-frame floor as the blink phases.
        int gap = Scaled(BaseGap, Math.Max(1, fps) / BaseFps);
        // The draws happen in a fixed order: the start, then per blink the double roll and the
        // next interval. Moving or adding a NextDouble call changes every blink after it.
        var random = new Random(options.Seed);
        var starts = new List<int>();

        // Not at `from`: the first blink is half an interval in.
        int next = from + Frames(Interval(random, options) * 0.5f, fps);

        // A blink is only kept if it ends by `to`. A range shorter than one blink gives an empty
        // list.
        while (next + length <= to)
        {
            starts.Add(next);
            int end = next + length;

            // A second blink follows right after this one only where the
            // roll allows it and it still fits before `to`.
            if (random.NextDouble() < options.DoubleChance && end + gap + length <= to)
            {
                starts.Add(end + gap);
                end += gap + length;
            }

            // The floor of one frame makes `next` always move forward, even when Variation 1 rolls
            // an interval of zero seconds, so the loop always ends.
            next = end + Math.Max(1, Frames(Interval(random, options), fps));
        }
        return starts;
    }

    /// <summary>Seconds, jittered by <see cref="BlinkOptions.Variation"/>.</summary>
    private static float Interval(Random random, BlinkOptions options)
    {
        // The jitter lies in -1..1, so with Variation 0.5 and every 4 s the interval falls between
        // 2 and 6 seconds.
        float jitter = (float)(random.NextDouble() * 2 - 1);
        return options.EverySeconds * (1 + options.Variation * jitter);
    }

    private static int Frames(float seconds, int fps) => (int)MathF.Round(seconds * Math.Max(1, fps));

    private static int Scaled(int frames, float scale) => Math.Max(1, (int)MathF.Round(frames * scale));
}

/// <summary>How often a character blinks: every so many seconds, jittered by <paramref name="Variation"/>
/// (a fraction of that), with the chance of a double blink, from a seed that makes it repeatable.</summary>
public sealed record BlinkOptions(float EverySeconds, float Variation, float DoubleChance, int Seed)
{
    /// <summary>The options within reach: at least a quarter second apart, fractions between 0 and 1.</summary>
    public BlinkOptions Normalized() => this with
    {
        EverySeconds = float.IsFinite(EverySeconds) ? Math.Max(0.25f, EverySeconds) : 4f,
        Variation = float.IsFinite(Variation) ? Math.Clamp(Variation, 0f, 1f) : 0f,
        DoubleChance = float.IsFinite(DoubleChance) ? Math.Clamp(DoubleChance, 0f, 1f) : 0f,
    };
}
