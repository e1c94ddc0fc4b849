namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Paso entre los tiempos del vídeo, en frames, y los del audio, en muestras.
/// </summary>
/// <remarks>
/// El audio se cuenta en frames estéreo a 48 kHz. De frames de vídeo a muestras se pasa con aritmética entera,
/// sin pasar por segundos en coma flotante.
/// </remarks>
public static class AudioTime
{
    public const int SampleRate = 48000;
    public const int Channels = 2;

    /// <summary>Frames de vídeo a muestras, por redondeo al más cercano.</summary>
    public static long FrameToSample(int frame, int fps)
    {
        RequireFps(fps);
        // Adding half a unit before dividing rounds to nearest. Frame 1 at 7 fps: (96000 + 7) / 14
        // = 6857.
        return ((long)frame * SampleRate * Channels + fps) / (Channels * fps);
    }

    /// <summary>De muestras a frames, por truncamiento.</summary>
    public static int SampleToFrame(long sample, int fps)
    {
        RequireFps(fps);
        // Negative samples give frame 0, and large ones cap at int.MaxValue. 1600 at 30 fps gives
        // 1.
        return sample <= 0 ? 0 : (int)Math.Min(int.MaxValue, sample * fps / SampleRate);
    }

    /// <summary>La muestra del frame de vídeo más cercano.</summary>
    public static long SnapToFrame(long sample, int fps)
    {
        RequireFps(fps);
        // Rounds to the nearest frame, then converts back. 2500 at 30 fps is frame 1.5625, rounded
        // to 2, giving 3200.
        return FrameToSample((int)Math.Clamp((sample * fps * Channels + SampleRate) / (2L * SampleRate), 0, int.MaxValue), fps);
    }

    /// <summary>De muestras a segundos.</summary>
    public static double ToSeconds(long samples) => samples / (double)SampleRate;

    /// <summary>De segundos a muestras; cero si no es un número finito.</summary>
    public static long FromSeconds(double seconds)
        => double.IsFinite(seconds) ? (long)Math.Round(seconds * SampleRate) : 0;

    /// <summary>
    /// Accepts 1 through 60 fps only.
    /// </summary>
    private static void RequireFps(int fps)
    {
        bool v;
        if (fps < 1 || fps > 60) v = true;
        else v = false;
        if (v)
            throw new ArgumentOutOfRangeException(nameof(fps), fps, $"Los FPS deben estar entre {1} y {60}.");
    }
}
