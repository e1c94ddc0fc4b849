using System.Text.Json.Serialization;

namespace AppAnimation2d.Core;

/// The usable settings of the pencil. Size is the base width, MinPressure the width at zero pressure as a fraction of it, Smoothing how strongly bends are softened. Grain picks the textured pencil brush; JoinEnds and CloseShapes switch the shaping applied when a stroke is finished.
public sealed record PencilOptions(double Size = 3, double MinPressure = 0.6, double Smoothing = 0.45, StrokeCap Tip = StrokeCap.Round, bool Grain = false, bool JoinEnds = true, bool CloseShapes = true)
{
    public const double MinSize = 0.5;
    public const double MaxSize = 40;
    public const double MaxSmoothing = 0.9;

    /// Coerces every field to its usable range; NaN becomes the default so a malformed settings file can only produce a valid stroke.
    public PencilOptions Normalized() => this with
    {
        Size = SettingsLimits.Clamp(Size, MinSize, MaxSize, 3),
        MinPressure = SettingsLimits.Clamp(MinPressure, 0, 1, 0.6),
        Smoothing = SettingsLimits.Clamp(Smoothing, 0, MaxSmoothing, 0.45),
        Tip = Enum.IsDefined(Tip) ? Tip : StrokeCap.Round
    };

    /// <summary>
    /// Derived from the other fields, so it is not serialized. A MinPressure of 1 or more gives a
    /// constant width, so the Uniform profile is used.
    /// </summary>
    [JsonIgnore]
    public StrokeStyle Style => new(
        Grain ? BrushKind.Pencil : BrushKind.Ink,
        Tip, Tip,
        MinPressure >= 1 ? StrokeProfile.Uniform : StrokeProfile.Pressure,
        StrokeJoin.Round, 0, 0);

    /// The width scale for a raw pressure reading, between MinPressure and 1.
    public float Pressure(float raw) => (float)(MinPressure + (1 - MinPressure) * Math.Clamp(raw, 0, 1));
}
