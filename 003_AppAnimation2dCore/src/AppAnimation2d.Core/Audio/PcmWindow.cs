namespace AppAnimation2d.Core.Audio;

/// <summary>Parte de ventana de muestras que cae dentro del rango de lectura: un desplazamiento y una longitud en frames, no negativos.</summary>
internal static class PcmWindow
{
    public static (int Skip, int Copy) Clip(long frame, int requested, long available)
    {
        // For example, frame -3 with requested 10 and available 5 gives from 3 and to 8, so it
        // skips 3 frames and copies 5.
        long from = Math.Max(0, -frame);
        long to = Math.Min(requested, available - frame);
        // A window entirely before the start or past the end yields (0, 0).
        return to > from ? ((int)from, (int)(to - from)) : (0, 0);
    }

    /// <summary>Copia los frames de ventana que caen dentro de <paramref name="samples"/> en su frame destino; el resto se deja a cero.</summary>
    public static void Copy(ReadOnlySpan<float> samples, long frame, Span<float> destination)
    {
        int requested = destination.Length / 2;
        (int skip, int copy) = Clip(frame, requested, samples.Length / 2);
        destination.Clear();
        if (copy is 0)
            return;
        samples.Slice((int)((frame + skip) * 2), copy * 2).CopyTo(destination.Slice(skip * 2));
    }
}
