using System.Globalization;
using System.Text.RegularExpressions;

namespace AppAnimation2d.Core.Audio;

public static partial class AudioDecodeCommand
{
    /// <summary>
    /// No output is given. Only the stream report that ffmpeg writes to stderr is used.
    /// </summary>
    public static string[] Probe(string input)
        => ["-hide_banner", "-i", input];

    /// <summary>
    /// La primera pista de audio en el informe de ffmpeg, con su disposición de canales.
    /// </summary>
    [GeneratedRegex(@"Stream #\d+:\d+[^:\n]*: Audio: [^,\n]+, \d+ Hz, (?<layout>[^,\n]+)")]
    private static partial Regex FirstAudio();

    public static bool IsMono(string probeError)
    {
        var found = FirstAudio().Match(probeError);
        // A report with no matching audio line counts as not mono, and the source is then decoded
        // without pan.
        return found.Success && found.Groups["layout"].Value is "mono" or "1 channels";
    }

    /// <summary>
    /// El flujo crudo del mezclador: f32 estéreo intercalado a 48 kHz. Una fuente
    /// mono se copia con el mismo nivel en ambos canales.
    /// </summary>
    public static string[] Build(string input, string output, bool mono = false)
    {
        // -map 0:a:0 decodes the same first audio stream whose layout the probe read.
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "error",
            "-i", input,
            "-map", "0:a:0", "-vn", "-sn", "-dn",
        };
        // The pan copies channel 0 into both outputs at unity, with no mixdown attenuation.
        if (mono) args.AddRange(["-af", "pan=stereo|c0=c0|c1=c0"]);
        args.AddRange(
        [
            "-acodec", "pcm_f32le", "-f", "f32le", "-ac", 2.ToString(CultureInfo.InvariantCulture),
            "-ar", 48000.ToString(CultureInfo.InvariantCulture),
            "-y", output,
        ]);
        return args.ToArray();
    }

    /// <summary>
    /// FLAC del bruto del mezclador, sin filtrar.
    /// </summary>
    public static string[] EncodeFlac(string pcm, string output)
        =>
        [
            "-hide_banner", "-loglevel", "error",
            "-f", "f32le", "-ar", 48000.ToString(CultureInfo.InvariantCulture),
            "-ac", 2.ToString(CultureInfo.InvariantCulture),
            "-i", pcm,
            "-c:a", "flac", "-sample_fmt", "s32",
            "-y", output,
        ];

    public const string FlacExtension = ".flac";
}
