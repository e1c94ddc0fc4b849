namespace AppAnimation2d.Core.Audio;

/// <summary>A track's offline effect chain.</summary>
/// <remarks>Filters, compressor, reverb, in that order, reading and writing interleaved stereo
/// in place. Stateful, so one instance belongs to one encode: the biquad and reverb histories
/// are this instance's, and the lock-free snapshot decides only which parameters they use.
/// Lives in Core so the headless tests build the same chain the UI listens through.</remarks>
public sealed class TrackChain
{
    private const double LowHz = 200;
    private const double MidHz = 1000;
    private const double MidQ = 0.7;
    private const double HighHz = 5000;

    private Settings _settings = new(TrackEffects.None);
    private Reverb? _reverb;
    private BiquadState _highPass, _low, _mid, _high;
    private Compressor _compressor;

    /// <summary>Scratch stereo buffer the engine mixes this track's clips into before the chain runs.</summary>
    internal float[] Buffer { get; } = new float[4096];

    /// <summary>The track's stable identity: a <see cref="AudioTrack"/> for timelines, any
    /// equality reference type for anything rendering a lone clip.</summary>
    internal TrackChain(object owner) => Owner = owner;

    internal object Owner { get; }
    public TrackEffects Effects => _settings.Effects;

    /// <summary>Whether this track is run as a sidechain feed.</summary>
    internal bool Sidechain { get; set; }

    /// <summary>Publish a new effect chain. Safe from the UI thread against the engine.</summary>
    internal void Configure(TrackEffects effects)
    {
        // The tail is allocated here, on the configuring thread, and never inside
        // Process: turning it on on the audio thread would allocate on the hot path.
        if (effects.HasReverb && _reverb is null) Volatile.Write(ref _reverb, new());
        // The reverb is written before the settings, so a Process that reads these settings with
        // reverb on also sees the reverb instance. Settings are replaced whole, so coefficients
        // from two configurations never mix.
        Volatile.Write(ref _settings, new Settings(effects));
    }

    /// <summary>Clear the histories, which is what the cursor wrapping a stream back to its
    /// loop mark represents: the same sounds again, not the same filter state.</summary>
    public void Reset()
    {
        _highPass.Reset();
        _low.Reset();
        _mid.Reset();
        _high.Reset();
        _compressor.Reset();
        _reverb?.Reset();
    }

    /// <summary>Run the chain over interleaved stereo in place.</summary>
    public void Process(Span<float> stereo)
    {
        // The snapshot is read once per call, so every stage in this chunk uses the same
        // configuration even if Configure runs meanwhile.
        Settings settings = Volatile.Read(ref _settings);
        TrackEffects effects = settings.Effects;
        // The stages run in a fixed order: high pass, then the three EQ bands, then the
        // compressor, then the reverb.
        if (effects.HasHighPass) _highPass.Process(settings.HighPass, stereo);
        if (effects.HasEq)
        {
            _low.Process(settings.Low, stereo);
            _mid.Process(settings.Mid, stereo);
            _high.Process(settings.High, stereo);
        }
        if (effects.HasCompressor) _compressor.Process(stereo, effects.ThresholdDb, effects.Ratio);
        if (effects.HasReverb && Volatile.Read(ref _reverb) is { } tail)
            tail.Process(stereo, effects.ReverbMix, effects.ReverbSize);
    }

    /// <summary>One published effect chain. Read by the audio thread, written by the UI.</summary>
    private sealed class Settings
    {
        public Settings(TrackEffects effects)
        {
            Effects = effects;

            // Coefficients are computed once per snapshot here rather than once per
            // chunk, because the chunk loop is the real time thread.
            HighPass = effects.HasHighPass ? Biquad.HighPass(effects.HighPassHz) : Biquad.Bypass;
            Low = Biquad.Shelf(LowHz, effects.LowDb, high: false);
            Mid = Biquad.Peak(MidHz, effects.MidDb, MidQ);
            High = Biquad.Shelf(HighHz, effects.HighDb, high: true);
        }

        public TrackEffects Effects { get; }
        public Biquad HighPass { get; }
        public Biquad Low { get; }
        public Biquad Mid { get; }
        public Biquad High { get; }
    }
}
