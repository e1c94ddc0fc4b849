/*
 * Declares the kinds of audio track, a source that is read by frame position into a float span,
 * and a byte-sized set of mouth shapes.
 */
using System;

namespace AppAnimation2d.Core.Audio;

public enum AudioTrackKind
{
    Dialogue,
    Music,
    Effects,
    Ambience,
}

public interface IAudioSource
{
    long Frames { get; }

    void Read(long frame, Span<float> destination);
}

public enum Mouth : byte
{
    Rest,
    MBP,
    AI,
    E,
    O,
    U,
    FV,
    L,
    WQ,
    Etc,
    I,
    CH,
    K,

    // The App's name for the mouth at rest.
    Closed = Rest,
}
