using System;

namespace AppAnimation2d.Core.Video;

/// <summary>
/// Text buffer that keeps only the most recent characters up to a limit.
/// </summary>
internal sealed class BoundedText
{
    private readonly int _limit;
    private readonly System.Text.StringBuilder _text;

    public BoundedText(int limit)
    {
        _limit = limit;
        _text = new();
    }

    /// <summary>Append one already-decoded diagnostic line without letting a chatty
    /// encoder grow the editor's memory.</summary>
    public void AppendLine(string line)
    {
        // One lock guards both appending and ToString, so a reader never sees the buffer between
        // an append and its trim.
        lock (_text)
        {
            _text.AppendLine(line);
            // Drops the oldest characters, so the kept text can begin mid-line. With a limit of 10
            // and 14 characters held, the first 4 go.
            if (_text.Length > _limit) _text.Remove(0, _text.Length - _limit);
        }
    }

    public override string ToString() { lock (_text) return _text.ToString(); }
}

/// <summary>Container choices and each one's constraints.</summary>
public static class ExportFormats
{
    /// <summary>
    /// PngSequence, SpriteSheet, Stems and any other format map to an empty extension.
    /// </summary>
    public static string Extension(ExportFormat format) => format switch
    {
        ExportFormat.Mp4 => ".mp4",
        ExportFormat.ProRes => ".mov",
        ExportFormat.WebM => ".webm",
        ExportFormat.Gif => ".gif",
        _ => "",
    };

    /// <summary>Alpha-capable containers.</summary>
    public static bool SupportsAlpha(ExportFormat format) => format is
        ExportFormat.ProRes or ExportFormat.WebM or ExportFormat.PngSequence or ExportFormat.SpriteSheet;

    /// <summary>Stems have no video stream.</summary>
    public static bool HasVideo(ExportFormat format) => format != ExportFormat.Stems;

    /// <summary>Formats encoded through ffmpeg.</summary>
    public static bool UsesFfmpeg(ExportFormat format)
        => format is ExportFormat.Mp4 or ExportFormat.ProRes or ExportFormat.WebM;

    /// <summary>Rough byte count for the page's file-size line — an estimate, not a
    /// measurement.</summary>
    public static long EstimateBytes(ExportFormat format, int width, int height, FrameRate rate, double seconds, bool audio)
    {
        // Widening before multiplying keeps large sizes from overflowing int. For example,
        // 1920×1080 at 24 fps gives 49,766,400.
        double pixelsPerSecond = (double)width * height * rate.Value;
        // 192 kbps intermediate audio track.
        double intermediateAudio = audio ? seconds * 192_000 / 8 : 0;
        // Mp4 rounds the rate, so 23.976 fps is costed as 24. At 1920×1080 and 24 fps, ProRes
        // comes to 23,887,872 bytes per second before audio.
        double bytes = format switch
        {
            ExportFormat.Mp4 => seconds * Mp4ExportOptions.AutoBitrateKbps(width, height, (int)Math.Round(rate.Value)) * 1000.0 / 8 + intermediateAudio,
            ExportFormat.ProRes => pixelsPerSecond * seconds * 1.6 / 8 * 2.4 + (audio ? seconds * 288_000 : 0),
            ExportFormat.WebM => pixelsPerSecond * seconds * 0.05 / 8 + (audio ? seconds * 20_000 : 0),
            ExportFormat.Gif => pixelsPerSecond * seconds * 0.12,
            ExportFormat.PngSequence => pixelsPerSecond * seconds * 0.6 + seconds * 288_000,
            ExportFormat.SpriteSheet => pixelsPerSecond * seconds * 0.6,
            _ => seconds * 384_000 * 5, // WAV, 48k stereo
        };
        // The cast truncates toward zero.
        return (long)bytes;
    }
}
