using System.Globalization;
using System.Threading;

namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Los dos efectos que no son ganancia: cambiar la velocidad y cambiar el tono sin cambiarla.
/// </summary>
public static class AudioStretch
{
    public const float MinSpeed = 0.5f;
    public const float MaxSpeed = 2;
    public const float MaxSemitones = 12;

    /// <summary>Extensión de los archivos procesados.</summary>
    public const string Extension = ".flac";

    /// <summary>Tope de frames que se procesan: diez minutos a 48 kHz.</summary>
    public const long MaxFrames = 28_800_000;

    /// <summary>
    /// A non-finite speed falls back to 1, and a non-finite semitone value to 0.
    /// </summary>
    public static float ClampSpeed(float speed)
        => float.IsFinite(speed) ? Math.Clamp(speed, MinSpeed, MaxSpeed) : 1;

    public static float ClampSemitones(float semitones)
        => float.IsFinite(semitones) ? Math.Clamp(semitones, -MaxSemitones, MaxSemitones) : 0;

    /// <summary>Si encima no hay nada que hacer.</summary>
    public static bool IsIdentity(float speed, float semitones)
        => Math.Abs(speed - 1) < 0.001f && Math.Abs(semitones) < 0.01f;

    /// <summary>Estira el tiempo y después remuestrea el resultado para llevar el tono a su sitio.</summary>
    public static float[] Process(
        ReadOnlySpan<float> stereo, float speed, float semitones,
        CancellationToken cancellationToken = default)
    {
        // +12 semitones gives 2, -12 gives 0.5.
        double ratio = Math.Pow(2, ClampSemitones(semitones) / 12);
        // The stretch gets speed divided by ratio, and resampling then applies ratio. Speed 1 at
        // +12 st stretches by 0.5.
        float[] result = TimeStretch.Stretch(stereo, ClampSpeed(speed) / ratio, cancellationToken);
        // Exactly 1 only when the clamped semitones are 0, which skips the resampler.
        return ratio == 1 ? result : Resample(result, ratio);
    }

    /// <summary>Remuestreo estéreo con interpolación cúbica; al acelerar, primero un paso bajo doble contra el plegado.</summary>
    /// <remarks>El filtro trabaja sobre <paramref name="stereo"/> en su sitio.</remarks>
    public static float[] Resample(float[] stereo, double ratio)
    {
        if (ratio > 1)
        {
            // Cutoff 21600 / ratio: ratio 2 gives 10800 Hz. Two passes with the same coefficients
            // each need their own state.
            var lowPass = Biquad.LowPass(21600 / ratio);
            var first = default(BiquadState);
            var second = default(BiquadState);
            first.Process(in lowPass, stereo);
            second.Process(in lowPass, stereo);
        }
        int frames = stereo.Length / 2;
        // Output frames are round(frames / ratio): 48000 frames at ratio 2 give 24000.
        var result = new float[(int)Math.Round(frames / ratio) * 2];
        for (int i = 0; i < result.Length / 2; i++)
        {
            // Position measured in input frames; its fractional part drives the interpolation.
            double position = i * ratio;
            int at = (int)position;
            float t = (float)(position - at);
            for (int channel = 0; channel < 2; channel++)
                result[i * 2 + channel] = Cubic(
                    At(stereo, at - 1, channel, frames), At(stereo, at, channel, frames),
                    At(stereo, at + 1, channel, frames), At(stereo, at + 2, channel, frames), t);
        }
        return result;
    }

    /// <summary>
    /// Out-of-range neighbours repeat the first or last frame.
    /// </summary>
    private static float At(float[] stereo, int frame, int channel, int frames)
        => stereo[Math.Clamp(frame, 0, frames - 1) * 2 + channel];

    /// <summary>
    /// Passes through b at t = 0 and c at t = 1, with a and d shaping the slope.
    /// </summary>
    private static float Cubic(float a, float b, float c, float d, float t)
        => b + 0.5f * t * (c - a + t * (2 * a - 5 * b + 4 * c - d + t * (3 * (b - c) + d - a)));

    /// <summary>Cuánto hay que estirar un audio que ya tiene la velocidad de <paramref name="from"/> para llegar a
    /// <paramref name="toSpeed"/>.</summary>
    public static double Factor(AudioVariant? from, float toSpeed)
        => (from?.Speed ?? 1) / (double)toSpeed;

    /// <summary>
    /// Invariant culture keeps a decimal point. The semitone part is dropped only at exactly 0.
    /// Example: "Voz · 150 % · -3 st".
    /// </summary>
    public static string Label(string name, float speed, float semitones)
        => string.Create(CultureInfo.InvariantCulture, $"{name} · {Math.Round(speed * 100)} %{(semitones == 0 ? "" : $" · {semitones:+0.#;-0.#} st")}");
}
