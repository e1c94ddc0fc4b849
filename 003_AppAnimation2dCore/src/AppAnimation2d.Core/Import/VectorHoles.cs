using System.Numerics;

namespace AppAnimation2d.Core.Import
{
    /// <summary>
    /// Undo SVG/PDF compound paths: every ring arrives as its own polygon, so
    /// a letter hole comes back as a separate outline inside its solid. Each
    /// hole is found by nesting and winding, then bridged into the ring that
    /// owns it, so the result is one ring per solid.
    /// </summary>
    internal static class VectorHoles
    {
        /// <summary>
        /// Flatten adds 7 interior samples (k = 1..7) on each curved edge. The samples only feed
        /// the nesting and area tests; merged rings keep the original anchors and handles.
        /// </summary>
        private const int StepsPerCurve = 8;

        /// <param name="evenOdd">Use the even–odd rule instead of nonzero winding.</param>
        public static List<VectorRing> Merge(IReadOnlyList<VectorRing> rings, bool evenOdd)
        {
            // With fewer than two rings nothing can nest, so the input comes back as a new list.
            if (rings.Count < 2) return rings.ToList();
            var polygons = rings.Select(Flatten).ToArray();
            // Below, the sign of each area stands for the ring's winding and its magnitude orders
            // rings by size.
            var areas = polygons.Select(SignedArea).ToArray();
            var holesOf = new Dictionary<int, List<int>>();
            for (int i = 0; i < rings.Count; i++)
            {
                // Containment is tested with this ring's first flattened point only.
                var depth = Containers(i, rings, polygons, areas);
                // A ring with no container is top-level, and a filled ring is a solid; neither is
                // a hole.
                if (depth.Count == 0 || Filled(i, depth, areas, evenOdd)) continue;
                if (Owner(depth, polygons, areas, evenOdd) is not { } solid) continue;
                if (!holesOf.TryGetValue(solid, out var list)) holesOf[solid] = list = new();
                list.Add(i);
            }
            // Hole geometry folds into its owner; a hole without an owner stays
            // as its own ring.
            var folded = holesOf.Values.SelectMany(h => h).ToHashSet();
            var merged = new List<VectorRing>(rings.Count - folded.Count);
            for (int i = 0; i < rings.Count; i++)
            {
                if (folded.Contains(i)) continue;
                // Bridge receives the holes in ascending index order.
                merged.Add(holesOf.TryGetValue(i, out var held)
                    ? Bridge(rings[i], areas[i], held.Select(h => (rings[h], areas[h])))
                    : rings[i]);
            }
            return merged;
        }

        /// <summary>A ring along its own winding is filled outright (a nested
        /// fill overlapping a letter must not cancel it); an opposite winding
        /// flips with depth.</summary>
        private static bool Filled(int i, List<int> containers, float[] areas, bool evenOdd)
        {
            // Even–odd: depth 0 is filled, depth 1 is a hole, depth 2 is filled again.
            if (evenOdd) return containers.Count % 2 == 0;
            // Example: a ring of sign -1 inside a container of sign +1 votes 0, a hole. With sign
            // +1 it votes 2 and stays filled. A zero-area ring adds nothing.
            int vote = MathF.Sign(areas[i]);
            foreach (var c in containers) vote += MathF.Sign(areas[c]);
            return vote != 0;
        }

        /// <summary>
        /// The ring that owns a hole: the smallest of its containers that is
        /// still filled on its own.
        /// </summary>
        private static int? Owner(List<int> containers, Vector2[][] polygons, float[] areas, bool evenOdd)
        {
            int? best = null;
            foreach (var j in containers)
            {
                // between holds the containers of i that also contain j, so j's fill is judged at
                // j's own depth.
                var between = containers.Where(k => k != j
                    && Inside(polygons[j][0], polygons[k])
                    && MathF.Abs(areas[k]) > MathF.Abs(areas[j])).ToList();
                if (!Filled(j, between, areas, evenOdd)) continue;
                // The comparison is strict, so among equal areas the first filled container found
                // wins.
                if (best is { } b && MathF.Abs(areas[j]) >= MathF.Abs(areas[b])) continue;
                best = j;
            }
            return best;
        }

        private static List<int> Containers(int i, IReadOnlyList<VectorRing> rings,
                                           Vector2[][] polygons, float[] areas)
        {
            var result = new List<int>();
            for (int j = 0; j < rings.Count; j++)
            {
                // The strict area test means two rings of equal area never contain each other, so
                // a duplicated outline is not taken as a hole of its twin.
                if (j != i && MathF.Abs(areas[j]) > MathF.Abs(areas[i])
                    && Inside(polygons[i][0], polygons[j])) result.Add(j);
            }
            return result;
        }

