namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Renders a span of project audio, sample-accurately.
///
/// Everything works block by block on the absolute timeline.
///
/// Sidechaining is a two-pass block: the key chains (the dialogue clips and their track chains)
/// render and are followed, then everything else renders against that with the follower pulling
/// the ducked tracks down.  The follower and the chains carry across block boundaries, so a long
/// render never resets.  <see cref="Reset"/> restarts them.
///
/// NOT thread-safe.
/// </summary>
public sealed class AudioMixer
{
    public const int BlockFrames = 2048;
    public const int MeterTracks = 64;

    /// <summary>Per-track peaks of the most recent render, for the mixer meters.</summary>
    public float[] TrackPeaks { get; } = new float[MeterTracks];

    public AudioLimiter Limiter { get; } = new();

    public float MasterPeak { get; private set; }
    public float MasterRms { get; private set; }

    /// <summary>Whether the master output passes through <see cref="Limiter"/>; on by default.</summary>
    public bool LimiterEnabled { get; set; } = true;

    /// <summary>
    /// Interleaved stereo for one block. AddClip never reads more than BlockFrames frames, because
    /// Render hands out at most one block at a time.
    /// </summary>
    private readonly float[] _scratch = new float[BlockFrames * 2];
    private readonly float[] _duck = new float[BlockFrames];

    // The follower and the chains are stateful: a span rendered in many blocks must sound exactly
    // like the same span rendered in one.
    private float _follow;
    private bool _resetChains;

    public void Reset()
    {
        _follow = 0f;
        _resetChains = true;
        Limiter.Reset();
    }

    /// <summary>Renders <c>output.Length / 2</c> frames starting at <paramref name="start"/>.</summary>
    public void Render(AudioMixPlan plan, long start, Span<float> output)
    {
        // Peaks accumulate by max over every block of this render.
        Array.Clear(TrackPeaks);
        // Reset has no plan to hand, so chain state is cleared at the next render instead.
        if (_resetChains) ResetChains(plan);

        int frames = output.Length / 2;
        for (int f = 0; f < frames; f += BlockFrames)
        {
            int block = Math.Min(BlockFrames, frames - f);
            RenderBlock(plan, start + f, output.Slice(f * 2, block * 2));
        }

        // Master gain lands before the limiter, so the limiter sees the final level.
        if (plan.MasterGain != 1f)
        {
            for (int i = 0; i < output.Length; i++) output[i] *= plan.MasterGain;
        }
        if (LimiterEnabled) Limiter.Process(output);
        // Meters read the signal after the limiter.
        Measure(output);
    }

    private void RenderBlock(AudioMixPlan plan, long start, Span<float> output)
    {
        output.Clear();

        // Without a ducking target there is no key to follow and nothing to pull down, so the
        // block makes one pass and never pays for the follower.
        if (!plan.Ducking)
        {
            Pass(plan, start, output, sidechain: null);
            return;
        }

        // Order matters: the keys must be alone in output when Follow reads it, and the rest then
        // sums on top.
        Pass(plan, start, output, sidechain: true);   // the key (dialogue and keyed tracks)
        Follow(output);                                // one envelope per frame, shared
        Pass(plan, start, output, sidechain: false); // everything that reacts
    }

    /// <summary>
    /// One routing pass into <paramref name="output"/>.  <c>sidechain</c>: null renders
    /// everything, true renders the keys, false renders the rest while the follower pulls
    /// <see cref="MixClip.DuckGain"/> clips down by it.
    /// </summary>
    private void Pass(AudioMixPlan plan, long start, Span<float> output, bool? sidechain)
    {
        var chains = plan.Chains;

        // Clear before the clips land: they add into this buffer, and would otherwise sum onto
        // the previous block.
        for (int t = 0; t < chains.Length; t++)
        {
            var chain = chains[t];
            // Only the chains this pass processes are cleared; the others are handled in their own
            // pass.
            if (chain is not null && Takes(chain, sidechain)) chain.Buffer.AsSpan(0, output.Length).Clear();
        }

        AddClips(plan, start, output, sidechain);

        for (int t = 0; t < chains.Length; t++)
        {
            var chain = chains[t];
            if (chain is null || !Takes(chain, sidechain)) continue;

            var buf = chain.Buffer.AsSpan(0, output.Length);
            chain.Process(buf);

            // Fold the track's chain output into the master, and meter it from that same signal.
            float peak = 0f;
            // Tracks with a chain are metered here, after their effects. Tracks without one are
            // metered in AddClip.
            for (int i = 0; i < buf.Length; i++) { output[i] += buf[i]; peak = Math.Max(peak, Math.Abs(buf[i])); }
            if (t < MeterTracks) TrackPeaks[t] = Math.Max(TrackPeaks[t], peak);
        }
    }

