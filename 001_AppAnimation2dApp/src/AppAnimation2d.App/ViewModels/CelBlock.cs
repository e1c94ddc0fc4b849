namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// A block of copied cels: <see cref="Width"/> frames of each copied layer, one row per layer
/// from the top. A row holds, frame by frame, what <see cref="TimelineEdit.Paste"/> puts back:
/// the strokes of a vector cel (<c>Stroke[]</c>), the pixels of a raster one
/// (<c>RasterCel</c>), or null for an empty frame.
/// </summary>
public sealed record CelBlock(int Width, object?[][] Rows);
