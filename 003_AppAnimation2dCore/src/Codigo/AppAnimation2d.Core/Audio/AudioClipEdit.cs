namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Lo que producen los gestos del ratón sobre un clip. El centro se mueve; los
/// bordes recortan y desplazan su margen sobre el material.
/// </summary>
public enum ClipHandle { None, Body, TrimStart, TrimEnd, FadeIn, FadeOut }

public static class AudioClipEdit
{
    /// <summary>Zona útil del borde para clavar el recorte.</summary>
    public const double EdgePixels = 6;

    /// <summary>
    /// Los tiradores de fundido solo se ofrecen en la franja de arriba del clip:
    /// en el cuerpo el arrastre es mover y recortar.
    /// </summary>
    public const double FadeZonePixels = 10;

    /// <summary>
    /// Samples are at 48 kHz. 48000 samples at 24 fps with 10-pixel cells gives 240 px.
    /// </summary>
    public static double ToPixels(long samples, int fps, double cellWidth)
        => samples * (double)fps / 48000d * cellWidth;

    /// <summary>
    /// This is the inverse of ToPixels, rounded to the nearest sample.
    /// </summary>
    public static long ToSamples(double pixels, int fps, double cellWidth)
        => (long)Math.Round(pixels / cellWidth * 48000d / fps);

    /// <summary>
    /// Qué tira. Los extremos ganan sobre el cuerpo para que un clip corto siga
    /// siendo recortable. Las asas de fundido ganan sobre todo dentro de su zona
    /// (son pocos píxeles y, como los tiradores del vídeo, van por encima).
    /// </summary>
    public static ClipHandle HitTest(double x, double y, double width, double fadeInWidth, double fadeOutWidth)
    {
        // Only x is bounded, so any y that reaches here is treated as inside.
        if (x < 0 || x > width) return ClipHandle.None;
        if (y <= FadeZonePixels)
        {
            // El asa es su trapecio entero: no solo su punta, que queda a
            // FadeZone píxeles de altura. Sin esto el extremo del fundido
            // capturaba antes el tirador de recorte y era imposible de agarrar.
            if (Math.Abs(x - fadeInWidth) <= EdgePixels) return ClipHandle.FadeIn;
            if (Math.Abs(x - (width - fadeOutWidth)) <= EdgePixels) return ClipHandle.FadeOut;
        }
        // TrimStart is tested before TrimEnd, so on a clip narrower than two edge zones the start
        // handle wins.
        if (x <= EdgePixels) return ClipHandle.TrimStart;
        if (x >= width - EdgePixels) return ClipHandle.TrimEnd;
        return ClipHandle.Body;
    }

    /// <summary>
    /// El clip tras soltar el gesto, con el arrastre redondeado a fotograma cuando
    /// el encaje está activo. Principio y fin deben caer juntos sobre la rejilla.
    /// </summary>
    public static AudioClip Drag(
        AudioClip original, ClipHandle handle, long delta,
        long sourceLength, int fps, bool snap)
    {
        // Without snapping, a position is only kept from going below zero.
        long Place(long sample) => snap
            ? AudioTime.SnapToFrame(sample, fps)
            : Math.Max(0, sample);

        // Dragging right grows FadeIn but shrinks FadeOut, hence the opposite signs. Each fade is
        // clamped to the room the other one leaves.
        return handle switch
        {
            ClipHandle.Body => original.MovedTo(Place(original.Start + delta)),
            ClipHandle.TrimStart => original.TrimmedStart(Place(original.Start + delta)),
            ClipHandle.TrimEnd => original.TrimmedEnd(Place(original.End + delta), sourceLength),
            ClipHandle.FadeIn => (original with
            {
                FadeIn = Math.Clamp(original.FadeIn + delta, 0, original.Length - original.FadeOut),
            }).Normalized(),
            ClipHandle.FadeOut => (original with
            {
                FadeOut = Math.Clamp(original.FadeOut - delta, 0, original.Length - original.FadeIn),
            }).Normalized(),
            _ => original,
        };
    }

    /// <summary>
    /// Ganancia del clip a pasos de medio dB para que el número quepa en el asa
    /// sin decimales sobrantes.
    /// </summary>
    public static AudioClip WithGain(AudioClip original, float deltaDb)
        => (original with
        {
            GainDb = MathF.Round((original.GainDb + deltaDb) * 2f) / 2f,
        }).Normalized();
}
