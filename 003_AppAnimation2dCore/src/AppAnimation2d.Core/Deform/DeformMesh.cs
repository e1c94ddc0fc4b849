/*
 * Holds a deformable mesh as an untouched rest copy of vertex positions, a writable current copy
 * that deformers overwrite, a triangle index list checked at construction, and bone weights
 * allocated on first use. ResetToRest copies rest back into current, and Grid builds a regular
 * lattice with two triangles per cell.
 */
using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Mallado desfigurable de una capa: posiciones de reposo, posiciones actuales, pesos
/// óseos y triangulación.
/// </summary>
public sealed class DeformMesh
{
    private readonly Vector2[] _rest;
    private readonly Vector2[] _current;
    private readonly int[] _triangles;
    /// <summary>
    /// Stays null until Weights is first read, which is what HasWeights reports.
    /// </summary>
    private BoneWeights[]? _weights;

    public DeformMesh(ReadOnlySpan<Vector2> rest, ReadOnlySpan<int> triangles = default)
    {
        if (triangles.Length % 3 != 0)
            throw new ArgumentException("Los triángulos van de tres en tres índices.", nameof(triangles));
        // The uint cast makes negative indices fail the same bound check as indices past the end.
        foreach (var index in triangles)
            if ((uint)index >= (uint)rest.Length)
                throw new ArgumentException("Un triángulo apunta a un vértice que no existe.", nameof(triangles));

        // Rest and current are separate arrays, so writing through Current never alters Rest.
        _rest = rest.ToArray();
        _current = rest.ToArray();
        _triangles = triangles.ToArray();
    }

    public int VertexCount => _rest.Length;
    public int TriangleCount => _triangles.Length / 3;
    public bool HasWeights => _weights is not null;

    public ReadOnlySpan<Vector2> Rest => _rest;
    public Span<Vector2> Current => _current;
    public ReadOnlySpan<int> Triangles => _triangles;
    /// <summary>
    /// The first read allocates one default weight per rest vertex.
    /// </summary>
    public Span<BoneWeights> Weights => _weights ??= new BoneWeights[_rest.Length];

    public void ResetToRest() => _rest.AsSpan().CopyTo(_current);

    public (int A, int B, int C) Triangle(int index)
    {
        var i = index * 3;
        return (_triangles[i], _triangles[i + 1], _triangles[i + 2]);
    }

    /// <summary>Caja envolvente de las posiciones actuales.</summary>
    public (Vector2 Min, Vector2 Max) CurrentBounds() => Simd2D.Bounds(_current);

    /// <summary>Rejilla regular <paramref name="columns"/>×<paramref name="rows"/>, para herramientas y pruebas.</summary>
    public static DeformMesh Grid(Vector2 origin, Vector2 size, int columns, int rows)
    {
        if (columns < 2 || rows < 2) throw new ArgumentOutOfRangeException(nameof(columns), "Una rejilla necesita al menos 2×2 vértices.");

        var vertices = new Vector2[columns * rows];
        // Dividing by columns - 1 puts the last column at origin + size: with 3 columns and size.X
        // 10, x lands at 0, 5 and 10.
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < columns; x++)
                vertices[y * columns + x] = origin + new Vector2(size.X * x / (columns - 1), size.Y * y / (rows - 1));

        var triangles = new int[(columns - 1) * (rows - 1) * 6];
        int n = 0;
        for (int y = 0; y < rows - 1; y++)
            for (int x = 0; x < columns - 1; x++)
            {
                // For columns 3 at cell (0,0): a=0, b=1, c=3, d=4.
                int a = y * columns + x, b = a + 1, c = a + columns, d = c + 1;
                triangles[n++] = a; triangles[n++] = b; triangles[n++] = c;
                // Both triangles of a cell share the diagonal from b to c.
                triangles[n++] = b; triangles[n++] = d; triangles[n++] = c;
            }

        return new DeformMesh(vertices, triangles);
    }
}
