using System.Globalization;

namespace AppAnimation2d.Core;

/// <summary>Converting a clip span: storage is frames; the other units follow the project frame rate and accept the value typed back in.</summary>
public static class TimelineLength
{
    /// <summary>The frames a span of this many seconds covers, rounded to whole frames and clamped to 1..100000.</summary>
    public static int FramesFor(double seconds, int fps)
    {
        // An fps of zero or less counts as 1; 2.5 s at 24 fps gives 60 frames, and 0.01 s rounds
        // to 0, then clamps to 1.
        return (int)Math.Clamp(Math.Round(seconds * Math.Max(1, fps)), 1d, 100_000d);
    }

    /// <summary>A span in seconds.</summary>
    public static double SecondsOf(int frames, int fps)
    {
        return (double)frames / Math.Max(1, fps);
    }

    /// <summary>Reads the text as typed: a number in the given unit ("3" or "3,5") or "m:ss" (timecode, not for frames); the frame count back out when it is at least 1.</summary>
    public static bool TryParse(string text, LengthUnit unit, int fps, out int frames)
    {
        frames = 0;
        // Commas become points so "3,5" parses under the invariant culture.
        string t = (text ?? "").Trim().Replace(',', '.');
        if (t.Length == 0) { return false; }
        double seconds;
        if (t.Contains(':'))
        {
            // Timecode has no meaning for a frame count, so it is refused in that unit.
            if (unit == LengthUnit.Frames || !TryClock(t, out seconds)) { return false; }
        }
        else
        {
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value) || value <= 0d) { return false; }
            seconds = unit switch
            {
                LengthUnit.Frames => value / Math.Max(1, fps),
                LengthUnit.Minutes => value * 60d,
                _ => value,
            };
        }
        // Too long a span is rejected here rather than silently clamped by FramesFor.
        if (seconds * Math.Max(1, fps) > 100_000.5d) { return false; }
        frames = unit == LengthUnit.Frames ? (int)Math.Max(1d, Math.Round(seconds * fps)) : FramesFor(seconds, fps);
        return frames >= 1;
    }

    /// <summary>Reads "m:ss.ss" into seconds: whole minutes, then seconds below 60; the total must be positive.</summary>
    private static bool TryClock(string text, out double seconds)
    {
        seconds = 0d;
        string[] parts = text.Split(':');
        // NumberStyles.None refuses signs and spaces, so minutes are plain digits.
        if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int minutes)) { return false; }
        // "1:5" reads as 65 seconds, and a seconds part of 60 or more is refused.
        if (!double.TryParse(parts[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double rest) || rest >= 60d) { return false; }
        seconds = minutes * 60 + rest;
        return seconds > 0d;
    }

    /// <summary>Seconds back into "m:ss.ss": whole seconds without decimals, others with up to two.</summary>
    public static string Clock(double seconds)
    {
        int minutes = (int)(seconds / 60d);
        double rest = seconds - minutes * 60;
        // 65.5 gives "1:05.5", 65 gives "1:05", and values within 0.005 of a whole second drop the
        // decimals.
        string second = rest.ToString(Math.Abs(rest - Math.Round(rest)) < 0.005d ? "00" : "00.##", CultureInfo.InvariantCulture);
        return $"{minutes}:{second}";
    }
}
