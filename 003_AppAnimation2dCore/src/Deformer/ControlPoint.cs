using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// One anchor of the shape's cubic outline. The position is absolute; the
/// two handles are offsets from it, so they read as arms, dragging either
/// one is just this struct with a changed field, and translating a whole
/// selection never rewrites a handle.
/// </summary>
public readonly record struct ControlPoint(Vector2 Position, Vector2 HandleIn, Vector2 HandleOut)
{
    /// <summary>The handle positions themselves.</summary>
    public Vector2 AbsoluteIn => Position + HandleIn;

    /// <summary>
    /// With Smooth, position (10, 0) and handle (3, 1) put AbsoluteOut at (13, 1) and AbsoluteIn at
    /// (7, −1).
    /// </summary>
    public Vector2 AbsoluteOut => Position + HandleOut;

    /// <summary>A corner: neither handle is in play.</summary>
    public static ControlPoint Corner(Vector2 position) =>
        new(position, Vector2.Zero, Vector2.Zero);

    /// <summary>
    /// A smooth point: the two handles mirror each other, so the curve
    /// passes through with one tangent instead of creasing.
    /// </summary>
    public static ControlPoint Smooth(Vector2 position, Vector2 handleOut) =>
        new(position, -handleOut, handleOut);

    /// <summary>
    /// Handles are offsets, so they travel with the anchor unchanged.
    /// </summary>
    public ControlPoint MovedBy(Vector2 delta) => this with { Position = Position + delta };
}
