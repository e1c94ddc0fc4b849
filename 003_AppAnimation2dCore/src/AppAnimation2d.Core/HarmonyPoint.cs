namespace AppAnimation2d.Core;

/// <summary>One colour of a harmony, where the colour wheel draws it: hue in degrees (the angle),
/// saturation in [0, 1] (the distance from the centre) and value in [0, 1] (the wheel's brightness).</summary>
public readonly record struct HarmonyPoint(double Hue, double Saturation, double Value);
