using AppAnimation2d.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppAnimation2d.App.ViewModels;

// One puppet piece: a group of one or more strokes, named and given a pivot.
public sealed partial class PuppetPieceRow : ObservableObject
{
    [ObservableProperty] private string _name;
    [ObservableProperty] private decimal _pivotX;
    [ObservableProperty] private decimal _pivotY;

    public PuppetPieceRow(string name, decimal pivotX, decimal pivotY,
        IReadOnlyList<Stroke> strokes)
    {
        _name = name;
        _pivotX = pivotX;
        _pivotY = pivotY;
        // Strokes are fixed at construction. Only the name and the pivot are observable and
        // editable.
        Strokes = strokes;
    }

    // The strokes this piece is made of.
    public IReadOnlyList<Stroke> Strokes { get; }
}
