using System.Security.Cryptography;

namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Decoded audio kept on the machine, keyed by the bytes it came from.
/// </summary>
/// <remarks>
/// Keyed by content, never by location, so a moved or downloaded project still finds its decode.
/// </remarks>
public sealed class AudioCache
{
    public const string PcmName = "audio.pcm";
    public const string PeaksName = "peaks.bin";

    public AudioCache(string root)
    {
        Root = root;
    }

    public string Root { get; }

    public static string DefaultRoot(string localAppData)
    {
        // The key alone names the folder beneath Root, so every project on the machine shares one
        // cache.
        return Path.Combine(localAppData, "AppAnimation2d", "audio-cache");
    }

    public static string KeyFor(byte[] data)
    {
        // The first 128 bits of a SHA-256 are plenty for a cache key.
        return Convert.ToHexStringLower(SHA256.HashData(data))[..32];
    }

    public string FolderFor(string key)
    {
        return Path.Combine(Root, key);
    }

    /// <returns>The cached decode, or <see langword="null"/> when either file is missing or does not describe it.</returns>
    /// <remarks>
    /// The frame count of the PCM file must match the peaks file, so a torn write re-decodes rather than misplaying.
    /// </remarks>
    public DecodedAudio? TryLoad(string key)
    {
        var folder = FolderFor(key);
        var pcm = Path.Combine(folder, PcmName);
        var peaksPath = Path.Combine(folder, PeaksName);
        // Both files are required; either alone counts as a miss.
        if (!File.Exists(pcm) || !File.Exists(peaksPath))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(peaksPath);
            var peaks = AudioPeaks.Read(stream);
            // A peaks file that cannot be read is a miss, so the caller decodes again.
            if (peaks is null)
            {
                return null;
            }

            // Interleaved stereo floats: 80000 bytes give 10000 frames, and integer division drops
            // a trailing partial frame.
            var frames = new FileInfo(pcm).Length / sizeof(float) / 2;
            return frames == peaks.Frames ? new DecodedAudio(pcm, frames, peaks) : null;
        }
        catch (IOException)
        {
            // Only I/O failures count as a miss; other exceptions reach the caller.
            return null;
        }
    }
}
