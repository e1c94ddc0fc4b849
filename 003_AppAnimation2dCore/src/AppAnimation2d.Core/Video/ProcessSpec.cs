namespace AppAnimation2d.Core.Video;

/// <summary>
/// What to start and what to do with its output. Nothing here is interpreted; what counts
/// as a failure is the caller's to decide.
/// </summary>
/// <param name="OnStarted">
/// The process's id, the moment the start succeeds and before anything has been read, for a
/// caller that needs to reach the running process while this call is still waiting.
/// </param>
public sealed record ProcessSpec(
    string FileName,
    IReadOnlyList<string> Arguments,
    Stream? Input = null,
    Action<string>? OnOutputLine = null,
    Action<string>? OnErrorLine = null,
    Action<int>? OnStarted = null);
