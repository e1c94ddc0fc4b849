using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Máquina que deforma un trazo a lo largo de un spline de Bézier, con un tramo final
/// que puede quedar rígido hacia el extremo.
/// </summary>
public sealed partial class CurveDeformer : Deformer, IGizmoTarget
{
    /// <summary>Clases de manija, con las que se codifica un identificador.</summary>
    public const int AnchorKind = 0, InKind = 1, OutKind = 2;
    /// <summary>Parte del extremo donde manda <c>rigidTip</c>, en que el tramo no se dobla.</summary>
    private const float BlendShare = 0.35f;

    /// <summary>
    /// Rest curve the bindings were made against. Nothing writes it after construction, so
    /// ResetCurve, the rigid tip and KeepLengths always read the original shape.
    /// </summary>
    private readonly ControlPoint[] _rest;
    private readonly ControlPoint[] _curve;
    private readonly CurveBinding[] _bindings;
    private readonly DeformMesh _mesh;
    private readonly float _rigidFrom;
    private readonly float _band;

    private readonly bool _keepLength;

    public CurveDeformer(DeformMesh mesh, ReadOnlySpan<ControlPoint> restCurve, float rigidTip = 0, bool keepLength = false)
    {
        _mesh = mesh;
        _keepLength = keepLength;
        // These are two separate copies, so editing _curve never moves the rest curve.
        _rest = restCurve.ToArray();
        _curve = restCurve.ToArray();
        _bindings = new CurveBinding[mesh.VertexCount];
        // Bindings are made once, against the rest curve and the rest mesh. Later edits change
        // only the curve they are applied to.
        CurveRig.Bind(mesh.Rest, _rest, _bindings);
        var segments = CurveMath.SegmentCount(restCurve);
        // Example: 5 points give 4 segments, and rigidTip 0.25 sets _rigidFrom to 3 and _band to 4
        // × 0.25 × 0.35 = 0.35. A tip of 0 or less sets _rigidFrom to float.MaxValue, which turns
        // the tip off. Values above 0.5 act as 0.5.
        var tip = Math.Clamp(rigidTip, 0, 0.5f);
        _rigidFrom = tip > 0 ? segments * (1 - tip) : float.MaxValue;
        _band = segments * tip * BlendShare;
    }

    /// <summary>¿Hay tramo rígido?</summary>
    public bool HasRigidTip => _rigidFrom < float.MaxValue;

    /// <summary>El spline actual, con las manijas tal y como las deja el tirador.</summary>
    public ReadOnlySpan<ControlPoint> Curve => _curve;

    /// <summary>Identificador de una manija: tres por punto de control.</summary>
    public static int HandleId(int point, int kind) => point * 3 + kind;

    public void SetPoint(int index, ControlPoint point)
    {
        _curve[index] = point;
        Invalidate();
    }

    /// <summary>Sustituye todo el spline (lo toma la etapa concreta, paso 5.3).</summary>
    public void SetCurve(ReadOnlySpan<ControlPoint> points)
    {
        // If points is longer than the curve, CopyTo throws. If it is shorter, only the leading
        // points are replaced.
        points.CopyTo(_curve);
        Invalidate();
    }

    /// <summary>Vuelve a la curva de reposo sin cambiar el modo (p. ej. al deshacer la edición).</summary>
    public void ResetCurve()
    {
        _rest.CopyTo(_curve, 0);
        Invalidate();
    }

    protected override void Evaluate(Span<Vector2> output)
    {
        CurveRig.Apply(_bindings, _curve, output);
        // The tip runs after the bend because it blends from the bent positions toward the rigid
        // ones.
        if (HasRigidTip) Stiffen(_bindings, _mesh.Rest, output);
    }

