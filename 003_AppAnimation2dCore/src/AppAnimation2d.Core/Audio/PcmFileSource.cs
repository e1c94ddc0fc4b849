namespace AppAnimation2d.Core.Audio;

/// <summary>Fuente de audio sobre un <c>.pcm</c> estéreo f32le en disco —el almacenamiento de <see cref="Decoding.AudioCache"/>—: memoria a demanda y los seeks bajo un mezclador aleatorio solo recaen sobre el sistema de archivos.</summary>
/// <remarks>Las lecturas son posicionales y no mueven ningún cursor del archivo.</remarks>
public sealed class PcmFileSource : IAudioSource, IDisposable
{
    /// <summary>
    /// One frame is a left and a right float, which is 8 bytes.
    /// </summary>
    private const int FrameBytes = 2 * sizeof(float);

    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;

    /// <summary>Abre el <c>.pcm</c> en ruta y queda listo para las lecturas del mezclador.</summary>
    public PcmFileSource(string path)
    {
        _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
        // Integer division ignores a trailing partial frame.
        Frames = RandomAccess.GetLength(_handle) / FrameBytes;
    }

    public long Frames { get; }

    public void Read(long frame, Span<float> destination)
    {
        (int skip, int copy) = PcmWindow.Clip(frame, destination.Length / 2, Frames);
        // Clearing first leaves silence outside the window and past wherever a short read stops.
        destination.Clear();
        if (copy is 0)
            return;
        Span<byte> window = System.Runtime.InteropServices.MemoryMarshal.AsBytes(destination.Slice(skip * 2, copy * 2));
        // For example, frame -3 with skip 3 starts reading at byte 0.
        var offset = (frame + skip) * (long)FrameBytes;
        for (int done = 0; done < window.Length; )
        {
            // A read may return fewer bytes than asked for, so the loop continues at the advanced
            // offset until the window is full or the file ends.
            int read = RandomAccess.Read(_handle, window[done..], offset + done);
            if (read <= 0)
                break; // truncamiento: el silencio ya está puesto
            done += read;
        }
    }

    public void Dispose() => _handle.Dispose();
}
