using System.Numerics;

namespace AppAnimation2d.Core.Audio;

/// <summary>Una pista dentro de la mezcla: <see cref="Source"/> suena desde el frame <see cref="Start"/> durante <see cref="Length"/> frames —leídos a partir de <see cref="SourceIn"/>— con ganancia por canal y fundidos lineales en los extremos.</summary>
public readonly record struct MixClip(
    IAudioSource Source,
    long Start,
    long SourceIn,
    long Length,
    float GainLeft,
    float GainRight,
    long FadeIn,
    long FadeOut,
    AudioEnvelope? Envelope = null,
    int Track = 0,
    bool Sidechain = false,
    float DuckGain = 1f)
{
    public long End => Start + Length;

    /// <summary>Factor de los fundidos en el frame dado: 1 en la parte sostenida.</summary>
    public float Fade(long frame)
    {
        // Frames are counted from the clip's start. For example, with Start 100 and FadeIn 8,
        // frame 104 gives local 4 and a factor of 0.5.
        long local = frame - Start;
        float factor = 1f;
        if (FadeIn > 0 && local < FadeIn)
            factor = (float)local / FadeIn;
        // When both fades overlap on a short clip, the lower ramp wins, so the gain never jumps
        // up.
        if (FadeOut > 0 && Length - local < FadeOut)
            factor = MathF.Min(factor, (float)(Length - local) / FadeOut);
        return factor;
    }

    /// <summary>Ganancia lineal total del clip en el frame dado: fundidos y, si lo hay, la automatización.</summary>
    public float Shape(long frame)
    {
        float fade = FadeIn == 0 && FadeOut == 0 ? 1f : Fade(frame);
        // The envelope is read in source frames, not timeline frames, so it stays with the audio
        // when SourceIn moves.
        return Envelope is { } automation ? fade * AudioGain.ToLinear(automation.DbAt(SourceIn + (frame - Start))) : fade;
    }

    /// <summary>Verdadero si la ganancia no cambia durante el clip: el camino deslizante calcula un solo factor.</summary>
    public bool IsSteady => FadeIn == 0 && FadeOut == 0 && Envelope is null;
}