    /// <summary>
    /// Ángulo de una tangente. Si es nula, se estima con la cuerda de la curva alrededor
    /// del comienzo del tramo rígido.
    /// </summary>
    private float Angle(ReadOnlySpan<ControlPoint> curve, Vector2 tangent)
    {
        // A corner with a zero handle gives a zero derivative at the segment start, so a tangent
        // this short carries no direction.
        if (tangent.LengthSquared() < 1e-8f)
        {
            // The chord samples 0.01 on each side of the tip start, clamped to the curve's
            // parameter range.
            var ahead = CurveMath.Evaluate(curve, Math.Min(_rigidFrom + 0.01f, CurveMath.SegmentCount(curve)), out _) -
                        CurveMath.Evaluate(curve, Math.Max(_rigidFrom - 0.01f, 0), out _);
            tangent = ahead;
        }
        return MathF.Atan2(tangent.Y, tangent.X);
    }

    /// <summary>
    /// Tramo rígido (paso 6b): los vértices enlazados más allá de <c>_rigidFrom</c> dejan de
    /// doblarse con la curva y acompañan, como un sólido, al marco que la curva tiene en ese
    /// punto: se giran lo que allí giró la tangente y se llevan a donde allí llegó la curva. En
    /// la franja <c>_band</c> que sigue al comienzo del tramo se pasa suavemente de una cosa a la otra.
    /// </summary>
    private void Stiffen(ReadOnlySpan<CurveBinding> bindings, ReadOnlySpan<Vector2> rest, Span<Vector2> output)
    {
        var restPoint = CurveMath.Evaluate(_rest, _rigidFrom, out var restTangent);
        var point = CurveMath.Evaluate(_curve, _rigidFrom, out var tangent);
        float turn = Angle(_curve, tangent) - Angle(_rest, restTangent);
        // The order matters: move the rest point to the origin, turn, then place it on the current
        // point. Rest geometry past the tip start then keeps its shape.
        var rigid = Matrix3x2.CreateTranslation(-restPoint) * Matrix3x2.CreateRotation(turn) *
                    Matrix3x2.CreateTranslation(point);
        for (int i = 0; i < bindings.Length; i++)
        {
            float past = bindings[i].T - _rigidFrom;
            // Vertices bound before the tip start keep their bent position.
            if (past < 0) continue;
            float weight = _band > 0 ? Math.Clamp(past / _band, 0, 1) : 1;
            // Smoothstep over the band: a quarter into the band gives 0.156, half gives 0.5, and
            // past the band gives 1. A zero band switches at once.
            weight = weight * weight * (3 - 2 * weight);
            // Uses the rest position rather than the bent one, so the tip moves as a solid.
            output[i] = Vector2.Lerp(output[i], Vector2.Transform(rest[i], rigid), weight);
        }
    }

    public override void MapPoints(ReadOnlySpan<Vector2> rest, Span<Vector2> destination, int bone = -1)
    {
        // The given points are bound afresh against the rest curve on every call. bone is not used
        // here.
        var bindings = new CurveBinding[rest.Length];
        CurveRig.Bind(rest, _rest, bindings);
        CurveRig.Apply(bindings, _curve, destination);
        if (HasRigidTip) Stiffen(bindings, rest, destination);
    }

    public bool TryHit(Vector2 cursor, float radius, out int handleId, out float distance)
    {
        handleId = -1;
        // Starting at radius means only handles within radius can win.
        distance = radius;
        for (int i = 0; i < _curve.Length; i++)
        {
            Consider(i, AnchorKind, _curve[i].Position, cursor, ref handleId, ref distance);
            // A handle with zero offset sits on its anchor, so it is not offered.
            if (_curve[i].HandleIn != Vector2.Zero)
                Consider(i, InKind, _curve[i].AbsoluteIn, cursor, ref handleId, ref distance);
            if (_curve[i].HandleOut != Vector2.Zero)
                Consider(i, OutKind, _curve[i].AbsoluteOut, cursor, ref handleId, ref distance);
        }
        return handleId >= 0;
    }

    private static void Consider(int point, int kind, Vector2 position, Vector2 cursor, ref int bestId, ref float bestDistance)
    {
        float d = Vector2.Distance(position, cursor);
        // The first candidate is taken at any distance up to radius, and later ones only if
        // strictly closer. On a tie, the anchor beats its handles and lower points beat higher
        // ones.
        if (d >= bestDistance && bestId >= 0 || d > bestDistance) return;
        bestDistance = d;
        bestId = HandleId(point, kind);
    }

