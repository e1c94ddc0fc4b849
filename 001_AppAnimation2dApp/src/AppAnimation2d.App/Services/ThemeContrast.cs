namespace AppAnimation2d.App.Services;

/// <summary>WCAG 2 contrast between two colours, and the nearest tone of a colour that meets it.</summary>
public static class ThemeContrast
{
    /// <summary>
    /// <paramref name="color"/> itself when it already reaches <paramref name="ratio"/> against
    /// <paramref name="behind"/>; otherwise the least mix of it with white (on a dark background) or
    /// black (on a light one) that does, so the hue stays recognisable. Alpha is kept.
    /// </summary>
    public static uint Readable(uint color, uint behind, double ratio)
    {
        double back = Luminance(behind);
        if (Contrast(Luminance(color), back) >= ratio) return color;

        // White and black contrast equally with a luminance of about 0.18.
        uint target = back < 0.18 ? 0xFFFFFFFFu : 0xFF000000u;
        if (Contrast(Luminance(Mix(color, target, 1)), back) < ratio) return Mix(color, target, 1);

        double low = 0, high = 1;
        for (int i = 0; i < 16; i++)
        {
            double mid = (low + high) / 2;
            if (Contrast(Luminance(Mix(color, target, mid)), back) >= ratio) high = mid;
            else low = mid;
        }
        return Mix(color, target, high);
    }

    // The contrast ratio of two luminances, 1 to 21.
    private static double Contrast(double a, double b) =>
        (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);

    // WCAG relative luminance of the sRGB channels.
    private static double Luminance(uint argb) =>
        0.2126 * Linear((argb >> 16) & 0xFF) + 0.7152 * Linear((argb >> 8) & 0xFF) + 0.0722 * Linear(argb & 0xFF);

    private static double Linear(uint channel)
    {
        double c = channel / 255.0;
        return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    // The RGB channels moved a fraction t of the way to the target's; alpha from the colour.
    private static uint Mix(uint color, uint target, double t)
    {
        uint Channel(int shift)
        {
            double from = (color >> shift) & 0xFF, to = (target >> shift) & 0xFF;
            return (uint)Math.Round(from + (to - from) * t) << shift;
        }
        return (color & 0xFF000000) | Channel(16) | Channel(8) | Channel(0);
    }
}
