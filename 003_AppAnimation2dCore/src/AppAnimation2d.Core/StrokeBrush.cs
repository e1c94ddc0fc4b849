namespace AppAnimation2d.Core;

public enum BrushKind : byte { Ink, Pencil, Textured, Charcoal, Bristle, Flat = Ink, Line = Ink }
