namespace AppAnimation2d.Core.Video;

/// <summary>The FFmpeg that was found, and where it was found.</summary>
public sealed record FfmpegLocation(string Path, FfmpegSource Source);
