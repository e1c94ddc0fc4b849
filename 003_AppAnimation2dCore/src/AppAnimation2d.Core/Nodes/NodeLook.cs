namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// The geometry of one node card: where the name, the optional subtitle, the
/// header band, and the ports sit. A node puts one thing on a card: the
/// group's name, or a drawing's name over its channel.
///
/// <para>
/// Kept apart from <see cref="NodeMetrics" /> because the two answer different
/// questions. <see cref="NodeMetrics" /> is the card's outer size and the gap
/// between cards; <see cref="NodeLook" /> is what is inside the card, and that
/// changes with what the card holds. A one-line group and a two-line drawing
/// are the same card <em />size, so the same pitch on screen.
/// </para>
///
/// <para>
/// A wide node's header is taller and carries the kind's tinted band down the
/// card's left. That band is part of the wide shape, not a coloured rectangle
/// pasted over the whole card: the whole card in the kind's colour read as a
/// different, muddier card, and hid a renamed one's title.
/// </para>
///
/// <para>
/// A value type (the lookup hands back zero per card) and implicit in the
/// density, so nothing another crate has to match.
/// </para>
/// </summary>
public readonly record struct NodeLook(
    double Header,
    double NameSize,
    double NameTop,
    double SubtitleSize,
    double SubtitleTop,
    double ArrowTop,
    double PortRadius,
    double Corner,
    bool HasBody)
{
    /// <summary>
    /// One text line, as a fraction of its size.
    /// </summary>
    public const double LineHeight = 1.34;

    /// <summary>The kind badge's height; centred in the header.</summary>
    public const double BadgeHeight = 16.0;

    /// <summary>The look of a density's node.</summary>
    public static NodeLook For(NodeDensity density) => density switch
    {
        // `Header` is the header BAND's height, not a bottom edge: the kind
        // tint is painted from the top of the card down to here, a strip down
        // the left of a wide node, a cap along the top of an elongated one. A
        // line drawn across the whole card in the kind's colour makes two
        // different cards out of two drawings.
        // The same fixed sizes at every zoom: a fill on a fixed-size node
        // moves while its name does not, so a header that grows with the metrics
        // makes a node's background drift in size against the nodes around it.
        NodeDensity.Compact => new NodeLook(
            Header: 30.0,
            NameSize: 11.5,
            NameTop: 7.0,
            SubtitleSize: 0.0,
            SubtitleTop: 0.0,
            ArrowTop: 8.0,
            PortRadius: 4.5,
            Corner: 8.0,
            HasBody: false),
        NodeDensity.Wide => new NodeLook(
            Header: 24.0,
            NameSize: 12.5,
            NameTop: 5.0,
            SubtitleSize: 10.5,
            SubtitleTop: 31.0,
            ArrowTop: 28.0,
            PortRadius: 6.5,
            Corner: 11.0,
            HasBody: true),
        _ => new NodeLook(
            Header: 20.0,
            NameSize: 12.0,
            NameTop: 3.0,
            SubtitleSize: 10.0,
            SubtitleTop: 22.0,
            ArrowTop: 22.0,
            PortRadius: 5.5,
            Corner: 9.0,
            HasBody: true),
    };

    /// <summary>The kind badge's top, centring it in the header.</summary>
    public double BadgeTop => (Header - BadgeHeight) / 2.0;

    /// <summary>The name line's bottom edge.</summary>
    public double NameBottom => NameTop + (NameSize * LineHeight);

    /// <summary>The subtitle line's bottom edge, or zero when there is none.</summary>
    public double SubtitleBottom => HasBody ? SubtitleTop + (SubtitleSize * LineHeight) : 0.0;
}
