/*
 * Byte-sized stroke joins, caps and profiles; only caps and profiles carry alias names.
 */
namespace AppAnimation2d.Core;

public enum StrokeJoin : byte { Round, Miter, Bevel }

public enum StrokeCap : byte { Round, Taper, Flat, Square, Butt = Flat, Pointed = Taper }

public enum StrokeProfile : byte { Pressure, Uniform, Diamond, Comet, Drop, None = Uniform }
