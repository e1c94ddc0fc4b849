namespace AppAnimation2d.Core;

/// <summary>Fill searches Gap's worth of pixels to either side of every centreline to form the boundary it must stop at. Unbounded would push a stray stroke across the canvas.</summary>
public sealed record FillOptions(float Gap, bool CloseOpenStrokes, bool AllowLeak)
{
    /// <summary>
    /// The record does not clamp Gap to this; every preset stays under it, the largest at 50.
    /// </summary>
    public const float MaxGap = 120f;

    /// <summary>Reads the first preset rather than spelling the configuration again, so the two could not drift apart.</summary>
    public static FillOptions Default => FillPresets.All[FillPresets.DefaultIndex].Options;
}
