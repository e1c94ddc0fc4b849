using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// An in-between stroke blended from a source stroke and a target, rotating about a centre
/// that moves from one pose's centre to the other's.
/// </summary>
/// <remarks>
/// Both endpoints must share the same eraser flag; the result is closed only when both are.
/// </remarks>
public sealed class ShapeMorph
{
    private readonly Stroke _from;
    private readonly Stroke _to;
    private readonly StrokePoint[] _a;
    private readonly StrokePoint[] _b;
    private readonly Vector2 _centerA;
    private readonly Vector2 _centerB;
    private readonly float _angle;
    private readonly bool _closed;
    private readonly MorphOptions _options;

    private ShapeMorph(Stroke from, Stroke to, MorphGeometry.Prepared shape,
        bool closed, MorphOptions options)
    {
        _from = from;
        _to = to;
        _a = shape.A;
        _b = shape.B;
        _centerA = shape.CenterA;
        _centerB = shape.CenterB;
        _angle = shape.Angle;
        _closed = closed;
        _options = options;
    }

    /// <summary>Size of each pose, after explicit anchors are made and the small side grown.</summary>
    public int VertexCount => _a.Length;

    /// <summary>
    /// Builds a morph between two strokes, or returns null when either is too small to blend or
    /// their eraser flags differ.
    /// </summary>
    public static ShapeMorph? Create(Stroke from, Stroke to, MorphOptions? options = null)
    {
        options ??= MorphOptions.Default;

        PointSlice fa = from.Snapshot().Points;
        PointSlice fb = to.Snapshot().Points;
        // Fewer than two points leaves no line to blend. An eraser cannot morph into paint, so
        // mismatched flags give no morph.
        if (from.IsEraser != to.IsEraser || fa.Length < 2 || fb.Length < 2)
        {
            return null;
        }

        // A closed stroke paired with an open one blends as open.
        bool closed = from.Closed && to.Closed;
        StrokePoint[] a = MorphGeometry.Explicit(fa, closed);
        StrokePoint[] b = MorphGeometry.Explicit(fb, closed);
        // Both poses are grown to the same anchor count so that At can pair _a[i] with _b[i] index
        // by index.
        int vertexCount = System.Math.Max(a.Length, b.Length);
        a = MorphGeometry.GrowTo(a, closed, vertexCount);
        b = MorphGeometry.GrowTo(b, closed, vertexCount);
        return new ShapeMorph(from, to, MorphGeometry.Prepare(a, b, closed, options), closed, options);
    }

    /// <summary>Snapshot of the blend at parameter t, clamped to [0, 1].</summary>
    public Stroke At(float t)
    {
        t = System.Math.Clamp(t, 0f, 1f);

        StrokePoint[] points = new StrokePoint[_a.Length];
        // The turn scales with t: none at t = 0 and the full prepared angle at t = 1. The blended
        // points are offsets that are added to the moving centre.
        Matrix3x2 rotation = Matrix3x2.CreateRotation(_angle * t);
        Vector2 center = Vector2.Lerp(_centerA, _centerB, t);
        for (int index = 0; index < points.Length; index++)
        {
            points[index] = LerpPoint(_a[index], _b[index], t, rotation, center);
        }

        // Properties that cannot blend switch at the midpoint, and t = 0.5 already takes the
        // target's.
        bool fromSide = t < 0.5f;
        // With blending off, colour, size and fill flip at the midpoint like the other properties.
        uint color = _options.BlendColor ? LerpColor(_from.Color, _to.Color, t) : (fromSide ? _from.Color : _to.Color);
        float size = _options.BlendSize ? Lerp(_from.Size, _to.Size, t) : (fromSide ? _from.Size : _to.Size);
        uint fillColor = _options.BlendColor ? LerpFill(t) : (fromSide ? _from.FillColor : _to.FillColor);

        return new Stroke(
            color,
            size,
            isEraser: _from.IsEraser,
            fill: fromSide ? _from.Fill : _to.Fill,
            fillColor: fillColor,
            outline: fromSide ? _from.Outline : _to.Outline,
            closed: _closed,
            style: fromSide ? _from.Style : _to.Style,
            art: fromSide ? _from.Art : _to.Art,
            shade: fromSide ? _from.Shade : _to.Shade)
            .WithPoints(points, _closed);
    }

    /// <summary>
    /// Blends one corner's position and handles in the local frame, then rotates them by the
    /// blended rotation and moves the position onto the blended centre.
    /// </summary>
    private static StrokePoint LerpPoint(StrokePoint a, StrokePoint b, float t,
        Matrix3x2 rotation, Vector2 center)
    {
        AnchorHandles ha = a.Handles;
        AnchorHandles hb = b.Handles;

        Vector2 position = Vector2.Transform(new Vector2(Lerp(a.X, b.X, t), Lerp(a.Y, b.Y, t)), rotation) + center;
        // Handles are offsets, so TransformNormal rotates them without adding the centre.
        Vector2 into = Vector2.TransformNormal(new Vector2(
            Lerp(ha.InX, hb.InX, t), Lerp(ha.InY, hb.InY, t)), rotation);
        Vector2 outOf = Vector2.TransformNormal(new Vector2(
            Lerp(ha.OutX, hb.OutX, t), Lerp(ha.OutY, hb.OutY, t)), rotation);

        // Every blended anchor gets Match, whatever modes the two ends had.
        AnchorHandles handles = new(into.X, into.Y, outOf.X, outOf.Y,
            HandleMode.Match);
        return new StrokePoint(
            position.X,
            position.Y,
            Lerp(a.Pressure, b.Pressure, t),
            false,
            handles);
    }

    /// <summary>
    /// Blends the two fills; a side whose fill is 0 falls back to its line colour, and the result
    /// is 0 only when both sides are 0.
    /// </summary>
    private uint LerpFill(float t)
    {
        if (_from.FillColor == 0 && _to.FillColor == 0)
        {
            return 0;
        }

        // A side with no fill blends from its line colour, so a fill fades in from the line rather
        // than from 0.
        uint fromBase = _from.FillColor == 0 ? _from.Color : _from.FillColor;
        uint toBase = _to.FillColor == 0 ? _to.Color : _to.FillColor;
        return LerpColor(fromBase, toBase, t);
    }

    private static float Lerp(float a, float b, float t)
    {
        return a + (b - a) * t;
    }

    /// <summary>
    /// Blends each of the four bytes on its own. Halfway from 0xFF000000 to 0 gives 127.5 in the
    /// top byte, which rounds to even 128, so the result is 0x80000000.
    /// </summary>
    private static uint LerpColor(uint a, uint b, float t)
    {
        uint result = 0;
        for (int shift = 0; shift < 32; shift += 8)
        {
            uint ca = (a >> shift) & 0xFF;
            uint cb = (b >> shift) & 0xFF;
            uint blended = (uint)System.Math.Clamp((int)MathF.Round(Lerp(ca, cb, t)), 0, 255);
            result |= blended << shift;
        }

        return result;
    }
}
