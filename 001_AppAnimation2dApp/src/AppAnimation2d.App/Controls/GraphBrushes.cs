/*
 * Turns a graph palette's packed ARGB values into Avalonia brushes, pens and colors for drawing
 * the node graph. Of keeps one shared instance for light palettes and one for dark, built on first
 * request from whichever palette is passed. A later palette with the same IsLight value gets the
 * instance built from the first one.
 */
using Avalonia.Media;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.App.Controls;

/// <summary>The graph palette resolved to Avalonia media and cached per palette.</summary>
internal sealed class GraphBrushes
{
    /// <summary>
    /// Cache slots filled lazily by Of; being static, they are shared by every caller.
    /// </summary>
    static GraphBrushes? _dark, _light;
    GraphBrushes(GraphPalette p)
    {
        Palette = p;
        Canvas = Solid(p.Canvas);
        Inside = Solid(p.Inside);
        Dot = Solid(p.Dot);
        Body = Solid(p.Body);
        Shadow = Solid(p.Shadow);
        Ink = Solid(p.Ink);
        Tunnel = Solid(p.Tunnel);
        HintBack = Solid(p.HintBack);
        // Pens carry fixed stroke widths: 1 here, 1.4 for the minimap view frame.
        HintBorder = new Pen(Solid(p.HintBorder), 1);
        HintText = Solid(p.HintText);
        Reject = Solid(p.Reject);
        MiniBack = Solid(p.MiniBack);
        MiniNode = Solid(p.MiniNode);
        // The minimap highlight reuses the palette's Selection color.
        MiniPicked = Solid(p.Selection);
        MiniView = new Pen(Solid(p.MiniView), 1.4);
    }

    public GraphPalette Palette { get; }
    public IBrush Canvas { get; }
    public IBrush Inside { get; }
    public IBrush Dot { get; }
    public IBrush Body { get; }
    public IBrush Shadow { get; }
    public IBrush Ink { get; }
    public IBrush Tunnel { get; }
    public IBrush HintBack { get; }
    public IPen HintBorder { get; }
    public IBrush HintText { get; }
    public IBrush Reject { get; }
    public IBrush MiniBack { get; }
    public IBrush MiniNode { get; }
    public IBrush MiniPicked { get; }
    public IPen MiniView { get; }

    /// <summary>
    /// These colors are recomputed from Palette on each read rather than stored.
    /// </summary>
    public Color TextColor => Color.FromUInt32(Palette.Text);
    public Color MutedColor => Color.FromUInt32(Palette.Muted);
    public Color InkColor => Color.FromUInt32(Palette.Ink);
    public Color BadgeColor => Color.FromUInt32(Palette.Badge);
    public Color SelectionColor => Color.FromUInt32(Palette.Selection);

    public static GraphBrushes Of(GraphPalette palette) => palette.IsLight
        ? _light ??= new GraphBrushes(palette)
        : _dark ??= new GraphBrushes(palette);

    /// <summary>
    /// FromUInt32 reads the value as ARGB, so 0xFF000000 is opaque black.
    /// </summary>
    static SolidColorBrush Solid(uint argb) =>
        new(Color.FromUInt32(argb));
}
