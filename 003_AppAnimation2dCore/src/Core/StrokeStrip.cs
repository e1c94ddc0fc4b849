using System.Numerics;
using System.Runtime.CompilerServices;

namespace AppAnimation2d.Core;

/// <summary>A quad strip along a stroke's centerline, offset by its half widths, with round caps as extra vertex pairs.</summary>
public sealed record StrokeStrip(Vector2[] Positions, float[] Along, float[] Pressure)
{
    // Caps the miter scale of an interior offset.
    private const float MiterLimit = 1.15f;
    /// <summary>
    /// Half-width fraction of the outer cap pair, the narrowest point of a round tip.
    /// </summary>
    private const float RoundTip   = 0.35f;

    // Strips of whole strokes, kept as long as their snapshot lives.
    private static readonly ConditionalWeakTable<StrokeSnapshot, StrokeStrip> Cache = [];

    /// <summary>
    /// Build mutates the builder, so each thread keeps its own instance and concurrent builds never
    /// share its buffers.
    /// </summary>
    [ThreadStatic]
    private static OutlineBuilder _builder;

    public int VertexCount => Positions.Length;

    /// <summary>The strip for a stroke; whole strokes are built once and cached for as long as their snapshot lives.</summary>
    /// <remarks>Partial strokes are built anew on every call.</remarks>
    public static StrokeStrip For(StrokeSnapshot stroke)
        => stroke.Points.IsWhole
            ? Cache.GetValue(stroke, Build)
            : Build(stroke);

    public static StrokeStrip Build(StrokeSnapshot stroke)
    {
        var builder = _builder ??= new OutlineBuilder();
        builder.Prepare(stroke);
        var n = builder.Count;
        // Fewer than two centerline points give an empty strip.
        if (n < 2)
            return new StrokeStrip([], [], []);

        // Each round cap adds two vertex pairs.
        bool roundStart = stroke.Style.Start == StrokeCap.Round;
        bool roundEnd   = stroke.Style.End   == StrokeCap.Round;
        // For example, 10 centerline points with both caps round give 14 rows and 28 vertices.
        var spine = n + (roundStart ? 2 : 0) + (roundEnd ? 2 : 0);
        var strip = new StrokeStrip(new Vector2[spine * 2], new float[spine * 2], new float[spine * 2]);

        // The end rows are offset across the tip directions, interior rows along the mitred normal;
        // each new row is kept from crossing the previous one.
        var centerline = builder.Center;
        var half   = builder.Half;
        var cDist    = builder.Distance;
        var cPress   = builder.Pressure;

        var first = Direction(OutlineBuilder.TipDirection(centerline, half, false));
        var lastT = Direction(OutlineBuilder.TipDirection(centerline, half, true));

        var at = 0;
        if (roundStart)
            strip.Tip(ref at, centerline[0], -first, half[0], -half[0], cPress[0]); // a negative along marks the start cap

        for (var i = 0; i < n; i++)
        {
            var offset = i == 0 ? Normal(first) : i == n - 1 ? Normal(lastT) : Offset(centerline, i);
            strip.Pair(ref at, centerline[i], offset * half[i],cDist[i], cPress[i]);
            if (i > 0)
                strip.Unfold(at - 2);
        }

        if (roundEnd)
            strip.Tip(ref at, centerline[n - 1], lastT, half[n - 1],cDist[n - 1] + half[n - 1], cPress[n - 1]);
        return strip;
    }

    private void Pair(ref int at, Vector2 center, Vector2 offset, float along, float pressure)
    {
        Positions[at] = center + offset;
        Positions[at + 1] = center - offset;
        Along[at]     = Along[at + 1]     = along;
        Pressure[at]  = Pressure[at + 1]  = pressure;
        at += 2;
    }

    /// <summary>
    /// Pulls a vertex of the pair starting at <paramref name="pair"/> back onto the previous row's
    /// vertex when it has crossed to the wrong side of it.
    /// </summary>
    private void Unfold(int pair)
    {
        var a = Positions[pair - 2];
        var b = Positions[pair - 1];
        if (Cross(b - a, Positions[pair] - a) < 0f) Positions[pair]     = a;
        if (Cross(Positions[pair] - b, Positions[pair + 1] - b) > 0f) Positions[pair + 1] = b;
    }

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>A round cap approximated by two narrowing vertex pairs beyond <paramref name="end"/>; a negative <paramref name="along"/> marks the start cap, whose pairs come in reverse order.</summary>
    private void Tip(ref int at, Vector2 end, Vector2 forward,
                            float half, float along, float pressure)
    {
        // For the start, forward is reversed, and the side flip keeps the normal pointing the same
        // way as the body's first row, so the + vertex stays on one side.
        var side  = along < 0f ? -1f : 1f; // back-dated start tip vs. tip at the end
        var n = new Vector2(-forward.Y, forward.X) * side;
        var tips = (wedge: end + forward * half * 0.55f, normal: n * half * 0.8f,                 along: along - side * half * 0.45f);
        var cap = (wedge: end + forward * half * 0.9f,  normal: n * half * RoundTip, along);
        // Swapped so that the start cap runs outer then inner and the end cap inner then outer,
        // both ordered along the stroke.
        if (side < 0f)
            (tips, cap) = (cap, tips);

        Pair(ref at, tips.wedge, tips.normal, tips.along, pressure);
        Pair(ref at, cap.wedge, cap.normal, cap.along, pressure);
    }

    private static Vector2 Offset(ReadOnlySpan<Vector2> c, int i)
    {
        if (i == 0) return Normal(c[1] - c[0]);
        if (i == c.Length - 1) return Normal(c[i] - c[i - 1]);

        var prev = Normal(c[i] - c[i - 1]);
        var next = Normal(c[i + 1] - c[i]);
        // A U-turn cancels the two normals; fall back to the next segment's.
        var sum = prev + next;
        var len = sum.Length();
        // Below this length the summed normal has no usable direction.
        if (len < 1e-4f)
            return next;

        sum /= len;
        // Miter scale is 1/cos of the half turn angle. For example, a 90° turn gives about 1.414,
        // capped to 1.15; the floor avoids dividing by zero.
        var scale = 1f / MathF.Max(1e-3f, Vector2.Dot(sum, next));
        return sum * MathF.Min(scale, MiterLimit);
    }

    private static Vector2 Direction(Vector2 v)
        => v.LengthSquared() < 1e-12f ? new Vector2(1, 0) : Vector2.Normalize(v);

    private static Vector2 Normal(Vector2 v)
    {
        var t = Direction(v);
        return new Vector2(-t.Y, t.X);
    }
}
