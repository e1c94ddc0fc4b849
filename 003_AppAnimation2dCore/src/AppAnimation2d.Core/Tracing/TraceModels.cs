using System.Collections.Generic;

namespace AppAnimation2d.Core.Tracing;

/// <summary>
/// As a record, equal option sets compare equal, and a changed copy comes from a with expression.
/// </summary>
public sealed record TraceOptions(
    TraceMode Mode = TraceMode.Line,
    // The ink threshold; measured from the drawing when left out.
    float? Threshold = null,
    float Tolerance = 1f,
    float MinArea = 12f,
    int SmoothRounds = 4,
    float CornerSpan = 4f,
    bool KeepBackground = false,
    int MaxShapes = 4000);

/// <summary>
/// The outcome of a trace: the traced items, the threshold used, the ink colour, the
/// palette and whether a cut was made.
/// </summary>
public sealed record TraceResult(
    List<TracedItem> Items,
    float Threshold,
    uint Ink,
    uint[] Colors,
    bool Cut);
