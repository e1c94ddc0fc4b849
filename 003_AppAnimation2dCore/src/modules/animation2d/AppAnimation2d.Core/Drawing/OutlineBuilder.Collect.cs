using System;
using System.Collections.Generic;
using System.Numerics;

namespace AppAnimation2d.Core
{
    internal sealed partial class OutlineBuilder
    {
        /// <summary>
        /// Reads the stroke's centre line into the working arrays: the flattened curve of a bent
        /// stroke, the points themselves otherwise, closed back to the first point for a closed
        /// stroke. Points closer than <see cref="MinStep"/> to the last one kept are skipped; each
        /// kept point gets its half width and pressure.
        /// </summary>
        private void Collect(StrokeSnapshot stroke)
        {
            ReadOnlySpan<StrokePoint> points = StrokeCurve.IsCurved(stroke)
                ? StrokeCurve.Flatten(stroke)
                : stroke.Points.AsSpan();
            bool closes = stroke.Closed && points.Length > 2;
            Ensure(points.Length + (closes ? 1 : 0));
            _count = 0;
            for (int i = 0; i < points.Length; i++) { Keep(stroke, points[i]); }
            if (closes) { Keep(stroke, points[0]); }
            if (_count > 0) { _distance[0] = 0f; }
        }

        private void Keep(StrokeSnapshot stroke, StrokePoint point)
        {
            var at = new Vector2(point.X, point.Y);
            if (_count > 0 && Vector2.Distance(_center[_count - 1], at) < MinStep) { return; }
            _center[_count] = at;
            _half[_count] = StrokeOutline.WidthAt(stroke, point) / 2f;
            _pressure[_count] = point.Pressure;
            _distance[_count] = 0f;
            _count++;
        }

        /// <summary>
        /// Cuts the small loops an offset side ties into itself where the centre line turns tighter
        /// than the stroke is wide: when a segment crosses one of the segments laid just before it
        /// (within <c>consecutive</c> of path length), everything between the two is dropped and
        /// the side goes straight through the crossing.
        /// </summary>
        private static class SideLoops
        {
            public static void Remove(List<Vector2> side, List<Vector2> scratch, float consecutive)
            {
                if (side.Count < 4) { return; }
                scratch.Clear();
                scratch.Add(side[0]);
                for (int i = 1; i < side.Count; i++)
                {
                    var a = scratch[^1];
                    var b = side[i];
                    float walked = Vector2.Distance(a, b);
                    // Look back over the kept segments, nearest first, no farther than the window.
                    for (int j = scratch.Count - 2; j >= 1 && walked <= consecutive; j--)
                    {
                        var c = scratch[j - 1];
                        var d = scratch[j];
                        if (Crossing(c, d, a, b) is { } hit)
                        {
                            scratch.RemoveRange(j, scratch.Count - j);
                            scratch.Add(hit);
                            break;
                        }
                        walked += Vector2.Distance(c, d);
                    }
                    scratch.Add(b);
                }
                side.Clear();
                side.AddRange(scratch);
            }

            // Where segment ab crosses segment cd, strictly inside both; null when they do not.
            private static Vector2? Crossing(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
            {
                var r = b - a;
                var s = d - c;
                float denominator = r.X * s.Y - r.Y * s.X;
                if (MathF.Abs(denominator) < 1e-9f) { return null; }
                var ac = c - a;
                float t = (ac.X * s.Y - ac.Y * s.X) / denominator;
                float u = (ac.X * r.Y - ac.Y * r.X) / denominator;
                const float edge = 1e-4f;
                if (t <= edge || t >= 1 - edge || u <= edge || u >= 1 - edge) { return null; }
                return a + r * t;
            }
        }
    }
}
