using System;

namespace AppAnimation2d.Core.Audio;

/// <summary>Chain to each track and master: eq + compressor (dynamics) + reverb.</summary>
public readonly record struct TrackEffects(float HighPassHz, float LowDb, float MidDb, float HighDb, float ThresholdDb, float Ratio, float ReverbMix, float ReverbSize)
{
    public const float MinHighPassHz = 20f;
    public const float MaxHighPassHz = 400f;
    public const float MaxEqDb = 12f;
    public const float MinThresholdDb = -40f;
    public const float MaxRatio = 10f;

    /// <summary>
    /// Ratio 1 keeps the compressor off, and ReverbSize 0.5 matches the fallback in Normalized, so
    /// None reports no active effect.
    /// </summary>
    public static TrackEffects None => new(0, 0, 0, 0, 0, 1f, 0, 0.5f);

    /// <summary>The common coming-to-life preset: remove low rumble and bring up the clarity.</summary>
    public static TrackEffects CleanVoice => new(80f, -2f, 1f, 3f, -18f, 3f, 0f, 0.5f);

    public static TrackEffects Room => None with { ReverbMix = 0.25f, ReverbSize = 0.35f };
    public static TrackEffects Hall => None with { ReverbMix = 0.40f, ReverbSize = 0.90f };

    /// <summary>
    /// Below 20 Hz the filter counts as off; Normalized stores 0 there.
    /// </summary>
    public bool HasHighPass => HighPassHz >= MinHighPassHz;
    public bool HasEq => LowDb != 0 || MidDb != 0 || HighDb != 0;
    /// <summary>
    /// Both conditions are needed: a ratio above 1 and a threshold below 0 dB.
    /// </summary>
    public bool HasCompressor => Ratio > 1f && ThresholdDb < 0f;
    public bool HasReverb => ReverbMix > 0;
    public bool IsActive => HasHighPass || HasEq || HasCompressor || HasReverb;

    /// <summary>Clean up any external value: NaN is anchored and extreme values are brought to limits.</summary>
    public TrackEffects Normalized() => new(
        HighPassHz < MinHighPassHz || !float.IsFinite(HighPassHz) ? 0f : Math.Min(HighPassHz, MaxHighPassHz),
        Clamp(LowDb, -MaxEqDb, MaxEqDb),
        Clamp(MidDb, -MaxEqDb, MaxEqDb),
        Clamp(HighDb, -MaxEqDb, MaxEqDb),
        Clamp(ThresholdDb, MinThresholdDb, 0f),
        Clamp(Ratio, 1f, MaxRatio, 1f),
        Clamp(ReverbMix, 0, 1),
        Clamp(ReverbSize, 0, 1, 0.5f));

    /// <summary>
    /// Non-finite values take the fallback first, since Math.Clamp passes NaN through. For example
    /// Ratio NaN gives 1, HighPassHz 10 gives 0 and HighPassHz 1000 gives 400.
    /// </summary>
    private static float Clamp(float value, float min, float max, float fallback = 0f) =>
        !float.IsFinite(value) ? fallback : Math.Clamp(value, min, max);
}
