namespace AppAnimation2d.Core;

/// <summary>
/// A named point on the motion-feel scale: an easing curve with its localized name key
/// and its position on the slider.
/// </summary>
public sealed record FeelPreset(
    string Id,
    string NameKey,
    EaseCurve Curve,
    // The curve's position on the [0, 1] slider: where the named presets sit on the
    // same cubic-bezier scale the slider reads.
    float Weight);

public static class FeelPresets
{
    /// <summary>The preset whose curve is <paramref name="curve"/>, or null.</summary>
    public static FeelPreset? Match(EaseCurve curve) =>
        All.FirstOrDefault(p => p.Curve == curve);

    /// <summary>The named presets in display order.</summary>
    public static IReadOnlyList<FeelPreset> All { get; } =
    [
        new("robotic", "feel.robotic", EaseCurve.Linear, 0.0f),
        new("smooth", "feel.smooth", EaseCurve.EaseInOut, 0.3f),
        new("heavy", "feel.heavy", EaseCurve.CubicBezier(0.65f, 0f, 0.35f, 1f), 0.7f),
        new("snappy", "feel.snappy", EaseCurve.CubicBezier(0.16f, 1f, 0.3f, 1f), 0.5f),
        new("bounce", "feel.bounce", EaseCurve.Bounce(3, 0.5f, EaseMode.Out), 1.0f),
        new("elastic", "feel.elastic", EaseCurve.Elastic(1f, 0.3f, EaseMode.Out), 1.0f),
    ];
}
