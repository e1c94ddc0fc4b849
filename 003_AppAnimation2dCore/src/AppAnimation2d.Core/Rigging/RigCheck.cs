namespace AppAnimation2d.Core;

public enum RigCheckKind { EmptyLayer, PivotOutsidePiece, JointGap, PieceSwallowsParent, NotAttached }
