namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Ganancias en decibelios: 0 dB es la señal tal cual entró.
/// </summary>
public static class AudioGain
{
    /// <summary>-60 dB o menos mezcla en silencio.</summary>
    public const float SilenceDb = -60f;

    /// <summary>Techo de un clip.</summary>
    public const float MaxClipDb = 12f;

    /// <summary>Techo de una pista en la mesa de mezclas.</summary>
    public const float MaxTrackDb = 6f;

    /// <summary>
    /// At or below -60 dB, and for NaN or infinity, the result is exactly 0. 0 dB gives 1, and 20
    /// dB gives 10.
    /// </summary>
    public static float ToLinear(float db) => db <= SilenceDb || !float.IsFinite(db)
        ? 0f
        : MathF.Pow(10f, db / 20f);

    public static float ToDb(float linear) => linear <= 0f || !float.IsFinite(linear)
        ? SilenceDb
        : Math.Max(SilenceDb, 20f * MathF.Log10(linear));

    /// <summary>
    /// A non-finite value becomes 0 dB, which is unity gain, not silence.
    /// </summary>
    public static float ClampClip(float db) => float.IsFinite(db)
        ? Math.Clamp(db, SilenceDb, MaxClipDb)
        : 0f;

    public static float ClampTrack(float db) => float.IsFinite(db)
        ? Math.Clamp(db, SilenceDb, MaxTrackDb)
        : 0f;

    public static float ClampPan(float pan) => float.IsFinite(pan) ? Math.Clamp(pan, -1, 1) : 0;
}
