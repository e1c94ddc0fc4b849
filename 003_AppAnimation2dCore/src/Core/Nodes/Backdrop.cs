namespace AppAnimation2d.Core.Nodes;

/// <summary>A comment rectangle on the canvas, for people rather than the machine: it has no sockets and changes
/// nothing. <see cref="Contains"/> tells whether a node's rectangle lies wholly inside it.</summary>
/// <param name="Scope">the graph level it lives on, null on the main canvas</param>
/// <param name="Width">its size on canvas, in canvas units</param>
public sealed record Backdrop(
    int Id,
    NodeId? Scope,
    float X,
    float Y,
    float Width,
    float Height,
    uint Color,
    string Title,
    string Note)
{
    /// <summary>
    /// The smallest size a backdrop is given, in canvas units.
    /// </summary>
    public const float MinWidth = 120;
    public const float MinHeight = 70;

    /// <summary>
    /// Edges count as inside. For a backdrop at X 0 with Width 100, a node at x 60 with w 40 ends
    /// at 100 and is contained.
    /// </summary>
    public bool Contains(float x, float y, float w, float h)
        => x >= X && y >= Y && x + w <= X + Width && y + h <= Y + Height;
}

/// <summary>A cable's bend points.</summary>
public sealed record CableBend(Edge Edge, System.Numerics.Vector2[] Points);
