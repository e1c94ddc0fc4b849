namespace AppAnimation2d.Core;

public enum SheetResizeMode { Reposition, Scale }
