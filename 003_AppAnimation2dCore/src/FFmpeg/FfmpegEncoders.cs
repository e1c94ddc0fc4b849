namespace AppAnimation2d.Core.Video;

/// <summary>Lists the H.264 encoders a FFmpeg build carries and picks one.</summary>
/// <remarks>
/// The lgpl build this app downloads has no `libx264` at all — asking for it would fail with
/// "Unknown encoder".
/// </remarks>
public sealed class FfmpegEncoders
{
    /// <summary>
    /// The hardware encoders, tried in order.
    /// Which one a computer has is part of the hardware profile,
    /// so it is chosen once per FFmpeg build rather than once per export.
    /// </summary>
    private static readonly string[] Hardware =
    [
        "h264_nvenc", "h264_qsv", "h264_amf", "h264_mf", "h264_vaapi", "h264_videotoolbox",
    ];

    /// <summary>
    /// Software encoders, tried in order only after no hardware encoder opens. Choose throws when
    /// neither is in the build.
    /// </summary>
    private static readonly string[] SoftwareOrder = [Software, "libx264"];

    /// <summary>
    /// `-encoders` prints the table Parse reads, and `-hide_banner` keeps the build banner out of
    /// that output.
    /// </summary>
    private static readonly string[] ListArguments = ["-hide_banner", "-encoders"];

    // Short: the question is whether the device opens at all,
    // not whether it is fast enough to record with.
    private static readonly TimeSpan ProbeLimit = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Both caches are keyed by the executable path, ignoring case, so each path is listed and
    /// probed at most once per instance.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Nothing in this class removes an entry, so an encoder that later fails is replaced through
    /// FallbackAsync, not by probing again.
    /// </summary>
    private readonly Dictionary<string, string> _chosen = new(StringComparer.OrdinalIgnoreCase);
    private readonly IProcessRunner _runner;


    public FfmpegEncoders(IProcessRunner runner)
    {
        _runner = runner;
    }

    /// <summary>The software encoder this app uses when the video has to read back.</summary>
    public const string Software = "libopenh264";

    /// <summary>
    /// Every fifth frame is a keyframe, so reading back any frame
    /// re-decodes only a few from the nearest one.
    /// </summary>
    public const string SoftwareKeyInterval = "5";

    /// <summary>Asks FFmpeg which encoders it carries, and reads the table.</summary>
    public async Task<IReadOnlySet<string>> ListAsync(string ffmpegPath, CancellationToken cancellationToken = default)
    {
        // A failed listing throws before anything is cached, so the next call runs FFmpeg again.
        if (_cache.TryGetValue(ffmpegPath, out var cached))
        {
            return cached;
        }

        var result = await _runner
            .RunAsync(new ProcessSpec(ffmpegPath, ListArguments), cancellationToken);
        // With a non-zero exit the table cannot be trusted; FFmpeg's error text becomes the
        // detail.
        if (result.ExitCode != 0)
        {
            throw new FfmpegException(FfmpegFailure.NoEncoder, result.Error);
        }

        var parsed = Parse(result.Output);
        _cache[ffmpegPath] = parsed;
        return parsed;
    }

    /// <summary>
    /// Blank lines, the header, the legend, and audio or subtitle rows are dropped, so empty output
    /// gives an empty set. Names compare case-sensitively.
    /// </summary>
    public static HashSet<string> Parse(string output)
    {
        var encoders = new HashSet<string>(StringComparer.Ordinal);
        // TrimEntries also strips the '\r' of Windows line ends from each field.
        foreach (string line in output.Split('\n'))
        {
            // " V....D libopenh264       OpenH264 H.264 codec"
            string[] fields = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // Six letters of flags starting with V, and a name that is not the
            // legend's "=" — that is the table of video encoders, and nothing else is.
            if (fields.Length >= 2 && fields[0].Length == 6 && fields[0][0] == 'V' && fields[1] != "=")
            {
                encoders.Add(fields[1]);
            }
        }

        return encoders;
    }

