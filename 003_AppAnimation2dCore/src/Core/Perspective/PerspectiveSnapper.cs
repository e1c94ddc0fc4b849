using System.Numerics;

namespace AppAnimation2d.Core.Perspective;

/// <summary>Keeps a drawn line on a perspective curve, chosen once the drag has moved far enough from its start
/// to show a direction. Until then the line has no point to give.</summary>
public sealed class PerspectiveSnapper
{
    /// <summary>Pixels the point must move from the start before the curve is chosen.</summary>
    public float LockDistance { get; set; } = 6f;

    private GuideFamily[] _families = Array.Empty<GuideFamily>();
    private Vector2 _start;
    private GuideCurve? _curve;
    /// <summary>
    /// While false, Push hands points back unchanged.
    /// </summary>
    private bool _active;

    /// <summary>The curve the drag committed to, or null while it is still free to choose.</summary>
    public GuideCurve? Locked => _curve;

    public void Begin(PerspectiveGuide guide, Vector2 start)
    {
        _families = guide.Families();
        _start = start;
        _curve = null;
        // A guide with no families never snaps.
        _active = _families.Length > 0;
    }

    public void End() { _active = false; _curve = null; }

    /// <summary>The drag's next point pulled onto the chosen curve by <paramref name="strength"/>, or null while the
    /// point is still within <see cref="LockDistance"/> of the start. Returned unchanged when no curve fits.</summary>
    public Vector2? Push(Vector2 p, float strength)
    {
        if (!_active) return p;
        // Until a curve is chosen, points near the start give nothing. After the choice, the
        // distance is no longer checked.
        if (_curve is null && Vector2.Distance(p, _start) < LockDistance) return null;
        // The curve is chosen once per drag, from the first point past LockDistance, and later
        // points never reconsider it.
        _curve ??= Choose(p - _start);
        // When nothing fits, snapping is switched off for the rest of the drag, so Choose is not
        // retried on every point.
        if (_curve is not { } curve) { _active = false; return p; }
        var target = curve.Project(p);
        // A strength of 0 leaves the point as it is, and 1 places it on the curve. At 0.5 it lands
        // halfway.
        return Vector2.Lerp(p, target, Math.Clamp(strength, 0f, 1f));
    }

    /// <summary>The start point itself moved onto the chosen curve by the same <paramref name="strength"/> as the
    /// rest of the line. Untouched when no curve has been chosen yet.</summary>
    public Vector2 StartOnCurve(float strength)
        => _curve is { } curve ? Vector2.Lerp(_start, curve.Project(_start), Math.Clamp(strength, 0f, 1f)) : _start;

    /// <summary>The curve in these families that runs through the start in the closest direction to
    /// <paramref name="gesture"/>. Null when the gesture is empty or nothing runs that way: a line that fits
    /// nothing keeps its own direction.</summary>
    private GuideCurve? Choose(Vector2 gesture) => CurveFor(_families, _start, gesture);

    /// <summary>The curve in these families that passes through <paramref name="start"/> while running closest to
    /// <paramref name="gesture"/>, whenever any do.</summary>
    public static GuideCurve? CurveFor(GuideFamily[] families, Vector2 start, Vector2 gesture)
    {
        // A near-zero gesture has no direction to normalize.
        if (gesture.LengthSquared() < 1e-12f) return null;
        var heading = Vector2.Normalize(gesture);
        GuideCurve? best = null;
        // Starting at -1 lets the first curve through the start always win, since the absolute dot
        // is never negative.
        float bestDot = -1;
        foreach (var family in families)
        {
            if (family.Through(start) is not { } curve) continue;
            // The absolute value ignores the sense of travel, so a drag either way along a curve
            // picks it. Ties keep the earlier family.
            float dot = MathF.Abs(Vector2.Dot(curve.Tangent(start), heading));
            if (dot > bestDot) { bestDot = dot; best = curve; }
        }
        return best;
    }
}
