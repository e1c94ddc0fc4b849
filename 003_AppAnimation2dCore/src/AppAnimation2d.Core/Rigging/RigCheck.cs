namespace AppAnimation2d.Core;

/// <summary>
/// Aliases share values: PivotOut and PivotOffDrawing are both PivotOutsidePiece.
/// </summary>
public enum RigCheckKind
{
    EmptyLayer, PivotOutsidePiece, JointGap, PieceSwallowsParent, NotAttached,
    // The App's names for the same finds.
    NoParts = EmptyLayer, PivotOut = PivotOutsidePiece, PivotOffDrawing = PivotOutsidePiece,
    Gap = JointGap, Swallow = PieceSwallowsParent, Unattached = NotAttached,
}
