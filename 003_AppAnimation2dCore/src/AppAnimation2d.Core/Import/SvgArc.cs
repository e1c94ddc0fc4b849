/*
 * Appends an SVG elliptical arc from the pen position p to `to` onto the current subpath as cubic
 * segments, then moves p to the arc's end. The endpoint form is turned into a centre, start angle
 * and signed sweep, and the sweep is cut into pieces of about a quarter turn or less, each drawn
 * as one cubic.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace AppAnimation2d.Core.Import;

public static class SvgArc
{
    public static void ArcTo(ref VectorSubpath? current, ref Vector2 p, float rx, float ry,
                             float degrees, bool largeArc, bool sweep, Vector2 to,
                             List<VectorSubpath> subpaths)
    {
        SvgPath.Ensure(ref current, p, subpaths);

        // A zero radius is a straight line.
        if (rx == 0 || ry == 0 || p == to)
        {
            // Both controls sit at `to` and the curve flag is false, so this is a plain line.
            current!.Segments.Add(new VectorSegment(p, to, to, false));
            p = to;
            return;
        }

        var radius = new Vector2(MathF.Abs(rx), MathF.Abs(ry));
        var (sin, cos) = MathF.SinCos(degrees * MathF.PI / 180f);

        // Rotates the half chord into the ellipse's unrotated frame, so x1, y1 is the start point
        // relative to the chord midpoint.
        var half = (p - to) / 2f;
        var x1 = cos * half.X + sin * half.Y;
        var y1 = -sin * half.X + cos * half.Y;

        // Radii too small to reach are scaled up, per SVG's own rules.
        var check = x1 * x1 / (radius.X * radius.X) + y1 * y1 / (radius.Y * radius.Y);
        // Above 1 no ellipse of these radii passes through both points; scaling by sqrt(check)
        // brings check to exactly 1, so check 4 doubles both radii.
        if (check > 1)
        {
            radius *= MathF.Sqrt(check);
        }

        var a    = radius.X * radius.X * radius.Y * radius.Y
                 - radius.X * radius.X * y1 * y1 - radius.Y * radius.Y * x1 * x1;
        var b    = radius.X * radius.X * y1 * y1 + radius.Y * radius.Y * x1 * x1;
        // The sign picks which of the two possible centres is used; Max guards a slightly negative
        // ratio left by rounding after scaling.
        var square = MathF.Sqrt(MathF.Max(0f, a / b)) * ((largeArc == sweep) ? -1f : 1f);
        var cx1  = square * radius.X * y1 / radius.Y;
        var cy1  = -square * radius.Y * x1 / radius.X;
        var center = new Vector2(cos * cx1 - sin * cy1, sin * cx1 + cos * cy1) + (p + to) / 2f;

        float Angle(Vector2 u, Vector2 v)
        {
            var sign = u.X * v.Y - u.Y * v.X < 0 ? -1f : 1f;
            var cos  = Math.Clamp(Vector2.Dot(u, v) / (u.Length() * v.Length()), -1f, 1f);
            return sign * MathF.Acos(cos);
        }

        var start = Angle(new Vector2(1, 0), new Vector2((x1 - cx1) / radius.X, (y1 - cy1) / radius.Y));
        var sweepAngle = Angle(new Vector2((x1 - cx1) / radius.X, (y1 - cy1) / radius.Y),
                               new Vector2((-x1 - cx1) / radius.X, (-y1 - cy1) / radius.Y));
        // Makes the sweep's sign follow the sweep flag, so with sweep true a sweep of -π/2 becomes
        // 3π/2.
        if (!sweep && sweepAngle > 0) sweepAngle -= 2f * MathF.PI;
        else if (sweep && sweepAngle < 0) sweepAngle += 2f * MathF.PI;

        // A half turn gives ceil(2 - 1e-4) = 2 pieces; the small epsilon keeps an exact quarter
        // turn as one piece despite rounding.
        var pieces = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(sweepAngle) / (MathF.PI / 2f) - 1e-4f));
        var step   = sweepAngle / pieces;

        Vector2 Point(float a)
        {
            var (s, c) = MathF.SinCos(a);
            return center + new Vector2(cos * radius.X * c - sin * radius.Y * s,
                                        sin * radius.X * c + cos * radius.Y * s);
        }
        Vector2 Tangent(float a)
        {
            var (s, c) = MathF.SinCos(a);
            return new Vector2(-cos * radius.X * s - sin * radius.Y * c,
                               -sin * radius.X * s + cos * radius.Y * c);
        }

        var end = p;
        for (var i = 0; i < pieces; i++)
        {
            var a0 = start + i * step;
            var a1 = a0 + step;
            var k  = (4f / 3f) * MathF.Tan(step / 4f);

            var p0 = Point(a0);
            // The last piece ends exactly on `to`, leaving no rounding gap before the next
            // command.
            var p1 = i == pieces - 1 ? to : Point(a1);
            current!.Segments.Add(new VectorSegment(
                p0 + k * Tangent(a0), p1 - k * Tangent(a1), p1, true));
            end = p1;
        }
        p = end;
    }
}