    private static bool Takes(TrackChain chain, bool? sidechain)
        => sidechain is null || chain.Sidechain == sidechain.Value;

    private void ResetChains(AudioMixPlan plan)
    {
        _resetChains = false;
        foreach (var chain in plan.Chains) chain?.Reset();
    }

    /// <summary>
    /// Walks only the clips that reach this block, in place.  Clips are sorted by start, so the
    /// walk stops at the first clip past the block and never allocates.
    /// </summary>
    private void AddClips(AudioMixPlan plan, long start, Span<float> output, bool? sidechain)
    {
        long end = start + output.Length / 2;
        foreach (ref readonly var clip in plan.Clips.AsSpan())
        {
            if (clip.Start >= end) break;
            if (clip.End <= start) continue;

            if (sidechain is bool keyed && clip.Sidechain != keyed) continue;

            // A clip on a chained track goes into that chain's buffer rather than straight into
            // output.
            var chain = clip.Track < plan.Chains.Length ? plan.Chains[clip.Track] : null;
            AddClip(in clip, Math.Max(start, clip.Start), Math.Min(end, clip.End), start,
                    chain is null ? output : chain.Buffer.AsSpan(0, output.Length),
                    ducked: sidechain is false && clip.DuckGain < 1f,
                    meter: chain is null);
        }
    }

    /// <summary>Adds one clip over the frames [<paramref name="from"/>, <paramref name="to"/>) - a sub-range of the block or of the clip.</summary>
    private void AddClip(in MixClip clip, long from, long to, long start, Span<float> output,
                         bool ducked, bool meter)
    {
        int frames = (int)(to - from);
        var source = _scratch.AsSpan(0, frames * 2);
        // The frame offset into the clip is added to the clip's source in-point.
        clip.Source.Read(clip.SourceIn + (from - clip.Start), source);

        // This is the position inside the block, and it also indexes _duck.
        int at = (int)(from - start);
        var dst = output.Slice(at * 2, source.Length);
        float peak = 0f;

        for (int f = 0; f < frames; f++)
        {
            float g = clip.IsSteady ? 1f : clip.Shape(from + f);

            // Blends from unity toward DuckGain by the follower: DuckGain 0.5 with the follower at
            // 0.5 gives 0.75.
            if (ducked) g *= 1f + (clip.DuckGain - 1f) * _duck[at + f];

            float l = source[f * 2] * clip.GainLeft * g;
            float r = source[f * 2 + 1] * clip.GainRight * g;

            dst[f * 2] += l;
            dst[f * 2 + 1] += r;

            peak = Math.Max(peak, Math.Max(Math.Abs(l), Math.Abs(r)));
        }

        if (meter && clip.Track < MeterTracks) TrackPeaks[clip.Track] = Math.Max(TrackPeaks[clip.Track], peak);
    }

    private const float DuckGate = 0.0056f;   // about -45 dBFS: breath, not voice

    // A one-pole follower: fast attack, the bed recovering over a quarter second.
    private const double DuckAttackSeconds = 0.02;
    private const double DuckReleaseSeconds = 0.25;

    /// <summary>
    /// At 48 kHz the attack spans 960 samples, for a coefficient of about 0.00104. The release
    /// spans 12000 samples, for about 0.0000833.
    /// </summary>
    private static readonly float Attack = Coefficient(DuckAttackSeconds);
    private static readonly float Release = Coefficient(DuckReleaseSeconds);

    /// <summary>
    /// One frame at a time, over the summed keys: many dialogue clips cost the same as one.
    /// </summary>
    private void Follow(ReadOnlySpan<float> dialogue)
    {
        float follow = _follow;
        for (int f = 0; f < dialogue.Length / 2; f++)
        {
            // The key is binary: either channel above the gate counts as voice.
            float key = Math.Max(Math.Abs(dialogue[f * 2]), Math.Abs(dialogue[f * 2 + 1])) > DuckGate ? 1f : 0f;
            follow += (key - follow) * (key > follow ? Attack : Release);
            _duck[f] = follow;
        }

        // Kept for the next block, so the envelope runs on across block edges.
        _follow = follow;
    }

    private void Measure(ReadOnlySpan<float> output)
    {
        float peak = 0f;
        double sum = 0;
        foreach (float s in output) { peak = Math.Max(peak, Math.Abs(s)); sum += s * s; }

        MasterPeak = peak;
        // RMS is taken over the interleaved samples of both channels, and empty output reads 0.
        MasterRms = output.Length == 0 ? 0f : (float)Math.Sqrt(sum / output.Length);
    }

    private static float Coefficient(double seconds)
        => (float)(1.0 - Math.Exp(-1.0 / (seconds * 48000.0)));
}
