using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AppAnimation2d.App.Services;

/// <summary>
/// Brushes and pens of the App palette for controls that paint themselves in Render: a resource key
/// ("AppAccentBrush") is resolved against the control's own theme variant, so a panel drawn light
/// inside a dark window paints light. Call it while rendering, not once: the palette changes with
/// the theme.
/// </summary>
public static class ThemePaint
{
    /// <summary>The colour of a palette key as seen from <paramref name="control"/>.</summary>
    public static Avalonia.Media.Color Color(StyledElement control, string key)
    {
        if (control.TryFindResource(key, control.ActualThemeVariant, out var value))
        {
            switch (value)
            {
                case ISolidColorBrush brush: return brush.Color;
                case Avalonia.Media.Color color: return color;
            }
        }
        // A key missing from the palette shows as a neutral grey rather than nothing at all.
        return Avalonia.Media.Colors.Gray;
    }

    /// <summary>The palette brush, optionally faded to <paramref name="opacity"/>.</summary>
    public static IBrush Brush(StyledElement control, string key, double opacity = 1)
    {
        if (opacity >= 1 && control.TryFindResource(key, control.ActualThemeVariant, out var value) && value is IBrush brush)
            return brush;
        return new SolidColorBrush(Color(control, key), opacity);
    }

    /// <summary>A pen in the palette colour. <paramref name="dash"/> and <paramref name="gap"/> are
    /// lengths in pixels (0 draws a solid line).</summary>
    public static IPen Pen(StyledElement control, string key, double thickness = 1, double dash = 0, double gap = 0,
        double opacity = 1, PenLineCap cap = PenLineCap.Flat)
    {
        // Avalonia measures dashes in pen widths.
        IDashStyle? dashes = dash > 0
            ? new DashStyle(new[] { dash / thickness, (gap > 0 ? gap : dash) / thickness }, 0)
            : null;
        return new Avalonia.Media.Pen(Brush(control, key, opacity), thickness, dashes, cap);
    }
}