    /// <summary>The first encoder this app wants that the build carries.</summary>
    public static string Choose(IReadOnlySet<string> available)
    {
        // libopenh264 wins over libx264 when a build carries both.
        for (int i = 0; i < SoftwareOrder.Length; i++)
        {
            if (available.Contains(SoftwareOrder[i]))
            {
                return SoftwareOrder[i];
            }
        }

        throw new FfmpegException(FfmpegFailure.NoEncoder, "No H.264 software encoder in this FFmpeg build.");
    }

    /// <summary>The software encoder this build carries, or the default one.</summary>
    public static string SoftwareFrom(IReadOnlySet<string> available)
    {
        // Same order as Choose, but this never throws. With neither listed, libopenh264 is still
        // returned as a name to try.
        for (int i = 0; i < SoftwareOrder.Length; i++)
        {
            if (available.Contains(SoftwareOrder[i]))
            {
                return SoftwareOrder[i];
            }
        }

        return Software;
    }

    /// <summary>The encoder to use on this computer — the first hardware one that opens, else software.</summary>
    public async Task<string> ChooseAsync(string ffmpegPath, CancellationToken cancellationToken = default)
    {
        if (_chosen.TryGetValue(ffmpegPath, out var value))
        {
            return value;
        }

        // Listing comes first, so only encoders the build names are probed. A listing failure
        // propagates and nothing is cached.
        var available = await ListAsync(ffmpegPath, cancellationToken);
        string chosen = await FirstWorkingHardwareAsync(ffmpegPath, available, cancellationToken)
            ?? Choose(available);

        // Cached even when software was picked, so hardware probes run once per path.
        _chosen[ffmpegPath] = chosen;
        return chosen;
    }

    /// <summary>An encoder name has to be verified, not just listed.</summary>
    private async Task<string?> FirstWorkingHardwareAsync(
        string ffmpegPath, IReadOnlySet<string> available, CancellationToken cancellationToken)
    {
        // The array order decides which encoder wins when several open. Each probe may run up to
        // ProbeLimit, so six listed encoders that all hang take 6 × 15 s = 90 s.
        foreach (string encoder in Hardware)
        {
            if (available.Contains(encoder) && await WorksAsync(ffmpegPath, encoder, cancellationToken))
            {
                return encoder;
            }
        }

        return null;
    }

    private async Task<bool> WorksAsync(
        string ffmpegPath, string encoder, CancellationToken cancellationToken)
    {
        // The probe gets its own limit on top of the caller's,
        // so a device that hangs cannot hold up the export.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(ProbeLimit);
        try
        {
            var result = await _runner.RunAsync(
                new ProcessSpec(ffmpegPath, Mp4Command.Probe(encoder)), limit.Token);

            // Exit 0 with the message is the encoder, not the machine —
            // so the message needs the exit code to mean anything.
            return result.ExitCode == 0
                && !result.Error.Contains("Nothing was written", StringComparison.Ordinal);
        }

        // Ours gave out, not the caller's. The encoder failed its test, and
        // software stands in — the video is exported all the same.
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets the caller's own cancellation propagate instead of being read as a
            // failed probe.
            return false;
        }

        // FFmpeg could not be run for this encoder; it counts as not working.
        catch (FfmpegException)
        {
            return false;
        }
    }

    /// <summary>The software encoder to use when this one has failed, or null if there is none.</summary>
    public async Task<string?> FallbackAsync(
        string ffmpegPath, string failed, CancellationToken cancellationToken = default)
    {
        string? software;
        try
        {
            // If the listing itself fails, libopenh264 is still offered below.
            software = SoftwareFrom(await ListAsync(ffmpegPath, cancellationToken));
        }
        catch (FfmpegException)
        {
            software = Software;
        }

        // Null when the software pick is the encoder that just failed, so the caller stops instead
        // of retrying it.
        return software == failed ? null : software;
    }
}
