using System.Globalization;

namespace AppAnimation2d.Core.Video;

/// <summary>
/// Describes an encode without running it: raw BGRA frames arrive on standard input, an
/// optional music track is a second input, and the result is one output file.
/// </summary>
public static class VideoCommand
{
    public static string[] Build(VideoExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Width, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Height, 2);

        if (!ExportFormats.UsesFfmpeg(options.Format))
        {
            throw new ArgumentException("Ese formato no se hace con FFmpeg.", nameof(options));
        }

        // FFmpeg applies input options to the next -i, so format, pixel layout, size and rate must
        // come before "-i -". "-progress pipe:1" writes progress to stdout.
        var arguments = new List<string>
        {
            "-hide_banner",
            "-loglevel", "error",
            "-nostats",
            "-progress", "pipe:1",
            "-f", "rawvideo",
            "-pix_fmt", "bgra",
            "-s", string.Create(
                CultureInfo.InvariantCulture,
                $"{options.Width}x{options.Height}"),
        };

        // "-" reads the frames from standard input.
        arguments.AddRange(["-r", options.Rate.ForFfmpeg, "-i", "-"]);

        // The music track is input 1, mapped alongside the picture.
        var audio = options.AudioPath;
        if (audio is not null)
        {
            // With explicit -map, only these two streams reach the output.
            arguments.AddRange(["-i", audio, "-map", "0:v:0", "-map", "1:a:0"]);
        }
        else
        {
            arguments.Add("-an");
        }

        arguments.AddRange(Video(options));

        if (options.AudioPath is not null)
        {
            arguments.AddRange(Audio(options.Format));
        }

        // Tagged as BT.709 so players do not guess the color handling.
        arguments.AddRange(
        [
            "-vf", "scale=out_color_matrix=bt709:out_range=tv",
            "-colorspace", "bt709",
            "-color_primaries", "bt709",
            "-color_trc", "bt709",
        ]);

        if (options.Format == ExportFormat.Mp4)
        {
            // Moves the index to the front of the file so playback can start before the whole file
            // is read.
            arguments.AddRange(["-movflags", "+faststart"]);
        }

        // -y overwrites an existing file without asking. The output path must come last.
        arguments.AddRange(["-y", options.Path]);
        return [.. arguments];
    }

    static string[] Video(VideoExportOptions options)
    {
        switch (options.Format)
        {
            // Profile 4 is ProRes 4444, which carries alpha.
            case ExportFormat.ProRes:
                return ["-c:v", "prores_ks", "-profile:v", "4", "-pix_fmt", "yuva444p10le",
                    "-vendor", "apl0"];

            // VP9 with an alpha plane.
            case ExportFormat.WebM:
                // With libvpx-vp9, -b:v 0 together with -crf selects constant-quality mode.
                return ["-c:v", "libvpx-vp9", "-pix_fmt", "yuva420p",
                    "-b:v", "0", "-crf", "30", "-row-mt", "1", "-deadline", "good", "-cpu-used", "4"];

            default:
                return [.. Coded(options), "-pix_fmt", "yuv420p"];
        }
    }

    static string[] Coded(VideoExportOptions options)
    {
        // openh264 gets a keyframe every five frames.
        string[] gop = options.Encoder == "libopenh264" ? ["-g", "5"] : [];
        // A bitrate of zero or below leaves the rate to the encoder's default.
        string[] bitrate = options.BitrateKbps > 0
            ? ["-b:v", options.BitrateKbps.ToString(CultureInfo.InvariantCulture) + "k"]
            : [];
        return ["-c:v", options.Encoder, .. gop, .. bitrate];
    }

    static string[] Audio(ExportFormat format) => format switch
    {
        ExportFormat.ProRes => ["-c:a", "pcm_s24le", "-ar", "48000"],
        ExportFormat.WebM => ["-c:a", "libopus", "-b:a", "160k", "-ar", "48000"],
        _ => ["-c:a", "aac", "-b:a", "192k", "-ar", "48000"],
    };
}
