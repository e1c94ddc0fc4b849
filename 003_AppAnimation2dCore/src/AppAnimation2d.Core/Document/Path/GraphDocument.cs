/*
 * Defines two positional records: one holds a keyframe at a frame, and one holds an edge joining a
 * From/To pair with their ports.
 */
using System.Text.Json;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

/// <summary>
/// If omitted, ScaleX and ScaleY default to one, other floats to zero, and strings to null.
/// </summary>
internal sealed record GraphKeyFile(
    int Frame,
    float X,
    float Y,
    Easing Easing,
    bool HasControl,
    float ControlX,
    float ControlY,
    string? Curve = null,
    float Angle = 0f,
    float ScaleX = 1f,
    float ScaleY = 1f,
    string? CurveY = null,
    string? CurveAngle = null,
    string? CurveScale = null,
    float Z = 0f,
    string? CurveZ = null);

internal sealed record GraphEdgeFile(int From, int FromPort, int To, int ToPort);
