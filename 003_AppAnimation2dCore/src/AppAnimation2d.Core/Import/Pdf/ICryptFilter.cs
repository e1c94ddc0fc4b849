/*
 * Colour space families for the PDF import, each stored in one byte.
 */
namespace AppAnimation2d.Core.Import.Pdf;

public enum ColorSpaceKind : byte { Gray, Rgb, Cmyk, Indexed, Pattern, Tint }
