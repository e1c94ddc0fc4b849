namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// A density's node geometry: the card's size, the gap between two cards, and
/// the space a group keeps for its header. Every node in a composite is the
/// same size, so they can stand in a square grid where one pitch serves both
/// axes.
///
/// <para>
/// Held by the tool and the canvas, which agree by construction since both read
/// this table. A value type - the lookup is implicit in the density, so there
/// is nothing for another crate to match.
/// </para>
/// </summary>
public readonly record struct NodeMetrics(
    float Width,
    float Height,
    float ColumnGap,
    float RowGap,
    float GroupPad,
    float GroupHeader)
{
    /// <summary>The cell's step between two cards.</summary>
    public float PitchX => Width + ColumnGap;

    /// <summary>The row's step between two cards.</summary>
    public float PitchY => Height + RowGap;

    /// <summary>The geometry of a density's nodes.</summary>
    public static NodeMetrics For(NodeDensity density) => density switch
    {
        NodeDensity.Compact => new NodeMetrics(
            Width: 124f, Height: 30f, ColumnGap: 56f, RowGap: 10f, GroupPad: 16f, GroupHeader: 28f),
        NodeDensity.Wide => new NodeMetrics(
            Width: 176f, Height: 56f, ColumnGap: 96f, RowGap: 22f, GroupPad: 22f, GroupHeader: 34f),
        _ => new NodeMetrics(
            Width: 150f, Height: 40f, ColumnGap: 64f, RowGap: 12f, GroupPad: 18f, GroupHeader: 30f),
    };

    /// <summary>The density a scene field names; anything unknown is Normal.</summary>
    public static NodeDensity Parse(string? text) => text switch
    {
        "compact" => NodeDensity.Compact,
        "wide" => NodeDensity.Wide,
        _ => NodeDensity.Normal,
    };

    /// <summary>The scene-format name of a density.</summary>
    public static string Name(NodeDensity density) => density switch
    {
        NodeDensity.Compact => "compact",
        NodeDensity.Wide => "wide",
        _ => "normal",
    };
}
