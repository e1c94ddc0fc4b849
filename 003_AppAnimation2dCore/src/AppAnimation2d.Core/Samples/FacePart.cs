/*
 * Gives each sample face part a value counted from zero in declaration order; the later names
 * reuse earlier values.
 */
namespace AppAnimation2d.Core.Samples;

/// <summary>Las partes de las caras de ejemplo, y los nodos que las reúnen.</summary>
public enum FacePart
{
    Head,
    Face,
    LeftEye,
    RightEye,
    LeftPupil,
    RightPupil,
    Nose,
    Mouth,
    LeftEar,
    RightEar,
    Hair,
    Neck,
    Gaze,
    Blink,
    Turn,
    Project,
    HeadProject,
    SmoothProject,

    /// <summary>
    /// Aliases share their target's value, so ToString on such a value may return either name.
    /// </summary>
    EyeLeft = LeftEye,
    EyeRight = RightEye,
    PupilLeft = LeftPupil,
    PupilRight = RightPupil,
    EarLeft = LeftEar,
    EarRight = RightEar,
    Style = Project,
    SatCharacter = Face,
    ShellHead = Head,
    ShellHeadBelow = HeadProject,
    HairRoot = Hair,
    HeadTurn = Turn,
    SmoothTurn = SmoothProject,
    NeckBelow = Neck,
}
