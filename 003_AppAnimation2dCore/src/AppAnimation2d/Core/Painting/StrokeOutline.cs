namespace AppAnimation2d.Core;

using System.Numerics;
using System.Runtime.CompilerServices;

/// <summary>
/// Outline geometry of strokes: the width at a point, the outline itself and the taper at the ends.
/// </summary>
public static class StrokeOutline
{
    /// <summary>
    /// Outlines of strokes, kept for as long as the snapshot lives.
    /// </summary>
    private static readonly ConditionalWeakTable<StrokeSnapshot, Vector2[]> Cache = new();

    /// <summary>Erasers keep their size; uniform strokes keep it too, others scale with pressure
    /// from a quarter of it. Never below <see cref="MinWidth"/> except for erasers.</summary>
    public static float WidthAt(StrokeSnapshot stroke, StrokePoint p)
        => stroke.IsEraser ? stroke.Size
            : stroke.Style.Profile == StrokeProfile.Uniform
                ? Math.Max(MinWidth, stroke.Size)
                : Math.Max(MinWidth, stroke.Size * (0.25f + 0.75f * p.Pressure));

    /// <summary>Hands back the cached outline.</summary>
    public static Vector2[] For(StrokeSnapshot stroke) => Cache.GetValue(stroke, Build);

    /// <summary>Cached for whole strokes, built in this thread's scratch otherwise.</summary>
    public static ReadOnlySpan<Vector2> ForDrawing(StrokeSnapshot stroke)
        => !stroke.Points.IsWhole ? Shared(stroke) : For(stroke);

    /// <summary>One-off outline that isn't loaded in cache.</summary>
    public static Vector2[] Build(StrokeSnapshot stroke) => Shared(stroke).ToArray();

    /// <summary>
    /// The outline from this thread's reusable builder; empty for a stroke without points.
    /// </summary>
    private static ReadOnlySpan<Vector2> Shared(StrokeSnapshot stroke)
        => stroke.Points.Length == 0 ? default
            : (_builder ??= new OutlineBuilder()).Build(stroke);

    /// <summary>
    /// One builder per thread. A span it hands back refers to that builder, so For and Build copy
    /// it out with ToArray.
    /// </summary>
    [ThreadStatic] private static OutlineBuilder? _builder;

    /// <summary>
    /// With length 100 and size 2: min(90, 8 + 15) = 23. With length 10 and size 2: one end gets
    /// min(9, 9.5) = 9; both ends get min(5, 9.5) = 5 each, so the two tapers never overlap.
    /// </summary>
    internal static float TaperLength(float length, float size, bool both)
        => MathF.Min(length * (both ? HalfTaperFraction : TaperFraction), size * 4 + length * TaperRatio);

    /// <summary>Radius of 0 at distance 0, full radius at <paramref name="taper"/>; square root.</summary>
    internal static float TaperFactor(float distance, float taper)
        => taper <= 0 || distance >= taper ? 1 : MathF.Sqrt(MathF.Max(0, distance / taper));

    /// <summary>
    /// The width floor for non-eraser strokes. Size 8 at pressure 0 gives 8 × 0.25 = 2.
    /// </summary>
    private const float MinWidth = 0.5f;

    /// <summary>
    /// The largest share of the length one taper may take when only one end tapers.
    /// </summary>
    private const float TaperFraction = 0.9f;

    /// <summary>
    /// The share per end when both ends taper, keeping the two from crossing.
    /// </summary>
    private const float HalfTaperFraction = 0.5f;

    /// <summary>
    /// The growth of the taper cap with length, added to four times the size.
    /// </summary>
    private const float TaperRatio = 0.15f;
}
