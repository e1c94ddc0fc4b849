namespace AppAnimation2d.Core.Audio;

/// <summary>A decoded source, normalized to the engine format and cached as a raw
/// float file, with its frame count and peaks.</summary>
public sealed record DecodedAudio(string PcmPath, long Frames, AudioPeaks Peaks);
