namespace AppAnimation2d.Core.Audio;

/// <summary>The live-play microphone path, as an anchored take. Input is written
/// into a stereo ring anchored on the playback stream's played-frames counter,
/// and a writer thread drains it as 32-bit float.
///
/// The ring is single-producer (the render callback) and single-consumer (the
/// writer thread).</summary>
public sealed class CaptureTake
{
    public const int RingSeconds = 10;

    /// <summary>
    /// 48000 × 2 × 10 = 960000 floats, which is ten seconds of stereo.
    /// </summary>
    private readonly float[] _ring = new float[48000 * 2 * RingSeconds];
    private long _written;
    private long _read;
    private long _dropped;
    private float _peak;

    /// <summary>The playback frame count at this take's frame zero, or -1
    /// before the playback stream has reported one.</summary>
    private long _anchor = -1;
    public long Anchor => Volatile.Read(ref _anchor);

    /// <summary>Frames thrown away because the writer fell a full ring behind.</summary>
    public long DroppedFrames => Volatile.Read(ref _dropped);

    /// <summary>
    /// _written and _read count floats, not frames.
    /// </summary>
    public long Frames => Volatile.Read(ref _written) / 2L;

    /// <summary>Called from the render callback. Drops what does not fit,
    /// and counts it.</summary>
    public void Write(ReadOnlySpan<float> input, int channels, long playedNow)
    {
        if (channels <= 0) return;
        int frames = input.Length / channels;
        if (Volatile.Read(ref _anchor) < 0)
        {
            if (playedNow < 0) return; // no stream yet
            // Frame zero of the take lines up with playback frame playedNow minus this block's
            // length.
            Volatile.Write(ref _anchor, playedNow - frames);
        }
        long written = _written;
        // A block that does not fit is dropped whole, so unread samples are never overwritten.
        if (written - Volatile.Read(ref _read) + frames * 2L > _ring.Length)
        {
            Interlocked.Add(ref _dropped, frames);
            return;
        }
        // Stored as a stereo pair; a mono input fills both channels.
        float peak = 0;
        for (int f = 0; f < frames; f++)
        {
            // Only the first two channels are kept. Any further channels are ignored.
            float mono = input[f * channels];
            float right = channels > 1 ? input[f * channels + 1] : mono;
            _ring[(written + f * 2L) % _ring.Length] = mono;
            _ring[(written + f * 2L + 1) % _ring.Length] = right;
            peak = Math.Max(peak, Math.Max(Math.Abs(mono), Math.Abs(right)));
        }
        // The new _written is published after the samples, so the writer thread never reads
        // unfilled slots.
        Volatile.Write(ref _written, written + frames * 2L);
        if (peak > Volatile.Read(ref _peak)) Volatile.Write(ref _peak, peak);
    }

    /// <summary>Reads and clears the level since the last call.</summary>
    public float TakePeak() => Interlocked.Exchange(ref _peak, 0);

    /// <summary>Writer thread only. Copies what the take holds past the last
    /// drain as 32-bit float through the scratch buffer into the target.</summary>
    public int Drain(Stream target, byte[] scratch)
    {
        // A 4096-byte scratch moves at most 1024 floats, which is 512 frames.
        int available = (int)Math.Min(Volatile.Read(ref _written) - _read, scratch.Length / 4);
        for (int i = 0; i < available; i++) BitConverter.TryWriteBytes(scratch.AsSpan(i * 4), _ring[(_read + i) % _ring.Length]);
        target.Write(scratch, 0, available * 4);
        // _read advances only after target.Write returns. If the write throws, the same samples
        // are drained again.
        Volatile.Write(ref _read, _read + available);
        return available;
    }
}
