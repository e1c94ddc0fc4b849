namespace AppAnimation2d.Core;

/// <summary>
/// El cálculo puro del motor temporal: FPS preferidos del proyecto y tabla de tiempos por exportación.
/// Aquí — y no en el solver, ni en el editor — para que el exportador y el editor hereden la misma
/// matemática.
/// </summary>
public static class ProjectTime
{
    public const int MinFps = 1;

    /// <summary>Techo de FPS admitido.</summary>
    public const int MaxFps = 60;

    /// <summary>Techo de fps de un GIF con cuadros exactos (ver <see cref="GifDelays"/>).</summary>
    public const int GifMaxFps = 50;

    /// <summary>Lleva unos FPS a los admisibles como valor preferido del proyecto.</summary>
    public static int ClampFps(int fps) => Math.Clamp(fps, MinFps, MaxFps);

    /// <summary>
    /// Fotogramas que lleva una salida a los <paramref name="outputFps"/> para reproducir un proyecto de
    /// <paramref name="authorFrames"/> cuadros a <paramref name="authorFps"/>. Entera: el techo de la
    /// división (nunca se acorta la animación), y al menos uno.
    /// </summary>
    public static int OutputFrames(int authorFrames, int authorFps, int outputFps)
    {
        if (authorFrames < 1) return 1;
        RequireFps(authorFps, nameof(authorFps));
        // This is a ceiling division in long, so the product cannot overflow int. Example: 10
        // frames authored at 24 fps, output at 30 fps: (300 + 23) / 24 = 13, since 12.5 rounds up.
        return (int)Math.Max(1L, ((long)authorFrames * outputFps + authorFps - 1L) / authorFps);
    }

    /// <summary>
    /// El tiempo del autor al que corresponde un cuadro de salida: el fotograma del autor y la
    /// fracción que falta hasta el siguiente.
    /// </summary>
    public static (int Frame, float Phase) At(int outputFrame, int authorFps, int outputFps)
    {
        RequireFps(authorFps, nameof(authorFps));
        RequireFps(outputFps, nameof(outputFps));
        var scaled = (long)outputFrame * authorFps;
        // Example: output frame 7, author fps 24, output fps 30. Scaled is 168, giving author
        // frame 5 and phase 18/30 = 0.6.
        return ((int)(scaled / outputFps), (float)(scaled % outputFps) / outputFps);
    }

    /// <summary>
    /// Como <see cref="OutputFrames(int, int, int)"/>, con la tasa de salida dada como fracción
    /// (<see cref="FrameRate"/>).
    /// </summary>
    public static int OutputFrames(int authorFrames, int authorFps, FrameRate rate)
    {
        if (authorFrames < 1) return 1;
        RequireFps(authorFps, nameof(authorFps));
        var numerator = (long)authorFrames * rate.Numerator;
        var denominator = (long)authorFps * rate.Denominator;
        // This is the same ceiling as the integer overload, with the output rate as a fraction:
        // authorFrames·num / (authorFps·den).
        return (int)Math.Max(1L, (numerator + denominator - 1L) / denominator);
    }

    /// <inheritdoc cref="At(int, int, int)"/>
    public static (int Frame, float Phase) At(int outputFrame, int authorFps, FrameRate rate)
    {
        RequireFps(authorFps, nameof(authorFps));
        var scaled = (long)outputFrame * authorFps * rate.Denominator;
        return ((int)(scaled / rate.Numerator), (float)(scaled % rate.Numerator) / rate.Numerator);
    }

    private static void RequireFps(int fps, string name)
    {
        if (fps is < MinFps or > MaxFps) throw new ArgumentOutOfRangeException(name, fps, $"Los FPS deben estar entre {MinFps} y {MaxFps}.");
    }

    /// <summary>
    /// Centésimas de segundo por cuadro de un Graphic Control Extension, repartiendo el error de
    /// redondeo: cada duración se corrige de modo que el tiempo acumulado coincide con la velocidad
    /// prometida, y el GIF no se desfasa.
    /// </summary>
    public static int[] GifDelays(int count, int fps)
    {
        // Out-of-range fps is clamped here instead of throwing. At the 50 fps ceiling every frame
        // is exactly 2 centiseconds.
        fps = Math.Clamp(fps, 1, GifMaxFps);
        // A zero or negative count gives an empty array.
        var delays = new int[Math.Max(0, count)];
        long target = 0, accumulated = 0;
        for (var i = 0; i < delays.Length; i++)
        {
            target += 100;
            // Each delay is the rounded cumulative target minus what was already spent. Example:
            // 30 fps gives cumulative 3, 7, 10, so delays are 3, 4, 3, summing to exactly 10 cs
            // for three frames.
            var cs = (target + fps / 2) / fps;
            delays[i] = (int)(cs - accumulated);
            accumulated = cs;
        }
        return delays;
    }
}
