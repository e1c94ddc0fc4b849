namespace AppAnimation2d.Core.Video;

/// <summary>Runs an outside program (ffmpeg) and hands back what it wrote; <see cref="ProcessRunner"/> is the real one.</summary>
public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(ProcessSpec spec, CancellationToken cancellationToken);
}
