using System.Globalization;

namespace AppAnimation2d.Core;

/// <summary>Colour arithmetic on packed 0xAARRGGBB values: the hex notation the UI shows and
/// reads back, and the hue/saturation/value model of the colour wheel (hue in degrees,
/// saturation and value in [0, 1]).</summary>
public static class ColorMath
{
    /// <summary>"#RRGGBB" for an opaque colour, "#AARRGGBB" when it carries transparency.</summary>
    public static string ToHex(uint argb) =>
        (argb >> 24) == 0xFF
            ? "#" + (argb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture)
            : "#" + argb.ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>Reads "#RGB", "#RRGGBB" or "#AARRGGBB" (the '#' optional, spaces ignored).
    /// Three and six digits are opaque.</summary>
    public static bool TryParseHex(string? text, out uint argb)
    {
        argb = 0;
        var digits = (text ?? "").Trim().TrimStart('#');
        if (digits.Length == 3)
            digits = string.Concat(digits.Select(c => new string(c, 2)));
        if (digits.Length is not (6 or 8)
            || !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            return false;
        argb = digits.Length == 6 ? 0xFF000000 | value : value;
        return true;
    }

    /// <summary>An opaque colour from hue (degrees, any turn), saturation and value.</summary>
    public static uint FromHsv(double hue, double saturation, double value)
    {
        double h = ColorHarmony.Wrap(hue) / 60;
        double s = Math.Clamp(saturation, 0, 1), v = Math.Clamp(value, 0, 1);
        double c = v * s;
        double x = c * (1 - Math.Abs(h % 2 - 1));
        double m = v - c;
        var (r, g, b) = (int)h switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return 0xFF000000 | (Channel(r + m) << 16) | (Channel(g + m) << 8) | Channel(b + m);
    }

    /// <summary>The hue (degrees in [0, 360)), saturation and value of a colour; alpha is ignored.
    /// A grey reports hue 0.</summary>
    public static (double Hue, double Saturation, double Value) ToHsv(uint argb)
    {
        double r = ((argb >> 16) & 0xFF) / 255.0, g = ((argb >> 8) & 0xFF) / 255.0, b = (argb & 0xFF) / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double delta = max - min;
        double hue = delta == 0 ? 0
            : max == r ? 60 * ((g - b) / delta)
            : max == g ? 60 * ((b - r) / delta + 2)
            : 60 * ((r - g) / delta + 4);
        return (ColorHarmony.Wrap(hue), max == 0 ? 0 : delta / max, max);
    }

    private static uint Channel(double unit) => (uint)Math.Round(Math.Clamp(unit, 0, 1) * 255);
}
