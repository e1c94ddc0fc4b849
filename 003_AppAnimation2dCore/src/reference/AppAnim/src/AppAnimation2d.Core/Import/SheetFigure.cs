using System.Numerics;

namespace AppAnimation2d.Core.Import;

// A group of vector items kept together with the box that bounds them
public sealed record SheetFigure(IReadOnlyList<VectorItem> Items, Vector2 Min, Vector2 Max)
{
    public float Width => Max.X - Min.X;
    public float Height => Max.Y - Min.Y;
    public Vector2 Center => (Min + Max) / 2f;
    /// <summary>
    /// A box from (1,2) to (4,6) gives an area of 3 by 4, which is 12.
    /// </summary>
    public float Area => Width * Height;
}
