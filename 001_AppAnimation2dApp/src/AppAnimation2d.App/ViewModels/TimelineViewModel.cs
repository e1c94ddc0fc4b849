using System.Globalization;

using Avalonia.Media;

using AppAnimation2d.App.Services;
using AppAnimation2d.Core;

using CommunityToolkit.Mvvm.ComponentModel;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// One frame in one layer. Its markers and brush are not worked out by the
/// cell itself: <see cref="Update"/> is handed the row's state and paints
/// from it.
/// </summary>
public sealed partial class CellViewModel : ObservableObject
{
    [ObservableProperty] private IBrush fill = TimelineBrushes.EmptyA;
    [ObservableProperty] private bool hasDrawing;
    [ObservableProperty] private bool hasKey;
    [ObservableProperty] private bool inTween;
    [ObservableProperty] private bool hasRigKey;
    [ObservableProperty] private bool inRigTween;
    [ObservableProperty] private bool deformerKey;
    [ObservableProperty] private bool deformerTween;
    [ObservableProperty] private IBrush mark = TimelineBrushes.TextMajor;
    [ObservableProperty] private string? drawingNumber;

    public CellViewModel(LayerRowViewModel row, int frame)
    {
        Row = row;
        Frame = frame;
    }

    // the palette lives in one place, where the theme and display mode reach it
    private static IBrush Selected => TimelineBrushes.CellSelected;
    private static IBrush Drawn => TimelineBrushes.CellDrawn;
    private static IBrush InRange => TimelineBrushes.CellRange;

    // one brush a cel colour, so a repaint hands each cell the brush it already holds
    private static readonly Dictionary<uint, IBrush> CelBrushes = new();
    /// <summary>
    /// This is the look used when Update is given none.
    /// </summary>
    private static readonly TimelineLook Plain = new();

    public LayerRowViewModel Row { get; }

    /// <summary>The frame this cell stands on. Fixed: the grid is static, only what it shows moves.</summary>
    public int Frame { get; }

    /// <summary>Whether the exposure carries on from an earlier frame.</summary>
    public bool Continues { get; private set; }

    /// <summary>Its position in the layout's list of drawings: where the hold bar counts from.</summary>
    public int Number { get; private set; }

    /// <summary>
    /// Nothing is raised here. The new values show only at the next Update.
    /// </summary>
    public void SetExposure(bool continues, int number)
    {
        Continues = continues;
        Number = number;
    }

    /// <summary>Recomputes the brush from the row model and the timeline's look; called for the cells a change touched.</summary>
    public void Update(
        bool drawn, bool isCurrentFrame, bool isSelected, bool inRange,
        bool key, bool tween, bool rigKey, bool rigTween, TimelineLook? look = null)
    {
        look ??= Plain;
        bool deformer = Row.IsDeformerRow;
        // On a deformer row, rig keys and tweens move to the Deformer flags, and drawings and keys
        // are hidden. InTween is the same for every row.
        HasDrawing = drawn && !deformer;
        InRigTween = rigTween && !deformer;
        HasKey = key && !deformer;
        HasRigKey = rigKey && !deformer;
        DeformerKey = rigKey && deformer;
        DeformerTween = rigTween && deformer;
        InTween = tween;
        // the cel colour, or the layer's tag when the look takes layer colours: a block fills the cell, a dot marks it
        uint argb = look.LayerColors && Row.TagColor != 0 ? Row.TagColor : look.CelColor;
        // The cache is static and shared by every cell, keeping one entry per distinct colour.
        if (!CelBrushes.TryGetValue(argb, out var cel)) CelBrushes[argb] = cel = new SolidColorBrush(argb);
        bool blocks = look.Style == TimelineCelStyle.Blocks;
        // In Blocks style the fill carries the colour, so the mark drops back to the text brush.
        // Otherwise the colour goes to the dot.
        Mark = blocks ? TimelineBrushes.TextMajor : cel;
        // The number appears only where an exposure starts and has a drawing number above 0.
        // Invariant culture keeps the digits the same in every locale.
        DrawingNumber = look.DrawingNumbers && Number > 0 && !Continues ? Number.ToString(CultureInfo.InvariantCulture) : null;
        // The order decides what wins: selection, then range, then a drawn block, then the current
        // frame. Otherwise rows alternate by the parity of their index.
        Fill = isSelected ? Selected
            : inRange ? InRange
            : drawn && blocks ? cel
            : isCurrentFrame ? TimelineBrushes.CurrentColumn
            : Row.Index % 2 == 0 ? TimelineBrushes.EmptyA : TimelineBrushes.EmptyB;
    }
}
