namespace AppAnimation2d.Core.Audio;

/// <summary>
/// A file kept inside the document, addressed by its id.
/// </summary>
/// <remarks>
/// <see cref="Extension"/> is cleaned on the way in — lowercased, leading dots stripped, at most eight characters —
/// so <c>.PNG</c> and <c>png</c> are the same, and anything unusable becomes <c>.bin</c>.
/// </remarks>
public sealed class AudioAsset
{
    /// <summary>The longest extension kept.</summary>
    private const int MaxExtension = 8;

    public AudioAsset(Guid id, string name, string extension, byte[] data)
    {
        Id = id;
        Name = name;
        Extension = CleanExtension(extension);
        Data = data;
    }

    public Guid Id { get; }

    public string Name { get; }

    public string Extension { get; }

    public byte[] Data { get; }

    public AudioVariant Variant { get; init; }

    public long LengthSamples { get; private set; }

    public void SetLength(long samples)
    {
        // A negative length is stored as zero.
        LengthSamples = Math.Max(0, samples);
    }

    /// <summary>Lowercased, leading dots stripped, length-capped, and <c>.bin</c> when nothing usable remains.</summary>
    private static string CleanExtension(string extension)
    {
        var cleaned = extension.TrimStart('.').ToLowerInvariant();
        // Empty, longer than eight, or holding any non-ASCII letter or digit falls back to .bin;
        // "..PNG" becomes ".png", but ".tar.gz" keeps an inner dot and becomes ".bin".
        return cleaned.Length is > MaxExtension or 0 || cleaned.Any(static c => !char.IsAsciiLetterOrDigit(c))
            ? ".bin"
            : "." + cleaned;
    }
}
