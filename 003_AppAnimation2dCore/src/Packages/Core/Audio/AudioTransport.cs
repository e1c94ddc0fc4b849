using System.Diagnostics;

namespace AppAnimation2d.Core.Audio;

/// <summary>The playback transport. Every request (play, snippet, stop) is
/// queued and applied from inside the audio callback, so the render state
/// stays confined to a single thread.</summary>
public sealed class AudioTransport
{
    /// <summary>
    /// At 48 kHz this is 5 ms. The same length serves the boundary declick and the stop fade.
    /// </summary>
    public const int DeclickFrames = 240;

    private readonly AudioMixer _mixer = new();
    private readonly float[] _meters = new float[64];

    public AudioMixPlan Plan { get; set; } = AudioMixPlan.Empty;
    public float MonitorGain { get; set; } = 1f;

    /// <summary>
    /// This is a single slot. A newer request replaces one the callback has not taken yet, so only
    /// the latest is applied.
    /// </summary>
    private Request? _pending;
    private Request? _current;
    private long _played;
    private int _seq;
    private long _shared;
    private long _sharedTicks;
    private int _sharedId;
    private int _nextId;
    private float _masterPeak;
    private float _masterRms;
    private long _segmentPlayed;
    private int _fade = -1;

    /// <summary>Plays the current selection, restarting it. Returns the
    /// transport id the frontend shows progress for.</summary>
    public int Play(AudioLoop loop) => Send(new Request(Interlocked.Increment(ref _nextId), loop));

    /// <summary>A short preview of one span; playback stops there by itself.</summary>
    public int Snippet(long start, long length)
        => Send(new Request(Interlocked.Increment(ref _nextId), new AudioLoop(start, start, start + Math.Max(1L, length), Loop: false)));

    /// <summary>
    /// Stop carries id 0. Ids from Play and Snippet start at 1, and Publish reports 0 when nothing
    /// plays.
    /// </summary>
    public void Stop() => Send(new Request(0, default, true));

    private int Send(Request request)
    {
        Volatile.Write(ref _pending, request);
        return request.Id;
    }

    public void ReadMeters(Span<float> tracks, out float masterPeak, out float masterRms)
    {
        int count = Math.Min(tracks.Length, _meters.Length);
        // Exchange with 0 makes each meter the peak held since the previous read. The RMS is not
        // cleared, so the latest value is returned.
        for (int i = 0; i < count; i++) tracks[i] = Interlocked.Exchange(ref _meters[i], 0f);
        masterPeak = Interlocked.Exchange(ref _masterPeak, 0f);
        masterRms = Volatile.Read(in _masterRms);
    }

    private void KeepMeters()
    {
        float[] peaks = _mixer.TrackPeaks;
        for (int i = 0; i < peaks.Length; i++)
            if (peaks[i] > Volatile.Read(in _meters[i])) Volatile.Write(ref _meters[i], peaks[i]);
        if (_mixer.MasterPeak > Volatile.Read(in _masterPeak)) Volatile.Write(ref _masterPeak, _mixer.MasterPeak);
        Volatile.Write(ref _masterRms, _mixer.MasterRms);
    }

    /// <summary>Reads the position of the playing stream: a transport id,
    /// the number of frames produced since it began, and the monotonic time
    /// that figure was taken at.</summary>
    public (int id, long played, long ticks) Position()
    {
        // Seqlock reader. An odd _seq means Publish is mid-write, and a changed _seq means the
        // three values may be mixed, so retry.
        while (true)
        {
            int first = Volatile.Read(in _seq);
            if ((first & 1) != 0) continue;
            var result = (Volatile.Read(in _sharedId), Volatile.Read(in _shared), Volatile.Read(in _sharedTicks));
            if (Volatile.Read(in _seq) == first) return result;
        }
    }

    /// <summary>Fills one hardware block with interleaved stereo f32, from
    /// the audio thread.</summary>
    public void Fill(Span<float> output)
    {
        long now = Stopwatch.GetTimestamp();
        // Requests take effect only at a block boundary, once per callback.
        Request? request = Interlocked.Exchange(ref _pending, null);
        if (request != null)
        {
            // A stop has nothing to fade out of unless something is playing.
            if (request.Stop && _current != null && _fade < 0) _fade = 0;
            // A new play starts at once with no fade. Begin also cancels any stop fade in
            // progress.
            if (!request.Stop) Begin(request);
        }
        bool fadeOut = _fade >= 0;
        // The published count is the frames played before this block, paired with the timestamp
        // taken when the callback started.
        long playedBefore = _played;
        Render(output, fadeOut);
        // The fade advances by whole blocks. With 512-frame blocks a stop completes in one
        // callback, and FadeOut has already zeroed everything past frame 240.
        if (fadeOut && (_fade += output.Length / 2) >= DeclickFrames) { _current = null; _fade = -1; }
        Publish(_current?.Id ?? 0, playedBefore, now);
    }

