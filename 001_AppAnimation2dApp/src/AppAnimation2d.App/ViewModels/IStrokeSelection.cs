using System.Collections.Generic;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// The canvas's stroke selection as the view model reads it: whether there is one, the layer it
/// lives on, its box and its strokes. The canvas implements it and is handed to
/// <see cref="MainViewModel.StrokeSelection"/>, so placing a joint or splitting a piece works on
/// what is picked without the view model knowing the control.
/// </summary>
public interface IStrokeSelection
{
    /// <summary>At least one stroke is picked.</summary>
    bool HasSelection { get; }

    /// <summary>The layer the picked strokes belong to; null with nothing picked.</summary>
    Layer? SelectionLayer { get; }

    /// <summary>The box around the picked strokes, in the layer's coordinates; null with nothing picked.</summary>
    Box? SelectionBounds { get; }

    /// <summary>The picked strokes, in the order they were picked.</summary>
    IReadOnlyList<Stroke> SelectedStrokes { get; }
}
