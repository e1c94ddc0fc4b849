namespace AppAnimation2d.Core;

/// <summary>
/// Writes the report of an unhandled exception to a file, whatever the origin. So that a
/// crash doesn't hide a second crash — an unwritable folder, a permission error —
/// <see cref="Write"/> swallows only filesystem errors and reports them as null.
/// </summary>
public static class CrashLog
{
    /// <remarks>
    /// How many reports are kept next to each other. A crash that fails in a loop — a handler
    /// that throws over and over — can't fill the disk of the person who suffers it.
    /// </remarks>
    public const int MaxFiles = 10;

    private const string Prefix = "crash-";

    /// <remarks>Where the files go by default: %LOCALAPPDATA%\AppAnimation2d\logs.</remarks>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AppAnimation2d", "logs");

    /// <summary>
    /// Saves an exception's report and returns its path, or null when the folder can't be
    /// reached — an exception is already on screen and this is only a plus, never a second one.
    /// </summary>
    public static string? Write(
        Exception error, string source, string version, DateTime now, string? folder = null)
    {
        // A null exception is a caller error, not a disk error, so it throws instead of turning
        // into null.
        ArgumentNullException.ThrowIfNull(error);
        try
        {
            // The default folder is resolved inside the try, so a path error there also ends in
            // null.
            folder ??= DefaultFolder;
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            var path = UniquePath(folder, now);
            File.WriteAllText(path, Describe(error, source, version, now), System.Text.Encoding.UTF8);
            // Pruning runs after the write, so the new report counts toward MaxFiles.
            Prune(folder);
            return path;
        }
        catch (Exception disk) when (disk is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // The caller gets no path and goes on showing the original exception.
            return null;
        }
    }

    /// <remarks>
    /// The text the file holds: the app's version, the system and the runtime — a report
    /// without them is of little use — and after a blank line, the exception itself, whose
    /// <see cref="Exception.ToString"/> carries the stack trace.
    /// </remarks>
    public static string Describe(Exception error, string source, string version, DateTime now) =>
        $"Motloop {version}\n" +
        $"Fecha: {now:yyyy-MM-dd HH:mm:ss}\n" +
        $"Sistema: {System.Runtime.InteropServices.RuntimeInformation.OSDescription} " +
        $"({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})\n" +
        $".NET: {Environment.Version}\n" +
        $"Origen: {source}\n" +
        "\n" +
        error;

    // Two crashes in the same second — a handler that throws in a loop — share the
    // timestamp; the suffix keeps them apart instead of the second overwriting the first.
    private static string UniquePath(string folder, DateTime now)
    {
        // Zero-padded year-month-day and 24-hour time, so across seconds the name order matches
        // the time order.
        var stamp = Path.Combine(folder, $"{Prefix}{now:yyyyMMdd-HHmmss}");
        var path = stamp + ".txt";
        // The plain name is taken first, then "-2", "-3" and so on until one is free.
        for (var n = 2; File.Exists(path); n++)
            path = $"{stamp}-{n}.txt";
        return path;
    }

    // The timestamp makes them sort by date by name alone, oldest first.
    private static void Prune(string folder)
    {
        // The prefix keeps other files in the folder out of the count.
        var logs = Directory.GetFiles(folder, Prefix + "*.txt");
        if (logs.Length <= MaxFiles) return;
        Array.Sort(logs, StringComparer.Ordinal);
        // Removes only the surplus at the front. With 12 reports, indices 0 and 1 go and 10
        // remain.
        for (var i = 0; i < logs.Length - MaxFiles; i++)
            File.Delete(logs[i]);
    }
}
