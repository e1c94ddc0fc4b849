using System.Diagnostics;

namespace AppAnimation2d.Core.Video;

/// <summary>
/// Starts a process and captures its result. Both output streams are read at once so
/// neither fills its pipe and blocks the other. <c>cancellationToken</c> kills the whole
/// process tree.
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    /// <summary>
    /// How much standard output is kept.
    /// </summary>
    const int OutputLimit = 1024 * 1024;

    /// <summary>
    /// How much standard error is kept for a message.
    /// </summary>
    const int ErrorLimit = 64 * 1024;

    /// <summary>
    /// How long a process that has been told to die is waited for before the failure is
    /// passed on.
    /// </summary>
    const int KillWaitMilliseconds = 5000;

    /// <exception cref="FfmpegException">The executable could not be started.</exception>
    public async Task<ProcessResult> RunAsync(ProcessSpec spec, CancellationToken cancellationToken)
    {
        // An already-cancelled call never launches a process.
        cancellationToken.ThrowIfCancellationRequested();

        using var process = new Process { StartInfo = StartInfoFor(spec) };
        try
        {
            // A missing executable is reported as either exception type.
            process.Start();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new FfmpegException(FfmpegFailure.NotFound, exception.Message, exception);
        }

        spec.OnStarted?.Invoke(process.Id);

        var output = new BoundedText(OutputLimit);
        var error = new BoundedText(ErrorLimit);
        // Reading starts before any input is fed. Otherwise a process that writes while it reads
        // could fill a pipe and stall both sides.
        var readers = Task.WhenAll(
            ReadLinesAsync(process.StandardOutput, output, spec.OnOutputLine),
            ReadLinesAsync(process.StandardError, error, spec.OnErrorLine));

        // If the token is already cancelled, Register runs the kill at once. A cancel that lands
        // between the first check and here is therefore not lost.
        using var registration = cancellationToken.Register(() => KillTree(process));

        try
        {
            await FeedAsync(process, spec.Input);
            // On cancellation this throws OperationCanceledException, which goes through the catch
            // below.
            await process.WaitForExitAsync(cancellationToken);
            // This is awaited after exit so that all remaining output is in before the texts are
            // taken.
            await readers;
        }
        catch
        {
            // Cancelled or failed: the tree is killed and given a moment to exit.
            KillTree(process);
            // The wait is bounded, and the original exception is rethrown whether or not the
            // process has exited by then.
            process.WaitForExit(KillWaitMilliseconds);
            throw;
        }

        // A cancel that lands after a normal exit still surfaces as cancellation, not as a result.
        cancellationToken.ThrowIfCancellationRequested();
        return new ProcessResult(process.ExitCode, output.ToString(), error.ToString());
    }

    /// <summary>
    /// The arguments go across as a list so nothing needs quoting, and all three streams
    /// are redirected.
    /// </summary>
    static ProcessStartInfo StartInfoFor(ProcessSpec spec)
    {
        var start = new ProcessStartInfo(spec.FileName)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        for (var index = 0; index < spec.Arguments.Count; index++)
        {
            start.ArgumentList.Add(spec.Arguments[index]);
        }
        return start;
    }

    /// <summary>
    /// Writes the input, if any, and closes standard input so the process sees its end.
    /// </summary>
    static async Task FeedAsync(Process process, Stream? input)
    {
        try
        {
            if (input is not null)
            {
                await input.CopyToAsync(process.StandardInput.BaseStream);
            }
            // Standard input is closed even when there is no input. Otherwise a process reading it
            // would wait forever.
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // The process is gone before it could read all of it; the exit code is the
            // whole answer.
        }
    }

    /// <summary>
    /// Reads one stream to its end, recording and handing each line to <paramref name="onLine"/>
    /// as it arrives so progress is not left until the process returns.
    /// </summary>
    static async Task ReadLinesAsync(StreamReader reader, BoundedText keep, Action<string>? onLine)
    {
        // The output and error readers run concurrently, so their onLine callbacks can run at the
        // same time on different threads.
        while (await reader.ReadLineAsync() is { } line)
        {
            keep.AppendLine(line);
            onLine?.Invoke(line);
        }
    }

    /// <summary>
    /// The whole tree, not just the executable named here; a process that has already
    /// exited is left alone.
    /// </summary>
    static void KillTree(Process process)
    {
        try
        {
            // The check and the catch together cover a process that exits just before the kill.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }
}
