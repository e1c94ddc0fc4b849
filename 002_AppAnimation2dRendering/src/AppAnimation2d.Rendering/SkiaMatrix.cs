using System.Numerics;
using AppAnimation2d.Core.Nodes;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// <see cref="Matrix3x2"/>'s row-vector convention and Skia's column-vector one meet here and
/// nowhere else: the transpose lives in one name.
/// </summary>
public static class SkiaMatrix
{
    /// <summary>The same transform in Skia's convention.</summary>
    public static SKMatrix From(Matrix3x2 m) => new()
    {
        ScaleX = m.M11,
        SkewX = m.M21,
        TransX = m.M31,
        SkewY = m.M12,
        ScaleY = m.M22,
        TransY = m.M32,
        Persp0 = 0,
        Persp1 = 0,
        Persp2 = 1,
    };

    /// <summary>Concatenates <paramref name="m"/> onto the canvas, as a plain translation when it
    /// carries no scale or skew.</summary>
    public static void Apply(SKCanvas canvas, Matrix3x2 m)
    {
        // Only an exact identity linear part takes the translate path. Anything else goes through
        // Concat, which gives the same result.
        if (m.M11 == 1 && m.M22 == 1 && m.M12 == 0 && m.M21 == 0) canvas.Translate(m.M31, m.M32);
        else
        {
            SKMatrix matrix = From(m);
            canvas.Concat(ref matrix);
        }
    }

    /// <summary>Concatenates <paramref name="m"/> with a <see cref="PlaneTilt"/>'s bottom row, which
    /// carries the perspective divide, then clips to the tilted plane. A null tilt is the flat case.</summary>
    public static void Apply(SKCanvas canvas, Matrix3x2 m, PlaneTilt? tilt)
    {
        if (tilt is null) { Apply(canvas, m); return; }
        // This is the same transpose as From, but the tilt's W fills the perspective row instead
        // of 0, 0, 1.
        SKMatrix matrix = new(m.M11, m.M21, m.M31, m.M12, m.M22, m.M32, tilt.W.X, tilt.W.Y, tilt.W.Z);
        canvas.Concat(ref matrix);
        // The clip follows the concat, so it is set in the tilted space.
        PlaneClip.Apply(canvas, tilt);
    }
}
