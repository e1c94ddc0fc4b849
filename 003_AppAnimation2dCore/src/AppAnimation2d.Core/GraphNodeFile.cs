/*
 * Immutable record holding one graph node's fields, with value-based equality generated by the
 * compiler.
 */
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

/// <summary>
/// Callers that omit the trailing arguments get zero for X and Y and null for Keys and Pivot, so
/// readers must null-check both arrays.
/// </summary>
internal sealed record GraphNodeFile(
    NodeKind Kind,
    string Name,
    uint Color,
    byte Flags,
    int Parent,
    int Layer,
    int Payload,
    float X = default,
    float Y = default,
    GraphKeyFile[] Keys = null,
    float[] Pivot = null);
