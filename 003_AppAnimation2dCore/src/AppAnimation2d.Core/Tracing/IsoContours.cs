using System.Numerics;

namespace AppAnimation2d.Core.Tracing;

/// <summary>
/// The contour of a level field, by marching squares: every cell of the pixel grid is read
/// as a corner pattern and the crossings become straight edges between cell midpoints. Result is
/// CLOSED loops of grid coordinates (a pixel's centre is at +0.5), outer rings counter clockwise
/// with inner ones (holes) clockwise, so a path can be filled with the even odd rule.
/// </summary>
public static class IsoContours
{
    /// <summary>Loops traced in one field, by <see cref="Walk"/>.</summary>
    public static List<Vector2[]> Trace(float[] field, int w, int h, float level)
    {
        var walk = new Walk(field, w, h, level);
        // One row and column OUTSIDE the field, at zero: that contours the border too, so the
        // surfaces that stop at the picture's edge close into loops like every other one.
        for (int j = -1; j < h; j++)
        {
            // Cells run from -1 to w-1; each spans i and i+1, so together they cover the padded
            // border on both sides.
            for (int i = -1; i < w; i++)
            {
                walk.Cell(i, j);
            }
        }

        return walk.Loops();
    }

    /// <summary>
    /// The walk's own state, so the loops follow one another in the order the cells were
    /// visited instead of in hash order.
    /// </summary>
    private sealed class Walk
    {
        private readonly float[] field;
        private readonly int w, h;
        private readonly float level;
        private readonly Dictionary<int, int> _next = new();
        private readonly Dictionary<int, Vector2> _at = new();
        private readonly List<int> _starts = new();

        public Walk(float[] field, int w, int h, float level)
        {
            this.field = field;
            this.w = w;
            this.h = h;
            this.level = level;
        }

        /// <summary>Pixel value, zero outside, so coverings that reach the picture's edge still close.</summary>
        private float V(int i, int j) => i >= 0 && j >= 0 && i < w && j < h ? field[j * w + i] : 0f;

        /// <summary>Marches one cell: corners read as a four bit mask, their crossings chained.</summary>
        public void Cell(int i, int j)
        {
            float a = V(i, j);
            float b = V(i + 1, j);
            float c = V(i + 1, j + 1);
            float d = V(i, j + 1);
            // A strict test, so a value exactly at the level counts as outside; bit k is corner k,
            // clockwise from the top left.
            int mask = (a > level ? 1 : 0) | (b > level ? 2 : 0) | (c > level ? 4 : 0) | (d > level ? 8 : 0);
            // All four corners are on one side, so no boundary crosses this cell.
            if (mask == 0 || mask == 15)
            {
                return;
            }

            if (mask == 5 || mask == 10)
            {
                // The mean of the four corners stands in for the value at the cell's centre.
                Saddle(i, j, mask, (a + b + c + d) / 4f > level);
                return;
            }

            // For two inside corners, single ends up as the higher inside corner, which Across
            // uses as its inside reference.
            int count = 0, single = -1;
            for (int k = 0; k < 4; k++)
            {
                if (((mask >> k) & 1) != 0)
                {
                    count++;
                    single = k;
                }
            }

            if (count == 1)
            {
                CutCorner(i, j, single, true);
            }
            else if (count == 3)
            {
                // Three corners inside: the one outside corner is cut, with the reference outside.
                CutCorner(i, j, Missing(mask), false);
            }
            else
            {
                Across(i, j, mask, single);
            }
        }

        /// <summary>Two neighbouring corners inside: the boundary runs across the cell.</summary>
        private void Across(int i, int j, int mask, int inside)
        {
            int e1, e2;
            if (mask == 3 || mask == 12)
            {
                e1 = 1;
                e2 = 3; // a horizontal boundary, between the left and right sides
            }
            else
            {
                e1 = 0;
                e2 = 2; // a vertical boundary, between the top and bottom sides
            }

            Emit(i, j, e1, e2, Corner(i, j, inside), true);
        }

        /// <summary>The ambiguous pairing: two diagonal corners inside, decided by the centre.</summary>
        private void Saddle(int i, int j, int mask, bool centerInside)
        {
            int e1, e2;
            if (mask == 5)
            {
                e1 = 0;
                e2 = 2; // top left and bottom right inside
            }
            else
            {
                e1 = 1;
                e2 = 3;
            }

            if (centerInside)
            {
                // The centre is inside: the two outside corners are cut off instead, so the
                // inside ones join through the middle.
                int t = (e1 + 1) % 4;
                // Here e1 and e2 name corners, not edges. Mask 5 cuts inside corners 0 and 2; with
                // the centre inside it cuts outside corners 1 and 3 instead.
                e2 = (e2 + 1) % 4;
                e1 = t;
            }

            CutCorner(i, j, e1, !centerInside);
            CutCorner(i, j, e2, !centerInside);
        }

        /// <summary>One corner cut off by a short edge, for a mask with exactly one shape to it.</summary>
        private void CutCorner(int i, int j, int corner, bool refInside)
        {
            (int e1, int e2) = corner switch
            {
                0 => (0, 3), // top left
                1 => (0, 1), // top right
                2 => (1, 2), // bottom right
                _ => (2, 3), // bottom left
            };
            Emit(i, j, e1, e2, Corner(i, j, corner), refInside);
        }

