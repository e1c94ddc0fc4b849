using System;
using System.Linq;
using System.Numerics;

namespace AppAnimation2d.Core.Nodes;

// Presentation data for a graph: backdrops and cable bends. Instances are immutable; every edit returns a
// new copy.
public sealed record GraphNotes(Backdrop[] Backdrops, CableBend[] Bends)
{
    public static GraphNotes Empty { get; } = new([], []);

    // The next free id is one past the highest in use.
    public int NextId => Backdrops.Length == 0 ? 1 : Backdrops.Max(b => b.Id) + 1;

    /// <summary>
    /// This gives the type's default value when no backdrop has the id.
    /// </summary>
    public Backdrop Find(int id) => Array.Find(Backdrops, b => b.Id == id);
    /// <summary>
    /// Replacing a backdrop removes it from its old position and moves it to the end of the array.
    /// </summary>
    public GraphNotes With(Backdrop backdrop) => this with { Backdrops = [.. Backdrops.Where(b => b.Id != backdrop.Id), backdrop] };
    public GraphNotes Without(int id) => this with { Backdrops = [.. Backdrops.Where(b => b.Id != id)] };

    // The points the edge is drawn through; none when it has no bends.
    public Vector2[] BendsOf(Edge edge) => Array.Find(Bends, b => b.Edge == edge)?.Points ?? [];

    // Replaces the edge's bends, dropping the record outright when none remain.
    public GraphNotes WithBends(Edge edge, Vector2[] points)
    {
        var rest = Bends.Where(b => b.Edge != edge);
        // A bend record never holds an empty point list.
        return this with { Bends = points.Length == 0 ? [.. rest] : [.. rest, new CableBend(edge, points)] };
    }
}
