/*
 * Three brush kinds stored in one byte; the other names are aliases for them.
 */
namespace AppAnimation2d.Core;

public enum BrushKind : byte { Ink, Pencil, Textured, Charcoal = Pencil, Bristle = Textured, Flat = Ink, Line = Ink }
