using System;

namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Un tramo de un asset sobre una pista: siempre empieza en el inicio del asset,
/// así estirar el clip estira el audio (velocidad variable, como un fader del vídeo).
/// Los fundidos viajan dentro del clip para que mover o partir conserve su curva.
/// </summary>
public sealed record AudioClip(
    Guid AssetId,
    long Start,
    long SourceIn,
    long Length,
    float GainDb = 0f,
    long FadeIn = 0,
    long FadeOut = 0,
    AudioEnvelope? Envelope = null,
    LipSync? Lips = null)
{
    public const long MinLength = 1;
    public Guid AssetId { get; init; } = AssetId;
    public long Start { get; init; } = Start;
    public long SourceIn { get; init; } = SourceIn;
    public long Length { get; init; } = Length;
    public float GainDb { get; init; } = GainDb;
    public long FadeIn { get; init; } = FadeIn;
    public long FadeOut { get; init; } = FadeOut;
    public AudioEnvelope? Envelope { get; init; } = Envelope;
    public LipSync? Lips { get; init; } = Lips;
    public long End => Start + Length;

    /// <summary>
    /// End is exclusive, so a clip never contains its own End sample.
    /// </summary>
    public bool Contains(long sample) => sample >= Start && sample < End;

    /// <summary>
    /// Longitud y fundidos disjuntos (dos fundidos que se solapasen se repartirían el
    /// clip entero y el encaje dejaría de ser una recta).
    /// </summary>
    public AudioClip Normalized()
    {
        // Length is floored at one sample. FadeIn is clamped first and FadeOut only gets what is
        // left, so FadeIn always wins: Length 100, FadeIn 80, FadeOut 50 gives FadeOut 20.
        var length = Math.Max(1, Length);
        var fadeIn = Math.Clamp(FadeIn, 0, length);
        var fadeOut = Math.Clamp(FadeOut, 0, length - fadeIn);
        return this with {
            Start = Math.Max(0, Start),
            SourceIn = Math.Max(0, SourceIn),
            Length = length,
            GainDb = AudioGain.ClampClip(GainDb),
            FadeIn = fadeIn,
            FadeOut = fadeOut,
        };
    }
    public AudioClip MovedTo(long start) => (this with { Start = start }).Normalized();

    public AudioClip TrimmedStart(long newStart)
    {
        // offset is where asset sample 0 falls on the track. The start can move back no further
        // than that, nor past End - MinLength. Start 1000 with SourceIn 300 allows starts from 700
        // to End - 1.
        var offset = Start - SourceIn;
        newStart = Math.Clamp(newStart, Math.Max(0, offset), End - MinLength);
        // removed is negative when the start is dragged left, which moves SourceIn back and grows
        // Length.
        var removed = newStart - Start;
        return (this with {
            Start = newStart,
            SourceIn = SourceIn + removed,
            Length = Length - removed,
        }).Normalized();
    }

    public AudioClip TrimmedEnd(long newEnd, long sourceLength)
    {
        // A sourceLength of zero or less means the length is unknown, and the end is unbounded.
        // Math.Max keeps the range valid when SourceIn already lies past the source.
        var max = sourceLength > 0 ? Start + (sourceLength - SourceIn) : long.MaxValue;
        newEnd = Math.Clamp(newEnd, Start + MinLength, Math.Max(Start + MinLength, max));
        return (this with { Length = newEnd - Start }).Normalized();
    }

    /// <summary>
    /// El audio multiplicado por factor (se limpió el silencio al importar): el clip
    /// conserva tramo del material que sonaba y tiempo sobre la pista.
    /// </summary>
    public AudioClip Rescaled(Guid assetId, double factor)
        => (this with
        {
            AssetId = assetId,
            SourceIn = Scale(SourceIn, factor),
            Length = Scale(Length, factor),
            FadeIn = Scale(FadeIn, factor),
            FadeOut = Scale(FadeOut, factor),
            Envelope = Envelope is null ? null
                : new AudioEnvelope(Envelope.Points.Select(p => p with { Frame = Scale(p.Frame, factor) })),
            Lips = Lips is null ? null
                : new LipSync(Lips.Text, Lips.Shapes.Select(v => v with { Frame = Scale(v.Frame, factor) })),
        }).Normalized();

    /// <summary>
    /// Math.Round rounds to even at .5, so 5 samples × 0.5 gives 2.
    /// </summary>
    private static long Scale(long samples, double factor)
        => (long)Math.Round(samples * factor);

    /// <summary>
    /// Divide en dos manteniendo cada mitad sobre el mismo material, o null si el punto
    /// quedaría en el borde. El fundido se abre entero en el corte.
    /// </summary>
    public (AudioClip Left, AudioClip Right)? SplitAt(long sample)
    {
        // The cut must fall strictly inside the clip, so neither half can be empty.
        if (sample <= Start || sample >= End) return null;
        var leftLength = sample - Start;
        // The left half keeps FadeIn and the right half keeps FadeOut. Normalized shortens
        // whichever fade no longer fits its shorter half.
        var left = (this with { Length = leftLength, FadeOut = 0 }).Normalized();
        var right = (this with
        {
            Start = sample,
            SourceIn = SourceIn + leftLength,
            Length = Length - leftLength,
            FadeIn = 0,
        }).Normalized();
        return (left, right);
    }
}
