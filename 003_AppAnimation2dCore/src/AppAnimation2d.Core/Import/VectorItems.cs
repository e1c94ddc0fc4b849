/*
 * The error kinds and the warning kinds a vector import can report, kept as separate lists.
 */
namespace AppAnimation2d.Core.Import;

public enum VectorImportError
{
    NotVector, Eps, AiWithoutPdf, Encrypted, Damaged, Empty,
}

public enum VectorWarning
{
    Text, Image, Gradient, Pattern, SoftMask, Clip, BlendMode, SpotColor, BrokenStream, TooMany,
}
