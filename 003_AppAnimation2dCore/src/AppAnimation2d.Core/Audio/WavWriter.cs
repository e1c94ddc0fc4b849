using System;
using System.Buffers.Binary;
using System.IO;

namespace AppAnimation2d.Core.Audio;

public enum WavFormat
{
    /// <summary>24-bit integer: common record in video and archive.</summary>
    Pcm24,
    /// <summary>32-bit float: passes the mix intact (above 0 dB).</summary>
    Float32,
    /// <summary>16-bit integer: CD quality, what every player reads.</summary>
    Pcm16,

    PcmInt16 = Pcm16,
    Float32Wave = Float32,
}

/// <summary>
/// WAV writer that streams to disk: writes a “placeholder” header, the samples, and then
/// updates it with the real size — so that it doesn't need the entire mix in memory.
/// </summary>
public static class WavWriter
{
    /// <summary>
    /// The canonical RIFF header: a 16-byte fmt chunk directly followed by data.
    /// </summary>
    public const int HeaderBytes = 44;

    public static int BytesPerSample(WavFormat format) => format switch { WavFormat.Pcm24 => 3, WavFormat.Pcm16 => 2, _ => 4 };

    public static void WriteHeader(Stream target, long frames, WavFormat format)
    {
        int bytes = BytesPerSample(format);
        // Always two channels, so a frame is 6 bytes for Pcm24, 4 for Pcm16 and 8 for Float32.
        int blockAlign = 2 * bytes;
        long dataBytes = frames * blockAlign;
        // The RIFF size counts everything after its first 8 bytes and must fit a uint32. At 48 kHz
        // Pcm24 stereo (288,000 bytes/s) that limit is about 4.1 hours.
        if (dataBytes + HeaderBytes - 8 > uint.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(frames), "El WAV pasaría de 4 GB.");

        Span<byte> h = stackalloc byte[HeaderBytes];
        "RIFF"u8.CopyTo(h);
        BinaryPrimitives.WriteUInt32LittleEndian(h[4..], (uint)(dataBytes + HeaderBytes - 8));
        "WAVEfmt "u8.CopyTo(h[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(h[16..], 16);
        // Format tag 3 is IEEE float; 1 is integer PCM.
        BinaryPrimitives.WriteInt16LittleEndian(h[20..], (short)(format == WavFormat.Float32 ? 3 : 1));
        BinaryPrimitives.WriteInt16LittleEndian(h[22..], 2);
        // The sample rate is fixed at 48 kHz, and the byte rate follows from it.
        BinaryPrimitives.WriteInt32LittleEndian(h[24..], 48000);
        BinaryPrimitives.WriteInt32LittleEndian(h[28..], 48000 * blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(h[32..], (short)blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(h[34..], (short)(bytes * 8));
        "data"u8.CopyTo(h[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(h[40..], (uint)dataBytes);
        target.Write(h);
    }

    /// <summary>Converts the mix to the chosen format. <paramref name="scratch"/> is reused between chunks.</summary>
    public static void WriteSamples(Stream target, ReadOnlySpan<float> samples, WavFormat format, byte[] scratch)
    {
        // scratch must hold samples.Length × bytes per sample, or AsSpan throws.
        int bytes = samples.Length * BytesPerSample(format);
        Span<byte> o = scratch.AsSpan(0, bytes);
        if (format == WavFormat.Float32)
        {
            // Float output keeps values beyond ±1, and NaN, unchanged.
            for (int i = 0; i < samples.Length; i++)
                BinaryPrimitives.WriteSingleLittleEndian(o[(i * 4)..], samples[i]);
        }
        else if (format == WavFormat.Pcm16)
        {
            // NaN and infinity become silence. Scaling by 32767 maps -1 to -32767, so -32768 is
            // never written.
            for (int i = 0; i < samples.Length; i++)
                BinaryPrimitives.WriteInt16LittleEndian(o[(i * 2)..],
                    (short)MathF.Round(Math.Clamp(float.IsFinite(samples[i]) ? samples[i] : 0f, -1f, 1f) * 32_767f));
        }
        else
        {
            // 24-bit: the low three bytes of the scaled integer, little-endian.
            for (int i = 0; i < samples.Length; i++)
                WriteInt24(o[(i * 3)..], samples[i]);
        }
        target.Write(o);
    }

    private static void WriteInt24(Span<byte> target, float sample)
    {
        // 8,388,607 is 2^23 − 1, the 24-bit counterpart of 32767.
        int v = (int)MathF.Round(Math.Clamp(float.IsFinite(sample) ? sample : 0f, -1f, 1f) * 8_388_607f);
        // The byte casts keep the low eight bits and >> is arithmetic, so negative samples come
        // out as 24-bit two's complement.
        target[0] = (byte)v;
        target[1] = (byte)(v >> 8);
        target[2] = (byte)(v >> 16);
    }
}
