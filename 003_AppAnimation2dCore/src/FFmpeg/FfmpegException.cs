namespace AppAnimation2d.Core.Video;

/// <summary>Why the external FFmpeg could not do what was asked.</summary>
public sealed class FfmpegException(FfmpegFailure failure, string detail, Exception? inner = null)
    : Exception(detail, inner)
{
    /// <summary>
    /// Lets callers branch on the kind of failure without reading the message.
    /// </summary>
    public FfmpegFailure Failure { get; } = failure;
}