        /// <summary>The first corner that is not inside.</summary>
        private static int Missing(int mask)
        {
            for (int k = 0; k < 4; k++)
            {
                if (((mask >> k) & 1) == 0)
                {
                    return k;
                }
            }

            // Reached only for a full mask, which Cell never passes here.
            return 0;
        }

        private void Emit(int i, int j, int e1, int e2, Vector2 reference, bool refInside)
        {
            (int a, Vector2 pa) = Edge(i, j, e1);
            (int b, Vector2 pb) = Edge(i, j, e2);
            // The edge runs from e1's midpoint to e2's midpoint, and the reference corner's side
            // of it decides the swap below.
            Vector2 mid = Mid(i, j, e1);
            Vector2 dir = Mid(i, j, e2) - mid;
            Vector2 ref_ = reference - mid;
            // Every edge is turned so that the inside lies where Cross(dir, ref) is positive,
            // so the chained loops all wind the same way around what is inside.
            if (((dir.X * ref_.Y) - (dir.Y * ref_.X) > 0) != refInside)
            {
                (a, b) = (b, a);
                (pa, pb) = (pb, pa);
            }

            // A crossing is shared by the cells on both sides; with one winding, one cell ends
            // there and the other starts there, so each id gets one successor.
            _next[a] = b;
            _at[a] = pa;
            _at[b] = pb;
            // The start order is kept so Loops can follow the visiting order.
            _starts.Add(a);
        }

        /// <summary>Centre of an edge, with the y DOWN axis the cells are read in.</summary>
        private static Vector2 Mid(int i, int j, int e) => e switch
        {
            0 => new Vector2(i + 1, j + 0.5f),
            1 => new Vector2(i + 1.5f, j + 1),
            2 => new Vector2(i + 1, j + 1.5f),
            _ => new Vector2(i + 0.5f, j + 1),
        };

        private static Vector2 Corner(int i, int j, int k) => k switch
        {
            0 => new Vector2(i + 0.5f, j + 0.5f), // top left
            1 => new Vector2(i + 1.5f, j + 0.5f), // top right
            2 => new Vector2(i + 1.5f, j + 1.5f), // bottom right
            _ => new Vector2(i + 0.5f, j + 1.5f), // bottom left
        };

        /// <summary>An edge by id and its crossing; each pixel boundary has exactly one.</summary>
        private (int Id, Vector2 At) Edge(int i, int j, int e) => e switch
        {
            0 => (Id(i, j, 0), Cross(i, j, i + 1, j)),
            1 => (Id(i + 1, j, 1), Cross(i + 1, j, i + 1, j + 1)),
            2 => (Id(i, j + 1, 0), Cross(i, j + 1, i + 1, j + 1)),
            _ => (Id(i, j, 1), Cross(i, j, i, j + 1)),
        };

        /// <summary>An edge by its owner, so a boundary met from two cells is the same one.</summary>
        private int Id(int i, int j, int vertical)
        {
            // Shifted by one, so the outside row and column at -1 still get non negative,
            // unique ids.
            int gx = i + 1, gy = j + 1;
            // For example with w = 3 the stride is 5, and cell (2, 0)'s top edge gets 2 * (1 * 5 +
            // 3) = 16. Horizontal ids are even and vertical ones odd.
            return 2 * (gy * (w + 2) + gx) + vertical;
        }

        /// <summary>Where two cells cross the level, along the boundary between them.</summary>
        private Vector2 Cross(int i0, int j0, int i1, int j1)
        {
            float v0 = V(i0, j0), v1 = V(i1, j1);
            // Equal values give the midpoint rather than dividing by zero; the clamp keeps the
            // crossing between the two centres.
            float t = MathF.Abs(v1 - v0) < 1e-9f
                ? 0.5f
                : Math.Clamp((level - v0) / (v1 - v0), 0f, 1f);
            // For example v0 = 0, v1 = 1 and level 0.5 give t = 0.5, halfway between the two pixel
            // centres.
            return new Vector2(i0 + 0.5f + ((i1 - i0) * t), j0 + 0.5f + ((j1 - j0) * t));
        }

        /// <summary>
        /// Chains the edges: each continues at the one its boundary ends on.
        /// </summary>
        public List<Vector2[]> Loops()
        {
            var loops = new List<Vector2[]>();
            var seen = new HashSet<int>();
            var ring = new List<Vector2>();
            // In the order the cells produced them, so the loop order is deterministic.
            foreach (int first in _starts)
            {
                // An edge already taken into an earlier loop starts no new one.
                if (!seen.Add(first))
                {
                    continue;
                }

                ring.Clear();
                int current = first;
                while (true)
                {
                    ring.Add(_at[current]);
                    // The walk stops at a chain's end, back at its first edge, or on an edge
                    // another loop already used.
                    if (!_next.TryGetValue(current, out int next) || next == first || !seen.Add(next))
                    {
                        break;
                    }

                    current = next;
                }

                // Fewer than three points cannot enclose an area.
                if (ring.Count >= 3)
                {
                    loops.Add(ring.ToArray());
                }
            }

            return loops;
        }
    }
}
