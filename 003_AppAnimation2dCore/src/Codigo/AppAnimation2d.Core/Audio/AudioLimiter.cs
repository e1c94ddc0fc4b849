namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Limitador de picos de la mezcla: ataque instantáneo, release exponencial de
/// 100 ms y techo de 0.966 lineal. La ganancia se conserva entre bloques.
/// </summary>
public sealed class AudioLimiter
{
    public const float Ceiling = 0.966f;

    // Coeficiente de release por muestra a 48 kHz.
    private const double ReleaseSeconds = 0.1;
    /// <summary>
    /// This is a one-pole coefficient with a 4800-sample time constant. After 100 ms, about 63% of
    /// the gap to unity is recovered.
    /// </summary>
    private static readonly float Release = (float)(1 - Math.Exp(-1 / (ReleaseSeconds * 48000)));

    private float _gain = 1f;

    public float Gain => _gain;

    public void Reset() => _gain = 1f;

    /// <summary>
    /// Estéreo intercalado, en el sitio y sin reservar memoria.
    /// </summary>
    public void Process(System.Span<float> stereo)
    {
        var gain = _gain;
        // A trailing odd float is left untouched.
        for (var frame = 0; frame + 1 < stereo.Length; frame += 2)
        {
            // Recovery is applied before the peak test, so a loud frame still clamps within that
            // same frame.
            gain += (1f - gain) * Release;

            var peak = Math.Max(Math.Abs(stereo[frame]), Math.Abs(stereo[frame + 1]));
            // A silent frame (peak 0) never lowers the gain.
            if (peak * gain > Ceiling) gain = Ceiling / peak;

            stereo[frame] *= gain;
            stereo[frame + 1] *= gain;
        }
        _gain = gain;
    }
}
