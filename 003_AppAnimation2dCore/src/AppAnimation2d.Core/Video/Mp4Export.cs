using System.Globalization;

namespace AppAnimation2d.Core.Video;

/// <summary>
/// Pure argument building and progress parsing for the MP4 export, kept free of process and
/// hardware concerns so each is testable on its own.
/// </summary>
public static class Mp4Command
{
    private const string VaapiDevice = "/dev/dri/renderD128";

    /// <summary>
    /// Encodes one generated black frame to the null muxer, so only whether this encoder opens is
    /// tested.
    /// </summary>
    public static string[] Probe(string encoder)
    {
        var vaapi = encoder == "h264_vaapi";
        var command = new List<string>(20) { "-hide_banner", "-loglevel", "error" };
        if (vaapi)
        {
            command.AddRange(["-vaapi_device", VaapiDevice]);
        }
        command.AddRange(["-f", "lavfi", "-i", "color=black:s=256x256:r=30", "-frames:v", "1", "-c:v", encoder]);
        command.AddRange(vaapi ? ["-vf", "format=nv12,hwupload"] : ["-pix_fmt", "yuv420p"]);
        command.AddRange(["-f", "null", "-"]);
        return command.ToArray();
    }

    public static string[] Build(Mp4ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Width, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Height, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Fps, 1);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Encoder);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Path);

        // -progress writes key=value lines to stdout for Mp4ProgressParser; -nostats keeps the
        // stats line off stderr.
        var command = new List<string>(32) { "-hide_banner", "-loglevel", "error", "-nostats", "-progress", "pipe:1" };
        var vaapi = options.Encoder == "h264_vaapi";
        if (vaapi)
        {
            // The encoder feeds on a GPU device, so it has to be named before the -f/-i input it converts.
            command.AddRange(["-vaapi_device", VaapiDevice]);
        }
        // Frames come on stdin as raw BGRA, so the writer must send exactly Width*Height*4 bytes
        // per frame. At 1920x1080 that is 8,294,400 bytes.
        command.AddRange(["-f", "rawvideo", "-pix_fmt", "bgra", "-s", string.Create(CultureInfo.InvariantCulture, $"{options.Width}x{options.Height}"),
            "-r", options.Fps.ToString(CultureInfo.InvariantCulture), "-i", "-"]);

        if (options.AudioPath is { } audio)
        {
            // Audio is the second input; video is taken from the stdin input 0.
            command.AddRange(["-i", audio, "-map", "0:v:0", "-map", "1:a:0"]);
        }
        else
        {
            command.Add("-an");
        }

        command.AddRange(["-c:v", options.Encoder]);
        // openh264 gets a keyframe forced every few frames; the other encoders place keyframes themselves.
        if (options.Encoder == "libopenh264")
        {
            command.AddRange(["-g", "5"]);
        }
        // Zero or less leaves the bitrate to the encoder.
        if (options.BitrateKbps > 0)
        {
            command.AddRange(["-b:v", options.BitrateKbps.ToString(CultureInfo.InvariantCulture) + "k"]);
        }
        command.AddRange(vaapi ? ["-vf", "format=nv12,hwupload"] : ["-pix_fmt", "yuv420p"]);
        if (options.AudioPath is not null)
        {
            command.AddRange(["-c:a", "aac", "-b:a", options.AudioBitrateKbps.ToString(CultureInfo.InvariantCulture) + "k", "-ar", "48000"]);
        }

        // The output path must stay the last argument.
        command.AddRange(["-movflags", "+faststart", "-y", options.Path]);
        return command.ToArray();
    }
}

public sealed record FfmpegSearch(
    string BaseDirectory,
    string LocalAppData,
    string Rid,
    string ExecutableName,
    string? EnvironmentValue,
    string? PathValue,
    Func<string, bool> FileExists)
{
    public const string EnvironmentVariable = "APPANIMATION2D_FFMPEG";

    public static FfmpegSearch FromSystem() => new(
        AppContext.BaseDirectory,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        FfmpegPackage.CurrentRid(),
        FfmpegPackage.CurrentExecutableName,
        Environment.GetEnvironmentVariable(EnvironmentVariable),
        Environment.GetEnvironmentVariable("PATH"),
        File.Exists);
}

public sealed record Mp4ExportOptions(
    int Width,
    int Height,
    int Fps,
    string Encoder,
    int BitrateKbps,
    string Path,
    string? AudioPath = null,
    int AudioBitrateKbps = 192)
{
    private const int MinAutoKbps = 1_000;
    private const int MaxAutoKbps = 40_000;
    private const double BitsPerPixel = 0.12;

    /// <summary>
    /// Clears the low bit, since 4:2:0 chroma halves both dimensions; the floor is 2. For example,
    /// 1919 becomes 1918 and 1 becomes 2.
    /// </summary>
    public static int Even(int size) => Math.Max(2, size & ~1);

    /// <summary>
    /// A default bitrate from a fixed number of bits per pixel and frame, clamped between a floor
    /// and a cap so small and very large canvases stay within sensible bounds.
    /// </summary>
    public static int AutoBitrateKbps(int width, int height, int fps) =>
        (int)Math.Clamp((double)width * height * fps * BitsPerPixel / 1000.0, MinAutoKbps, MaxAutoKbps);
}

public readonly record struct Mp4Progress(int Frames, int Total, double Seconds)
{
    /// <summary>
    /// A non-positive total gives 0 instead of dividing by zero.
    /// </summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Frames / Total, 0, 1) : 0;
}

/// <summary>
/// Reads ffmpeg's <c>-progress pipe:1</c> output — repeated <c>key=value</c> lines ending each tick
/// with <c>progress=continue|end</c>, times in microseconds — into a per-frame progress callback.
/// </summary>
public sealed class Mp4ProgressParser(int total, Action<Mp4Progress> report)
{
    private const double MicrosecondsPerSecond = 1_000_000.0;

    private int _frames;
    private double _seconds;

    public void Feed(string line)
    {
        var separator = line.IndexOf('=');
        // Skips lines with no '=' or an empty key.
        if (separator <= 0)
        {
            return;
        }
        var key = line.AsSpan(0, separator).Trim();
        var value = line.AsSpan(separator + 1).Trim();
        // NumberStyles.None rejects signs and "N/A", so those ticks keep the previous value.
        if (key.SequenceEqual("frame") && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var frame))
        {
            _frames = frame;
        }
        else if (key.SequenceEqual("out_time_us") && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var microseconds))
        {
            _seconds = microseconds / MicrosecondsPerSecond;
        }
        else if (key.SequenceEqual("progress"))
        {
            // Each progress line reports the latest frame and time seen. Frames are capped at
            // total so an overshoot cannot pass 100%.
            report(new Mp4Progress(Math.Min(_frames, total), total, _seconds));
        }
    }
}

public sealed record ProcessResult(int ExitCode, string Output, string Error);
