namespace AppAnimation2d.Core.Tracing;

/// <summary>
/// What the tracer reads: an image as its colours, nothing else, so the conversion never meets a
/// file format or a UI type.
/// </summary>
/// <param name="Width">Image width in pixels.</param>
/// <param name="Height">Image height in pixels.</param>
/// <param name="Argb">
/// Colours as 0xAARRGGBB, one per pixel, row by row from the top left.
/// </param>
public sealed record TraceBitmap(int Width, int Height, uint[] Argb);
