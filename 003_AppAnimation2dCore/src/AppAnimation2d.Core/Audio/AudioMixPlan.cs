namespace AppAnimation2d.Core.Audio;

/// <summary>
/// The immutable mixing plan for one revision of the project: clips sorted by start, one chain per
/// track that has effects, and the master gain.
/// </summary>
public sealed class AudioMixPlan
{
    private AudioMixPlan(MixClip[] clips, TrackChain[] chains, long end, float masterGain)
    {
        Clips = clips;
        Chains = chains;
        End = end;
        MasterGain = masterGain;
        // Computed once per plan, so the mixer's per-block Ducking check is only a property read.
        foreach (var c in clips) { HasSidechain |= c.Sidechain; HasDucked |= c.DuckGain < 1f; }
    }

    public static readonly AudioMixPlan Empty = new(Array.Empty<MixClip>(), Array.Empty<TrackChain>(), 0, 1f);

    public MixClip[] Clips { get; }
    public TrackChain[] Chains { get; }
    public long End { get; }
    public float MasterGain { get; }
    /// <summary>Ducking needs a key and someone to pull down: otherwise every block would pay for the key pass alone.</summary>
    public bool Ducking => HasSidechain && HasDucked;
    private bool HasSidechain { get; }
    private bool HasDucked { get; }

    /// <param name="previous">Last plan: chains survive a rebuild of routed tracks, so a gain move never resets an effect's state.</param>
    public static AudioMixPlan Build(AudioTimeline timeline, Func<Guid, IAudioSource?> sources,
                                     AudioMixPlan? previous = null)
        => Build(timeline, sources, null, honorSolo: true, previous);

    /// <summary>Export honors mutes but ignores solo.</summary>
    public static AudioMixPlan ForExport(AudioTimeline timeline, Func<Guid, IAudioSource?> sources)
        => Build(timeline, sources, null, honorSolo: false, null);

    public static AudioMixPlan Stem(AudioTimeline timeline, Func<Guid, IAudioSource?> sources, AudioTrackKind kind)
        => Build(timeline, sources, kind, honorSolo: false, null);

    private static AudioMixPlan Build(AudioTimeline timeline, Func<Guid, IAudioSource?> sources,
                                      AudioTrackKind? only, bool honorSolo, AudioMixPlan? previous)
    {
        var clips = new List<MixClip>();
        // Indexed by track position to match MixClip.Track. A slot stays null when its track is
        // skipped or has no active effects.
        var chains = new TrackChain[timeline.Tracks.Count];
        // Solo only means something while the playback owner honors it; an export that met a
        // stray solo flag would silently drop every other track.
        bool anySolo = honorSolo && timeline.AnySolo;

        for (int t = 0; t < timeline.Tracks.Count; t++)
        {
            var track = timeline.Tracks[t];
            // Mute wins over solo.
            if (track.Mix.Muted) continue;
            if (anySolo && !track.Mix.Solo) continue;
            if (only is { } k && track.Kind != k) continue;

            // A stem is one kind of track: everyone else is dropped, not muted.
            AddTrack(track, t, mix: only is null, sources, clips);
            if (track.Effects.IsActive)
                // Only the full mix keys on the dialogue chain; stems never duck.
                chains[t] = Chain(track, sidechain: only is null && track.Kind == AudioTrackKind.Dialogue, previous);
        }

        // The mixer stops walking at the first clip past a block, which only holds while clips are
        // in start order.
        clips.Sort(static (a, b) => a.Start.CompareTo(b.Start));

        long end = 0;
        // End is the latest clip end, or 0 when there are no clips.
        foreach (var c in clips) end = Math.Max(end, c.End);

        // Stems render at unity rather than through the master fader.
        return new AudioMixPlan(clips.ToArray(), chains, end,
                                only is null ? AudioGain.ToLinear(timeline.MasterDb) : 1f);
    }

    private static TrackChain Chain(AudioTrack track, bool sidechain, AudioMixPlan? previous)
    {
        TrackChain? survivor = null;
        if (previous is not null)
            foreach (var c in previous.Chains) { if (c?.Owner == track) survivor = c; }
        survivor ??= new TrackChain(track);
        // A reused chain still takes the current effect settings.
        survivor.Configure(track.Effects);
        survivor.Sidechain = sidechain;
        return survivor;
    }

    private static void AddTrack(AudioTrack track, int index, bool mix, Func<Guid, IAudioSource?> sources,
                                 List<MixClip> clips)
    {
        // The track fader and each clip's own gain are multiplied here, once, never in the
        // mixer's loop - and panned once, never per clip.
        float gain = AudioGain.ToLinear(track.Mix.VolumeDb);

        // The centre is unity; each side keeps its own channel at full level and drains the
        // opposite one.
        float pan = track.Mix.Pan;
        // Pan 0.5 gives left 0.5 and right 1, while pan -1 silences the right channel.
        float left = pan <= 0f ? 1f : 1f - pan;
        float right = pan >= 0f ? 1f : 1f + pan;

        // Dialogue is the key in the full mix, so it is never pulled down itself.
        bool sidechain = mix && track.Kind == AudioTrackKind.Dialogue;
        // A duck gain of 1 means the clip is never pulled down. The negated comparison also treats
        // a NaN depth as no ducking.
        float duckGain = !mix || sidechain || !(track.Mix.DuckDb > 0f) ? 1f : AudioGain.ToLinear(-track.Mix.DuckDb);

        for (int i = 0; i < track.Clips.Count; i++)
        {
            var c = track.Clips[i];
            var source = sources(c.AssetId);
            if (source is null) continue;

            float g = gain * AudioGain.ToLinear(c.GainDb);

            // An overlap crossfades on its own: each clip fades over at least the span it shares
            // with its neighbour.
            long overlapIn = i > 0 ? track.Clips[i - 1].End - c.Start : 0;
            long overlapOut = i + 1 < track.Clips.Count ? c.End - track.Clips[i + 1].Start : 0;

            clips.Add(new MixClip(
                source,
                c.Start,
                c.SourceIn,
                c.Length,
                g * left,
                g * right,
                Math.Clamp(Math.Max(c.FadeIn, overlapIn), 0, c.Length),
                Math.Clamp(Math.Max(c.FadeOut, overlapOut), 0, c.Length),
                c.Envelope,
                index,
                sidechain,
                duckGain));
        }
    }
}
