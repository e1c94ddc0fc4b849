using System;

namespace AppAnimation2d.Core.Raster;

// Brush settings for raster painting. Erase and disabled pressure keep the full size.
public readonly record struct RasterBrush(
    uint Argb,
    float Size,
    float Hardness = 0.85f,
    float Opacity = 1f,
    bool Erase = false,
    bool Pressure = true)
{
    public const float MinSize = 0.5f;

    public float RadiusAt(float pressure)
    {
        // Full pressure gives factor 1 and zero pressure gives 0.25. For example, Size 20 at
        // pressure 0.5 gives factor 0.625, so the diameter is 12.5.
        float factor = Erase || !Pressure ? 1f : 0.25f + 0.75f * Math.Clamp(pressure, 0f, 1f);
        // MinSize floors the diameter before halving, so the radius is never below 0.25.
        return Math.Max(MinSize, Size * factor) / 2f;
    }
}