        /// <summary>Walk the solid, crossing into and out of each hole through
        /// a bridge between the nearest anchors.</summary>
        private static VectorRing Bridge(VectorRing solid, float solidArea,
                                        IEnumerable<(VectorRing Ring, float Area)> holes)
        {
            var merged = solid.Copy();
            foreach (var (ring, holeArea) in holes)
            {
                // The hole runs opposite to the solid's winding.
                var h = MathF.Sign(holeArea) == MathF.Sign(solidArea) ? ring.Reversed() : ring;
                // merged.Anchors grows with each splice, so a later hole may bridge to an anchor
                // of a hole spliced in earlier.
                var (a, b) = Nearest(merged.Anchors, h.Anchors);
                Splice(merged, a, h, b);
            }
            return merged;
        }

        /// <summary>
        /// Go around the hole starting at b and back to b, then return to a:
        /// the bridge edges into and out of the hole are straight, and a's
        /// outgoing handle moves to the copy of a the walk returns on.
        /// </summary>
        private static void Splice(VectorRing merged, int a, VectorRing hole, int b)
        {
            int n = hole.Count;
            var anchors = new List<Vector2>(n + 2);
            var ins = new List<Vector2>(n + 2);
            var outs = new List<Vector2>(n + 2);
            for (int k = 0; k <= n; k++)
            {
                // k runs to n inclusive, so b is visited at both ends. That gives n + 1 hole
                // anchors plus the copy of a, n + 2 inserted points: a 4-anchor solid with a
                // 3-anchor hole becomes 9 anchors.
                int i = (b + k) % n;
                anchors.Add(hole.Anchors[i]);
                ins.Add(k == 0 ? Vector2.Zero : hole.Ins[i]);
                outs.Add(k == n ? Vector2.Zero : hole.Outs[i]);
            }
            anchors.Add(merged.Anchors[a]);
            ins.Add(Vector2.Zero);
            // a's outgoing handle is read here before the next line clears it; swapping the two
            // loses the handle.
            outs.Add(merged.Outs[a]);

            // Zeroed so the edge from a into b is straight.
            merged.Outs[a] = Vector2.Zero;
            merged.Anchors.InsertRange(a + 1, anchors);
            merged.Ins.InsertRange(a + 1, ins);
            merged.Outs.InsertRange(a + 1, outs);
        }

        private static (int Anchor, int HoleAnchor) Nearest(List<Vector2> outer, List<Vector2> inner)
        {
            // Squared distance keeps the same ordering without a square root. Ties keep the first
            // pair, and empty lists give (0, 0).
            float best = float.MaxValue;
            (int a, int b) pair = (0, 0);
            for (int i = 0; i < outer.Count; i++)
                for (int j = 0; j < inner.Count; j++)
                {
                    float d = Vector2.DistanceSquared(outer[i], inner[j]);
                    if (d < best) { best = d; pair = (i, j); }
                }
            return pair;
        }

        /// <summary>Anchors plus a short sample of every curve's interior.</summary>
        private static Vector2[] Flatten(VectorRing ring)
        {
            var pts = new List<Vector2>(ring.Count * 2);
            int n = ring.Count;
            for (int i = 0; i < n; i++)
            {
                // Wraps to the first anchor, so every ring is treated as closed.
                int j = (i + 1) % n;
                var a = ring.Anchors[i];
                var b = ring.Anchors[j];
                pts.Add(a);
                if (ring.Outs[i] == Vector2.Zero && ring.Ins[j] == Vector2.Zero) continue; // straight edge
                // Handles are offsets from their anchors; the control points here are absolute.
                var c1 = a + ring.Outs[i];
                var c2 = b + ring.Ins[j];
                // The end point b is not added here; it arrives as the next anchor.
                for (int k = 1; k < StepsPerCurve; k++)
                {
                    float t = k / (float)StepsPerCurve, u = 1 - t;
                    pts.Add(u * u * u * a + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * b);
                }
            }
            return pts.ToArray();
        }

        private static float SignedArea(Vector2[] polygon)
        {
            float sum = 0;
            int n = polygon.Length;
            for (int i = 0; i < n; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % n];
                // Shoelace sum: the square (0,0),(1,0),(1,1),(0,1) sums to 2, area 1. Rings are
                // only compared by sign, so the y-down axis does not matter.
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum * 0.5f;
        }

        private static bool Inside(Vector2 p, Vector2[] polygon)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var vi = polygon[i];
                var vj = polygon[j];
                // The half-open Y test counts a vertex on the ray once and skips horizontal edges,
                // so the division never divides by zero. A point exactly on an edge may fall
                // either way.
                if ((vi.Y > p.Y) != (vj.Y > p.Y)
                    && p.X < (vj.X - vi.X) * (p.Y - vi.Y) / (vj.Y - vi.Y) + vi.X)
                    inside = !inside;
            }
            return inside;
        }
    }
}
