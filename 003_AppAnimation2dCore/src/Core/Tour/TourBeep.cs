using AppAnimation2d.Core.Audio;

namespace AppAnimation2d.Core.Tour;

/// <summary>
/// A reference tone for the tour: one second of a 440 Hz sine at moderate
/// volume with short fades, as a stereo 24-bit WAV file.
/// </summary>
public static class TourBeep
{
    private const float Seconds = 1, Pitch = 440, Volume = 0.4f, FadeSeconds = 0.05f;

    public static byte[] Wav()
    {
        const int rate = 48000;
        // Interleaved stereo: two floats per frame, left then right, so one second at 48 kHz is
        // 96,000 samples.
        var mix = new float[rate * 2];
        for (var i = 0; i < rate; i++)
        {
            var t = i / (float)rate;
            // Rises linearly over the first 0.05 s and falls over the last 0.05 s to avoid clicks;
            // at t = 0.01 the gain is 0.2.
            var env = MathF.Min(MathF.Min(t, 1 - t) / FadeSeconds, 1);
            var s = Volume * env * MathF.Sin(2 * MathF.PI * Pitch * t);
            for (var c = 0; c < 2; c++) mix[i * 2 + c] = s;
        }
        using var wav = new MemoryStream();
        WavWriter.WriteHeader(wav, rate, WavFormat.Pcm24);
        WavWriter.WriteSamples(wav, mix, WavFormat.Pcm24, new byte[mix.Length * 4]);
        return wav.ToArray();
    }
}
