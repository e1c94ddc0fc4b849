namespace AppAnimation2d.Core.Tour;

using System.Numerics;

/// <summary>What the user had built when the tour began.</summary>
/// <remarks>The checklist passes against this rather than against fixed thresholds, so a step completes
/// because the work materialised and not because the same task arrived a second time: a curve that was
/// already on screen is not a curve the tour made, and a returning user who opens on a finished document
/// should not replay work they have already done.</remarks>
public readonly record struct TourBaseline(
    int Score,
    string Color,
    int ExportsDone,
    Vector2 Size = default,
    float Angle = 0f,
    float Thickness = 0f,
    int FrameCount = 0,
    string Curves = "",
    string Pads = "",
    int LayerCount = 0,
    string Effects = "");
