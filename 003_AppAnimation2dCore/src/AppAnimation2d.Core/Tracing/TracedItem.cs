using AppAnimation2d.Core.Import;

namespace AppAnimation2d.Core.Tracing;

/// <summary>One traced shape and the layer it belongs to.</summary>
/// <param name="Item">The shape.</param>
/// <param name="Art">Whether it is line work or a colour area.</param>
public sealed record TracedItem(VectorItem Item, ArtLayer Art);
