namespace AppAnimation2d.Core;

/// <summary>
/// The colour harmonies of the palette's wheel. Every rule yields five colours worked out from one
/// base colour, which is always the first: each colour is the base turned by a hue offset, with its
/// saturation and value scaled. Dragging any of them moves the base so that the dragged one lands
/// under the pointer, and the rest follow.
/// </summary>
public static class ColorHarmony
{
    /// <summary>One colour of a rule: hue turn from the base (degrees) and the factors applied to
    /// the base's saturation and value.</summary>
    private readonly record struct Step(double Turn, double SaturationScale = 1, double ValueScale = 1);

    private static Step[] Rule(HarmonyKind kind) => kind switch
    {
        HarmonyKind.Analogous => [new(0), new(30), new(-30), new(60), new(-60)],
        HarmonyKind.Monochromatic => [new(0), new(0, 0.55), new(0, 1, 0.6), new(0, 0.3), new(0, 0.8, 0.35)],
        HarmonyKind.Triad => [new(0), new(120), new(240), new(120, 0.5), new(240, 0.5)],
        HarmonyKind.Complementary => [new(0), new(180), new(0, 0.5), new(180, 0.5), new(0, 1, 0.55)],
        HarmonyKind.SplitComplementary => [new(0), new(150), new(210), new(150, 0.5), new(210, 0.5)],
        HarmonyKind.Square => [new(0), new(90), new(180), new(270), new(0, 0.5)],
        HarmonyKind.Tetrad => [new(0), new(60), new(180), new(240), new(0, 0.5)],
        HarmonyKind.Shades => [new(0), new(0, 1, 0.8), new(0, 1, 0.6), new(0, 1, 0.4), new(0, 1, 0.2)],
        // A free set starts as five hues spread evenly around the wheel.
        _ => [new(0), new(72), new(144), new(216), new(288)],
    };

    /// <summary>The five colours of <paramref name="kind"/> around a base colour.</summary>
    public static HarmonyPoint[] Generate(HarmonyKind kind, double hue, double saturation, double value) =>
        Rule(kind)
            .Select(step => new HarmonyPoint(
                Wrap(hue + step.Turn),
                Math.Clamp(saturation * step.SaturationScale, 0, 1),
                Math.Clamp(value * step.ValueScale, 0, 1)))
            .ToArray();

    /// <summary>The packed opaque colour of a point.</summary>
    public static uint ToArgb(HarmonyPoint point) => ColorMath.FromHsv(point.Hue, point.Saturation, point.Value);

    /// <summary>An angle brought into [0, 360).</summary>
    public static double Wrap(double degrees)
    {
        double wrapped = degrees % 360;
        return wrapped < 0 ? wrapped + 360 : wrapped;
    }

    /// <summary>
    /// The base hue and saturation (its value is left alone) that put colour
    /// <paramref name="index"/> of the rule at the dragged hue and saturation. A colour whose
    /// saturation is a fraction of the base's can only reach the rim if the base goes past it,
    /// so the base's saturation is clamped to the wheel.
    /// </summary>
    public static (double Hue, double Saturation) BaseFromDrag(HarmonyKind kind, int index, double hue, double saturation)
    {
        var rule = Rule(kind);
        var step = rule[Math.Clamp(index, 0, rule.Length - 1)];
        double baseSaturation = step.SaturationScale > 0 ? saturation / step.SaturationScale : saturation;
        return (Wrap(hue - step.Turn), Math.Clamp(baseSaturation, 0, 1));
    }
}
