using System.Numerics;

namespace AppAnimation2d.Core;

// SheetResizeMode is declared once, in StageFitting.cs.

/// <summary>
/// A request to change the working sheet's dimensions, kept as plain numbers rather than as a
/// transform so it can be computed and tested without a document.
/// </summary>
/// <param name="AnchorX">Fraction, 0 left through 1 right, of where the old drawing's left edge lands.</param>
/// <param name="AnchorY">Fraction, 0 top through 1 bottom, of where the old drawing's top edge lands.</param>
public readonly record struct SheetResize(
    int OldWidth, int OldHeight, int NewWidth, int NewHeight,
    float AnchorX, float AnchorY, SheetResizeMode Mode)
{
    /// <summary>
    /// Uniform scale a Scale resize applies: the smaller of the two axis ratios, since that is the
    /// one that fits the whole drawing. Always 1 for Reposition.
    /// </summary>
    public float ScaleFactor => Mode == SheetResizeMode.Scale
        ? System.Math.Min((float)NewWidth / OldWidth, (float)NewHeight / OldHeight)
        : 1f;

    /// <summary>
    /// Transform carrying old drawing coordinates to their place on the new sheet. Crop is a pure
    /// translation; Scale a uniform stretch about the origin followed by the same kind of shift.
    /// </summary>
    public Matrix3x2 Matrix
    {
        get
        {
            float scale = ScaleFactor;
            // The anchor spreads the space left over after scaling. Old 100x50 to new 200x200 in
            // Scale mode gives scale min(2, 4) = 2, so dx = 0 and dy = 100 * AnchorY.
            float dx = (NewWidth - OldWidth * scale) * AnchorX;
            float dy = (NewHeight - OldHeight * scale) * AnchorY;
            // System.Numerics multiplies row vectors, so the scale applies first and the shift is
            // in new-sheet units.
            return Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation(dx, dy);
        }
    }

    /// <summary>Whether applying this has anything to do to the drawing - false when the transform is the identity.</summary>
    public bool ChangesContent => !Matrix.IsIdentity;
}
