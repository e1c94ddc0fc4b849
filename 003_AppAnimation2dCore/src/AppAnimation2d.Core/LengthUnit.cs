/*
 * The units a length can be given in: frames, seconds or minutes.
 */
namespace AppAnimation2d.Core;

public enum LengthUnit
{
    Frames,
    Seconds,
    Minutes,
}
