namespace AppAnimation2d.Core;

using System.Numerics;

/// <summary>A candidate position for a pivot to attach to, and what it attaches to.</summary>
/// <param name="Point">Where the candidate sits, in canvas coordinates.</param>
/// <param name="Kind">What the candidate is, so the screen can show why the pivot stopped there.</param>
public readonly record struct PivotSnap(Vector2 Point, PivotSnapKind Kind);
