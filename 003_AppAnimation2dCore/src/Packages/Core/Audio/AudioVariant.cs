namespace AppAnimation2d.Core.Audio;

/// <summary>The render-side shape of one track: which clip it reads (Origin)
/// and how that audio is reinterpreted (Speed, Semitones).</summary>
public sealed record AudioVariant(Guid Origin, float Speed, float Semitones);