    public Vector2 GetHandle(int handleId)
    {
        // Decodes HandleId. For example, id 8 is point 2, kind 2, which is the out handle.
        var point = _curve[handleId / 3];
        return (handleId % 3) switch { 0 => point.Position, 1 => point.AbsoluteIn, _ => point.AbsoluteOut };
    }

    public void DragTo(int handleId, Vector2 world)
    {
        int index = handleId / 3;
        var point = _curve[index];
        // Las manijas se mueven en espejo solo si eran opuestas y de igual largo.
        bool mirror = (point.HandleIn + point.HandleOut).LengthSquared() < 1e-6f;
        _curve[index] = (handleId % 3) switch
        {
            0 => point with { Position = world },
            1 => point with { HandleIn = world - point.Position, HandleOut = mirror ? point.Position - world : point.HandleOut },
            _ => point with { HandleOut = world - point.Position, HandleIn = mirror ? point.Position - world : point.HandleIn },
        };
        // point still holds the position from before the drag, and KeepLengths needs it for the
        // old link direction. Only anchor drags go through this.
        if (_keepLength && handleId % 3 == 0) KeepLengths(index, point.Position);
        Invalidate();
    }

    /// <summary>
    /// Desrota el resto de la cadena (paso 6b): cada punto se descuelga alineado con el
    /// anterior y <em>conserva su longitud de reposo</em>, de modo que el brazo sigue
    /// midiendo lo que mide. Un brazo no se estira, dobla de vértice en vértice como un
    /// alambre de longitud fija. Un punto sin dirección utilizable se queda donde está.
    /// </summary>
    private void KeepLengths(int moved, Vector2 movedFrom)
    {
        // With fewer than two points there is no link to keep.
        if (_curve.Length < 2) return;
        // La dirección de partida del eslabón que nos mira: lo que estiró.
        var previous = moved > 0 ? _curve[moved - 1].Position : movedFrom;
        // head − previous is the link into the current point as it stood before this pass.
        var head = moved > 0 ? movedFrom : _curve[1].Position;
        // When moved is above 0, the dragged point is itself re-placed at its rest distance from
        // the point before it, so only its direction follows the cursor. Points before it never
        // move. Example: with rest (0,0),(10,0), dragging point 1 to (0,5) leaves it at (0,10).
        for (int i = Math.Max(moved, 1); i < _curve.Length; i++)
        {
            float length = Vector2.Distance(_rest[i - 1].Position, _rest[i].Position);
            var anchor = _curve[i - 1].Position;
            var raw = _curve[i].Position - anchor;
            // Si el punto coincide con su padre (un vértice capturado aparte), la recta no
            // dice nada: se hereda la anterior.
            var direction = raw.LengthSquared() < 1e-8f ? head - previous : raw;
            // If both directions are degenerate, the point stays put and previous and head do not
            // advance.
            if (direction.LengthSquared() < 1e-8f) continue;
            var position = anchor + Vector2.Normalize(direction) * length;
            // El giro de la cuerda arrastra las manijas con ella, y con ellas la tangente
            // que les manda la malla: sin este giro, los vértices del nivel inferior buscan
            // el seno en su posición nueva y la curva vieja.
            var turn = Matrix3x2.CreateRotation(Angle(position - anchor) - Angle(head - previous));
            var point = _curve[i];
            // Both advance using positions not yet moved. So head − previous stays the old link
            // direction, while anchor is already the new one.
            previous = head;
            head = i + 1 < _curve.Length ? _curve[i + 1].Position : head;
            _curve[i] = new ControlPoint(
                position,
                Vector2.TransformNormal(point.HandleIn, turn),
                Vector2.TransformNormal(point.HandleOut, turn));
        }
    }

    /// <summary>
    /// Near-zero vectors count as angle 0 instead of Atan2 of noise.
    /// </summary>
    private static float Angle(Vector2 v) => v.LengthSquared() < 1e-12f ? 0 : MathF.Atan2(v.Y, v.X);
}
