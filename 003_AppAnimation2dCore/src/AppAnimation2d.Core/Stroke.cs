using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Inmutable snapshot, usado once the stroke is finished. Thread
/// safe to render while a new stroke forms.
/// </summary>
public sealed record StrokeSnapshot(
    uint Color,
    float Size,
    bool IsEraser,
    PointSlice Points,
    bool Fill = false,
    uint FillColor = 0,
    bool Outline = true,
    int SwatchId = 0,
    int FillSwatchId = 0,
    bool Closed = false,
    StrokeStyle Style = default,
    ArtLayer Art = ArtLayer.Line,
    StrokeShade Shade = default);

/// <summary>
/// A vector brush stroke: a list of input points plus the brush parameters.
/// </summary>
public sealed class Stroke
{
    /// <summary>
    /// A null buffer marks the stroke as sealed. It starts at 16 points and doubles each time it
    /// fills.
    /// </summary>
    StrokePoint[]? _buffer = new StrokePoint[16];
    int _count;
    StrokeSnapshot? _frozen;

    public Stroke(uint color, float size, bool isEraser,
        bool fill = false, uint fillColor = 0, bool outline = true,
        int swatchId = 0, int fillSwatchId = 0,
        bool closed = false, StrokeStyle style = default, ArtLayer art = ArtLayer.Line,
        StrokeShade shade = default)
    {
        Art = art; Shade = shade; Closed = closed; Style = style;
        SwatchId = swatchId; FillSwatchId = fillSwatchId;
        Color = color; Size = size; IsEraser = isEraser;
        Fill = fill; FillColor = fillColor; Outline = outline;
    }

    // A stroke materialized from points.
    Stroke(uint color, float size, bool isEraser, bool fill, uint fillColor, bool outline,
        int swatchId, int fillSwatchId, bool closed, StrokeStyle style, ArtLayer art, StrokeShade shade,
        PointSlice points)
        : this(color, size, isEraser, fill, fillColor, outline, swatchId, fillSwatchId, closed, style, art, shade)
    {
        // A stroke built from ready points is sealed from the start, so Add throws and Seal does
        // nothing.
        _buffer = null;
        _count = points.Count;
        _frozen = new StrokeSnapshot(color, size, isEraser, points, fill, fillColor, outline, swatchId, fillSwatchId, closed, style, art, shade);
    }

    public uint Color { get; }
    public float Size { get; }
    public bool IsEraser { get; }
    public bool Fill { get; }      // free-form stroke only
    public uint FillColor { get; } // credited swatch color under an Outline-off fill
    public bool Outline { get; }   // with Fill it closes and can take the outline off

    // Provenance: the swatch id that supplied the stroke color (line) and, for a
    // fill-only dab, the fill color; 0 for an off-palette stroke.
    public int SwatchId { get; }
    public int FillSwatchId { get; }
    public bool Closed { get; }         // outline only: true closes the loop
    public StrokeStyle Style { get; }   // outline brush look (Natural by default)
    public ArtLayer Art { get; }        // which channel this stroke belongs to
    public StrokeShade Shade { get; }   // cell look (flat by default)

    /// <summary>Points received so far.</summary>
    public int Count => _count;

    /// <summary>True when the stroke is finished.</summary>
    public bool IsSealed => _buffer == null;

    /// <summary>Adds a point while drawing.</summary>
    public void Add(StrokePoint point)
    {
        if (_buffer == null)
            throw new InvalidOperationException("El trazo ya está terminado.");
        // Growth doubles the capacity: 16, 32, 64. Array.Resize gives a new array, and Add
        // otherwise writes only past _count, so an earlier snapshot's first points are left
        // untouched.
        if (_count == _buffer.Length)
            Array.Resize(ref _buffer, _count * 2);
        _buffer[_count++] = point;
        // Drops the cached snapshot so the next Snapshot call includes this point.
        _frozen = null;
    }

    /// <summary>Trims the buffer and freezes the snapshot; call on commit.</summary>
    public void Seal()
    {
        if (_buffer == null)
            return;
        // Copies to an array of exactly _count, so the sealed snapshot has no spare capacity.
        _frozen = MakeSnapshot((PointSlice)_buffer.AsSpan(0, _count).ToArray());
        _buffer = null;
    }

    /// <summary>Read-only view for the renderer; freezes it while drawing.</summary>
    public StrokeSnapshot Snapshot() =>
        _frozen ?? (_frozen = MakeSnapshot(new PointSlice(_buffer!, _count)));

    StrokeSnapshot MakeSnapshot(PointSlice points) =>
        new(Color, Size, IsEraser, points, Fill, FillColor, Outline, SwatchId, FillSwatchId, Closed, Style, Art, Shade);

    /// <summary>A sealed copy with transformed points; used by selection.</summary>
    public Stroke Derive(Func<StrokePoint, StrokePoint>? map = null,
        uint? color = null, float? size = null, bool? fill = null, uint? fillColor = null, bool? outline = null,
        int? swatchId = null, int? fillSwatchId = null,
        bool? closed = null, StrokeStyle? style = null, ArtLayer? art = null, StrokeShade? shade = null)
    {
        // Works on a live stroke too. The result always owns a fresh array and is sealed. IsEraser
        // is always kept.
        var points = Snapshot().Points;
        var copy = new StrokePoint[points.Length];
        for (int i = 0; i < points.Length; i++)
            copy[i] = map is null ? points[i] : map(points[i]);
        return new Stroke(color ?? Color, size ?? Size, IsEraser,
            fill ?? Fill, fillColor ?? FillColor, outline ?? Outline, swatchId ?? SwatchId, fillSwatchId ?? FillSwatchId,
            closed ?? Closed, style ?? Style, art ?? Art, shade ?? Shade, (PointSlice)copy);
    }

    /// <summary>
    /// Same look, completely new geometry: the sealed copy renderers keep for
    /// shapes whose points are derived (corner-flattened outline, open fill).
    /// </summary>
    public Stroke WithPoints(PointSlice points, bool? closed = null) =>
        new(Color, Size, IsEraser, Fill, FillColor, Outline, SwatchId, FillSwatchId,
            closed ?? Closed, Style, Art, Shade, points);

    /// <summary>Free-transform step: maps points and rescales the nib width.</summary>
    public Stroke Transformed(Matrix3x2 matrix)
    {
        // This is the square root of the absolute determinant, so it is the linear scale. Scaling
        // by 2 gives a determinant of 4 and a scale of 2, so size 3 becomes 6. Mirroring keeps the
        // width. A near-zero determinant keeps Size, and widths never drop below 0.5.
        float scale = MathF.Sqrt(MathF.Abs(matrix.M11 * matrix.M22 - matrix.M12 * matrix.M21));
        return Derive(p => p.Transformed(matrix),
            size: scale > 1e-4f ? Math.Max(0.5f, Size * scale) : Size);
    }
}
