namespace AppAnimation2d.Core;

/// <summary>How the artwork follows when the working sheet changes size: <see cref="Reposition"/> keeps
/// its scale and shifts it by the anchor; <see cref="Scale"/> keeps its aspect ratio and fits it to the new sheet.</summary>
public enum SheetResizeMode { Reposition, Scale, Fit = Scale }
