/*
 * Turns a stroke's sampled centre line into one closed outline polygon. Build calls Prepare to
 * collect points, scale their half-widths along the length and thin out points crowded at the
 * tips. A single point becomes a dot. Otherwise Offset pushes each centre point out to a left and
 * a right side list, and Assemble joins left forward, end cap, right reversed and start cap. The
 * four parallel arrays, _count and the side lists are reused between calls, and the returned span
 * points into _result, so it is only valid until the next Build.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;

namespace AppAnimation2d.Core
{
    internal sealed partial class OutlineBuilder
    {
        /// <summary>
        /// Miter ratio above which joins other than Miter get a corner; at a 90° turn the ratio is
        /// about 1.41, so such joins already get one.
        /// </summary>
        private const float MiterLimit = 1.15f;
        /// <summary>
        /// Angle step for round joins, so a 90° sweep is drawn in 5 steps.
        /// </summary>
        private const float ArcStep = MathF.PI / 10f;
        private const float MinStep = 0.05f;
        private const float TipMerge = 1f;
        private const int DotSteps = 20;

        /// <summary>
        /// Parallel arrays indexed by point; only the first _count entries are live, and Remove and
        /// Ensure must keep all four the same length.
        /// </summary>
        private Vector2[] _center = new Vector2[64];
        private float[] _half = new float[64];
        private float[] _distance = new float[64];
        private float[] _pressure = new float[64];
        private int _count;

        private readonly List<Vector2> _left = new(128);
        private readonly List<Vector2> _right = new(128);
        private readonly List<Vector2> _scratch = new(128);
        private readonly List<Vector2> _result = new(256);

        public ReadOnlySpan<Vector2> Build(StrokeSnapshot stroke)
        {
            // Cleared first because the span from the last call shares this list.
            _result.Clear();
            Prepare(stroke);
            // A lone point has no direction to offset along, so it becomes a dot of its own
            // half-width.
            if (_count == 1) { Dot(_center[0], _half[0], stroke.Style); }
            else
            {
                Offset(stroke.Style.Join);
                Assemble(stroke.Style);
            }

            return CollectionsMarshal.AsSpan(_result);
        }

        internal void Prepare(StrokeSnapshot stroke)
        {
            Collect(stroke);
            // Lengths, taper and tip trimming need at least two points.
            if (_count <= 1) { return; }
            ApplyAlong(stroke);
            TrimTips();
        }

        internal int Count => _count;
        internal ReadOnlySpan<Vector2> Center => _center.AsSpan(0, _count);
        internal ReadOnlySpan<float> Half => _half.AsSpan(0, _count);
        internal ReadOnlySpan<float> Distance => _distance.AsSpan(0, _count);
        internal ReadOnlySpan<float> Pressure => _pressure.AsSpan(0, _count);

        private void TrimTips()
        {
            int i = 1;
            // Skips inner points lying within the start's radius (at least TipMerge) of the first
            // point. For example, with half[0] = 3 and points 1 and 2 under 3 units away, i stops
            // at 3 and both are removed. The bound _count - 1 keeps the last point.
            while (i < _count - 1 && Vector2.Distance(_center[i], _center[0]) < MathF.Max(TipMerge, _half[0])) { i++; }
            Remove(1, i - 1);

            int last = _count - 1;
            int j = last - 1;
            // Same from the end. Stopping at j > 1 keeps index 1, so at least three points survive
            // when there were three.
            while (j > 1 && Vector2.Distance(_center[j], _center[last]) < MathF.Max(TipMerge, _half[last])) { j--; }
            Remove(j + 1, last - j - 1);
        }

        /// <summary>
        /// Shifts all four arrays left over the removed block. Stored distances are moved, not
        /// recomputed, so they stay the lengths measured before trimming.
        /// </summary>
        private void Remove(int at, int n)
        {
            if (n <= 0) { return; }
            int rest = _count - at - n;
            Array.Copy(_center, at + n, _center, at, rest);
            Array.Copy(_half, at + n, _half, at, rest);
            Array.Copy(_distance, at + n, _distance, at, rest);
            Array.Copy(_pressure, at + n, _pressure, at, rest);
            _count -= n;
        }

        private void ApplyAlong(StrokeSnapshot stroke)
        {
            bool taperIn = stroke.Style.Start == StrokeCap.Taper;
            bool taperOut = stroke.Style.End == StrokeCap.Taper;
            var profile = stroke.Style.Profile;
            _distance[0] = 0f;
            for (int i = 1; i < _count; i++)
            {
                // Cumulative length along the centre line, so _distance[i] / total runs from 0 at
                // the first point to 1 at the last.
                _distance[i] = _distance[i - 1] + Vector2.Distance(_center[i - 1], _center[i]);
            }
            float total = _distance[_count - 1];
            // A zero-length stroke would divide by zero below. With no taper and a flat profile
            // the widths stay as collected.
            if (total <= 0f || (!taperIn && !taperOut && !StrokeProfiles.VariesAlong(profile)))
            { return; }
            float taperLength = StrokeOutline.TaperLength(total, stroke.Size, taperIn && taperOut);
            for (int i = 0; i < _count; i++)
            {
                _half[i] *= StrokeProfiles.Factor(profile, _distance[i] / total);
                // Taper in is measured from the start and taper out from the end; with both,
                // TaperLength is told so.
                if (taperIn) { _half[i] *= StrokeOutline.TaperFactor(_distance[i], taperLength); }
                if (taperOut) { _half[i] *= StrokeOutline.TaperFactor(total - _distance[i], taperLength); }
            }
        }

        private void Offset(StrokeJoin join)
        {
            _left.Clear();
            _right.Clear();
            for (int i = 0; i < _count; i++)
            {
                var c = _center[i];
                float h = _half[i];
                if (i == 0 || i == _count - 1)
                {
                    // Tips use a direction taken over their merge radius rather than the first
                    // segment, so a tiny first step does not swing the cap.
                    var n = Normal(TipDirection(Center, Half, i != 0));
                    _left.Add(c + n * h);
                    _right.Add(c - n * h);
                    continue;
                }

                var before = Normal(c - _center[i - 1]);
                var after = Normal(_center[i + 1] - c);
                // The sum of the two segment normals points along the bisector; its length nears
                // zero when the path doubles back.
                var bisector = before + after;
                var length = bisector.Length();

                var dir = bisector / length;
                // Scaling the offset by 1 / cos(half the angle between normals) keeps both offset
                // lines exactly h from their segments. A reversal is forced onto the corner path
                // instead of dividing by zero.
                var miter = length < 1e-4f ? float.MaxValue : 1f / Vector2.Dot(dir, after);
                // Miter joins accept ratios up to 4, which is a dot product of 0.25; beyond that
                // they fall to the two-point corner like Bevel.
                if (miter <= (join == StrokeJoin.Miter ? 4f : MiterLimit))
                {
                    var a = dir * (h * miter);
                    _left.Add(c + a);
                    _right.Add(c - a);
                    continue;
                }

                // A positive cross product turns toward the left normal, so the left side is the
                // inner one and the outer side takes -1 as its sign.
                bool inside = Cross(c - _center[i - 1], _center[i + 1] - c) > 0f;
                var outer = inside ? _right : _left;
                var inner = inside ? _left : _right;
                var sign = inside ? -1f : 1f;
                Corner(outer, inner, c, sign, before, after, h, join);
            }

            // Limit given to loop removal, scaled by the widest half-width: a maximum of 5 gives
            // 42.
            float consecutive = 8f * MaxHalf() + 2f;
            SideLoops.Remove(_left, _scratch, consecutive);
            SideLoops.Remove(_right, _scratch, consecutive);
        }

        private static void Corner(
            List<Vector2> outer, List<Vector2> inner, Vector2 c, float sign, Vector2 before, Vector2 after, float h, StrokeJoin join)
        {
            // The outer side gets a round arc or two points, one for each segment's normal. The
            // inner side always gets the two points.
            if (join == StrokeJoin.Round) { Arc(outer, c, before * sign, after * sign, h); }
            else
            {
                outer.Add(c + before * sign * h);
                outer.Add(c + after * sign * h);
            }
            inner.Add(c - before * sign * h);
            inner.Add(c - after * sign * h);
        }

        private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

        private float MaxHalf()
        {
            float max = 0f;
            for (int i = 0; i < _count; i++) { max = MathF.Max(max, _half[i]); }
            return max;
        }

        /// <summary>
        /// Winds left side forward, then around the end, then right side backward, then around the
        /// start, giving one closed ring.
        /// </summary>
        private void Assemble(StrokeStyle style)
        {
            _result.AddRange(_left);

            int last = _count - 1;
            EndCap(style.End, _center[last], Normal(TipDirection(Center, Half, true)), _half[last]);

            for (int i = _right.Count - 1; i >= 0; i--) { _result.Add(_right[i]); }

            // Negated so the start cap sweeps from the right side back to the left.
            EndCap(style.Start, _center[0], -Normal(TipDirection(Center, Half, false)), _half[0]);
        }

        private void EndCap(StrokeCap cap, Vector2 center, Vector2 from, float radius)
        {
            if (cap == StrokeCap.Round) { Cap(center, from, radius); }
            // Flat and Taper add nothing; the side points meet directly.
            if (cap != StrokeCap.Square) { return; }
            // Turning from clockwise gives the stroke's forward direction, so the two square
            // corners stand one radius beyond the tip.
            var tip = new Vector2(from.Y, -from.X) * radius;
            _result.Add(center + from * radius + tip);
            _result.Add(center - from * radius + tip);
        }

        private void Cap(Vector2 center, Vector2 from, float radius)
        {
            // Near-zero tips, such as tapered ones, add no arc points.
            if (radius < 0.01f) { return; }
            float center2 = MathF.Atan2(from.Y, from.X);
            int steps = (int)MathF.Ceiling(DotSteps / 2f);
            // Sweeps clockwise by π from the side at from, so it crosses the tip and reaches the
            // other side. Endpoints are skipped because the side lists already hold them: 10 steps
            // give 9 points, 18° apart.
            for (int i = 1; i < steps; i++)
            {
                float angle = center2 - MathF.PI * i / steps;
                _result.Add(center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius);
            }
        }

        private static void Arc(List<Vector2> side, Vector2 center, Vector2 from, Vector2 to, float radius)
        {
            float fromAngle = MathF.Atan2(from.Y, from.X);
            float sweep = MathF.Atan2(to.Y, to.X) - fromAngle;
            // Folding the sweep into −π..π takes the short way round the corner.
            if (sweep > MathF.PI) { sweep -= 2f * MathF.PI; }
            if (sweep < -MathF.PI) { sweep += 2f * MathF.PI; }
            int steps = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(sweep) / ArcStep));
            // Includes both ends, so a 90° sweep adds 6 points.
            for (int i = 0; i <= steps; i++)
            {
                float angle = fromAngle + sweep * i / steps;
                side.Add(center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius);
            }
        }

        private void Dot(Vector2 c, float h, StrokeStyle style)
        {
            // Flat caps on both ends give an axis-aligned square of side 2h. Every other cap pair
            // gives a 20-point circle.
            if (style.Start == StrokeCap.Flat && style.End == StrokeCap.Flat)
            {
                _result.Add(new Vector2(c.X - h, c.Y - h));
                _result.Add(new Vector2(c.X + h, c.Y - h));
                _result.Add(new Vector2(c.X + h, c.Y + h));
                _result.Add(new Vector2(c.X - h, c.Y + h));
                return;
            }
            for (int i = 0; i < DotSteps; i++)
            {
                float angle = MathF.PI * 2f * i / DotSteps;
                _result.Add(c + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * h);
            }
        }

        /// <summary>
        /// Walks in from the tip to the first point at least the tip's radius (at least TipMerge)
        /// away, or to the far tip if none is. The result points in drawing direction at both ends.
        /// Needs two points.
        /// </summary>
        internal static Vector2 TipDirection(ReadOnlySpan<Vector2> c, ReadOnlySpan<float> half, bool atEnd)
        {
            int n = c.Length;
            var point = atEnd ? c[n - 1] : c[0];
            float start = MathF.Max(half[atEnd ? n - 1 : 0], TipMerge);
            var pivot = atEnd ? c[n - 2] : c[1];
            for (int i = 1; i < n; i++)
            {
                pivot = atEnd ? c[n - 1 - i] : c[i];
                if (Vector2.DistanceSquared(point, pivot) >= start * start) { break; }
            }

            return atEnd ? point - pivot : pivot - point;
        }

        /// <summary>
        /// Rotates a quarter turn toward +Y, unit length. A zero direction gives (0, 1), not NaN.
        /// </summary>
        private static Vector2 Normal(Vector2 direction)
        {
            float length = direction.Length();
            if (length < 1e-6f) { return new Vector2(0f, 1f); }
            return new Vector2(-direction.Y, direction.X) / length;
        }

        /// <summary>
        /// Grows to at least double the size. The new arrays are empty and the old contents are
        /// dropped, so call this before writing points.
        /// </summary>
        private void Ensure(int size)
        {
            if (_center.Length >= size) { return; }

            int longer = Math.Max(size, _center.Length * 2);
            _center = new Vector2[longer];
            _half = new float[longer];
            _distance = new float[longer];
            _pressure = new float[longer];
        }
    }
}