    private void Begin(Request request)
    {
        _current = request;
        _played = 0;
        _fade = -1;
        _mixer.Reset();
    }

    /// <summary>Renders into a zeroed buffer and walks the loop with it. A
    /// segment boundary inside one callback splits the block rather than
    /// truncating it. Each piece gets the boundary declick.
    /// <paramref name="fadeOut"/> ramps the block along the stop fade toward
    /// silence (the tail of a stop).</summary>
    private void Render(Span<float> output, bool fadeOut = false)
    {
        output.Clear();
        AudioLoop? loop = _current?.Loop;
        if (loop == null) return;
        int frames = output.Length / 2;
        int done = 0;
        while (done < frames)
        {
            long position = loop.Value.Map(_played, out bool ended);
            if (ended) { _current = null; break; }
            // The chunk stops at High, so a loop wrap inside the callback splits the block into
            // pieces instead of cutting it short.
            int chunk = (int)Math.Min(frames - done, loop.Value.High - position);
            Span<float> block = output.Slice(done * 2, chunk * 2);
            _mixer.Render(Plan, position, block);
            KeepMeters();
            // A segment starts at the first block of a request and at every return to Low. head
            // counts frames since then.
            if (_played == 0 || position == loop.Value.Low) _segmentPlayed = _played;
            long head = _played - _segmentPlayed;
            Declick(block, position, loop.Value, head < DeclickFrames, (int)Math.Min(head, DeclickFrames));
            _played += chunk;
            done += chunk;
        }
        // The stop fade is applied after the segment declick, across the whole block.
        if (fadeOut) FadeOut(output, _fade);
        Scale(output, MonitorGain);
    }

    /// <summary>Ramps the head of a block at a segment start and the tail
    /// over the last frames of a loop's span; <paramref name="head"/> is how
    /// many frames of the segment precede this block.</summary>
    private static void Declick(Span<float> block, long position, AudioLoop loop, bool segmentStart, int head)
    {
        int frames = block.Length / 2;
        // Only blocks inside the head ramp or within DeclickFrames of High need a gain.
        if (!segmentStart && loop.High - (position + frames) > DeclickFrames) return;
        for (int i = 0; i < frames; i++)
        {
            long frame = position + i;
            int toEnd = segmentStart ? head + i + 1 : DeclickFrames;
            // Takes the smaller of the head ramp and the distance to High. A frame 60 frames
            // before High gets 60/240 = 0.25.
            float gain = Math.Min(1f, Math.Min(toEnd, loop.High - frame) / (float)DeclickFrames);
            if (gain >= 1f) continue;
            block[i * 2] *= gain;
            block[i * 2 + 1] *= gain;
        }
    }

    /// <summary>Ramps the block to silence over <see cref="DeclickFrames"/>,
    /// <paramref name="from"/> frames into the fade.</summary>
    private static void FadeOut(Span<float> output, int from)
    {
        int frames = output.Length / 2;
        for (int i = 0; i < frames; i++)
        {
            // With from = 0, the first frame gets 239/240 and frame 239 gets 0.
            float gain = Math.Max(0f, 1f - (from + i + 1) / (float)DeclickFrames);
            output[i * 2] *= gain;
            output[i * 2 + 1] *= gain;
        }
    }

    private static void Scale(Span<float> output, float gain)
    {
        if (gain == 1f) return;
        for (int i = 0; i < output.Length; i++) output[i] *= gain;
    }

    private void Publish(int id, long played, long ticks)
    {
        // Seqlock writer. _seq is odd while the three values change and even again afterwards.
        Interlocked.Increment(ref _seq);
        Volatile.Write(ref _sharedId, id);
        Volatile.Write(ref _shared, played);
        Volatile.Write(ref _sharedTicks, ticks);
        Interlocked.Increment(ref _seq);
    }

    private sealed record Request(int Id, AudioLoop Loop, bool Stop = false);
}
