namespace AppAnimation2d.Core.Audio;

/// <summary>Fuente de audio sobre muestras PCM entrelazadas estéreo f32 en memoria.</summary>
public sealed class PcmMemorySource : IAudioSource
{
    private readonly float[] _samples;

    /// <summary>Prepara una fuente sobre las muestras entrelazadas (izquierda, derecha…).</summary>
    public PcmMemorySource(float[] samples) => _samples = samples;

    public long Frames => _samples.Length / 2;

    public void Read(long frame, Span<float> destination) =>
        PcmWindow.Copy(_samples.AsSpan(0, (int)Frames * 2), frame, destination);
}
