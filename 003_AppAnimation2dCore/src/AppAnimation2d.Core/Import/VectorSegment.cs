using System.Numerics;

namespace AppAnimation2d.Core.Import
{
    /// <summary>
    /// A path edge. A line stores its end point in
    /// <see cref="VectorSegment.End"/> with <see cref="VectorSegment.Curve"/>
    /// false; a cubic curve stores its control points in
    /// <see cref="VectorSegment.C1"/>/<see cref="VectorSegment.C2"/> with
    /// <see cref="VectorSegment.Curve"/> true. The start position is the end of
    /// the previous segment (or the subpath's <c>Start</c>).
    /// </summary>
    public readonly record struct VectorSegment(Vector2 C1, Vector2 C2, Vector2 End, bool Curve);

    /// <summary>One subpath of a drawable. Coordinates are SVG user units, y down.</summary>
    public sealed class VectorSubpath
    {
        /// <summary>
        /// A new subpath has no segments and Closed false, so it stays open until a caller sets
        /// Closed.
        /// </summary>
        public VectorSubpath(Vector2 start)
        {
            Start = start;
            Segments = new List<VectorSegment>();
        }

        public Vector2 Start { get; }
        /// <summary>
        /// Each segment starts where the previous one ended, so segments must be appended in
        /// drawing order.
        /// </summary>
        public List<VectorSegment> Segments { get; }
        /// <summary>False for an open subpath such as a <c>&lt;line&gt;</c> or
        /// <c>&lt;polyline&gt;</c>.</summary>
        public bool Closed { get; set; }
    }

    /// <summary>
    /// A filled or stroked drawable on the parsed path ledger. Coordinates are
    /// SVG user units, y down, in document space (root viewBox mapped, each
    /// <c>&lt;use&gt;</c> instance baked in).
    /// </summary>
    public sealed record VectorItem(IReadOnlyList<VectorSubpath> Subpaths, uint? Fill,
                                    uint? Stroke, float StrokeWidth, bool EvenOdd,
                                    string? Layer, int Group, bool Clipped);
}
