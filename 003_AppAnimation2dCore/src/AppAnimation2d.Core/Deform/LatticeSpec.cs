using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Geometría persistente de una retícula FFD: origen, tamaño, columnas y filas.
/// </summary>
public readonly record struct LatticeSpec(Vector2 Origin, Vector2 Size, int Columns, int Rows);
