using System.Numerics;
using AppAnimation2d.Core.Raster;

namespace AppAnimation2d.Core.Rig;

/// <summary>
/// Which bone owns each opaque pixel of a raster cel: what <see cref="PixelPlanner"/>
/// works out, and what a brush can correct afterwards.
///
/// The plan covers one window of the sheet, from its left and top corner at the size
/// of the cel's distance field. A pixel is opaque where that field is above zero; only
/// opaque pixels can be owned. The pixel count of every bone is kept as pixels change
/// hands, so it can be shown on every edit.
/// </summary>
public sealed class PixelPlan
{
    // A pixel with no ink, which nobody owns, and an opaque pixel still without an owner.
    const int Clear = -2;
    const int Unassigned = -1;

    // Growth costs per step, as the distance field counts them: 3 straight, 4 diagonal.
    const int Straight = 3, Diagonal = 4;

    readonly int _sheetWidth;
    readonly int _sheetHeight;
    readonly SkeletonPose _pose;
    readonly float[] _radii;
    readonly int _left;
    readonly int _top;
    readonly int _width;
    readonly int _height;
    readonly int[] _owner;
    readonly int[] _counts;

    /// <summary>
    /// An empty plan: every opaque pixel of <paramref name="fields"/> unassigned.
    /// <paramref name="radii"/> holds one radius per bone, <paramref name="left"/> and
    /// <paramref name="top"/> place the field's first pixel on the sheet.
    /// </summary>
    public PixelPlan(
        int sheetWidth, int sheetHeight, SkeletonPose pose, IReadOnlyList<SkeletonBone> bones,
        float[] radii, DistanceField fields, int left, int top)
    {
        // Score indexes _radii by bone, so the two lists must line up.
        if (radii.Length != bones.Count)
        {
            throw new ArgumentException("One radius per bone.", nameof(radii));
        }

        _sheetWidth = sheetWidth;
        _sheetHeight = sheetHeight;
        _pose = pose;
        Bones = bones;
        _radii = radii;
        _left = left;
        _top = top;
        _width = fields.Width;
        _height = fields.Height;
        _counts = new int[bones.Count];
        _owner = new int[_width * _height];
        for (var y = 0; y < _height; y++)
        {
            for (var x = 0; x < _width; x++)
            {
                // A field value of zero or below is Clear. Clear pixels never count toward
                // UnassignedCount or any bone.
                var opaque = fields.At(x, y) > 0f;
                _owner[y * _width + x] = opaque ? Unassigned : Clear;
                if (opaque)
                {
                    UnassignedCount++;
                }
            }
        }
    }

    /// <summary>The skeleton the pixels are shared out over.</summary>
    public IReadOnlyList<SkeletonBone> Bones { get; }

    /// <summary>Each bone's radius, in px: how thick the drawing is along it.</summary>
    public ReadOnlySpan<float> Radii => _radii;

    /// <summary>Opaque pixels that no bone owns.</summary>
    public int UnassignedCount { get; private set; }

    /// <summary>How many pixels a bone owns; none for a bone off the skeleton.</summary>
    public int CountOf(int bone) => (uint)bone < (uint)_counts.Length ? _counts[bone] : 0;

    /// <summary>
    /// Gives the sheet pixel at (<paramref name="x"/>, <paramref name="y"/>) to a bone, or
    /// takes it from its owner when <paramref name="owner"/> is negative. A pixel outside
    /// the plan or without ink stays as it is.
    /// </summary>
    public void Place(int x, int y, int owner)
    {
        // Only the upper bound is checked here, because any negative owner means "unassign".
        if (owner >= _counts.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(owner), owner, "No such bone.");
        }

        // Sheet to window coordinates. The uint casts below also reject negatives.
        x -= _left;
        y -= _top;
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
        {
            return;
        }

        var i = y * _width + x;
        // Clear pixels never gain an owner, so Set never sees Clear and the counts cover ink only.
        if (_owner[i] != Clear)
        {
            Set(i, owner < 0 ? Unassigned : owner);
        }
    }

    /// <summary>
    /// Region growing: every unassigned opaque pixel joins the owner that reaches it first
    /// through opaque pixels, distance counted 3 straight and 4 diagonal. On a tie the bone
    /// of the pose it lies nearer to, for that bone's radius, wins. Pixels cut off from every owned
    /// pixel stay unassigned.
    /// </summary>
    public void Grow()
    {
        if (UnassignedCount == 0)
        {
            return;
        }

        // Tuples compare lexicographically, so the lowest cost comes out first, and on equal cost
        // the lowest score does.
        var front = new PriorityQueue<(int Pixel, int Owner), (int Cost, float Score)>();

        // The front starts on the unassigned pixels that touch an owned one.
        for (var i = 0; i < _owner.Length; i++)
        {
            if (_owner[i] != Unassigned)
            {
                continue;
            }

            int x = i % _width, y = i / _width;
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    int nx = x + dx, ny = y + dy;
                    // Skips Clear and Unassigned neighbours, including the pixel itself (dx = dy =
                    // 0), which is Unassigned.
                    if ((uint)nx >= (uint)_width || (uint)ny >= (uint)_height || _owner[ny * _width + nx] < 0)
                    {
                        continue;
                    }

                    var bone = _owner[ny * _width + nx];
                    // A pixel gets one entry per owned neighbour. The cheapest entry wins when
                    // dequeued.
                    front.Enqueue((i, bone), (Step(dx, dy), Score(x, y, bone)));
                }
            }
        }

        while (front.TryDequeue(out var reach, out var key))
        {
            if (_owner[reach.Pixel] != Unassigned)
            {
                continue; // reached first by a cheaper path
            }

            // Step costs are positive, so the first dequeue of a pixel carries its lowest cost and
            // is final.
            Set(reach.Pixel, reach.Owner);
            int x = reach.Pixel % _width, y = reach.Pixel / _width;
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    int nx = x + dx, ny = y + dy;
                    // Growth only continues into unassigned pixels. Clear pixels block it, so ink
                    // cut off from owned pixels stays unassigned.
                    if ((uint)nx >= (uint)_width || (uint)ny >= (uint)_height
                        || _owner[ny * _width + nx] != Unassigned)
                    {
                        continue;
                    }

                    front.Enqueue((ny * _width + nx, reach.Owner),
                        (key.Cost + Step(dx, dy), Score(nx, ny, reach.Owner)));
                }
            }
        }
    }

    /// <summary>
    /// The pixels a bone owns as a sheet-sized region, the pixels of its puppet piece.
    /// Empty for a bone that owns nothing.
    /// </summary>
    public RasterRegion RegionOf(int bone)
    {
        var region = new RasterRegion(_sheetWidth, _sheetHeight);
        // Skips the window scan for a bone with no pixels.
        if (CountOf(bone) == 0)
        {
            return region;
        }

        for (var y = 0; y < _height; y++)
        {
            for (var x = 0; x < _width; x++)
            {
                if (_owner[y * _width + x] == bone)
                {
                    region[_left + x, _top + y] = true;
                }
            }
        }

        return region;
    }

    void Set(int i, int owner)
    {
        // The only writer of _owner after construction, which keeps UnassignedCount and _counts in
        // step with it.
        var was = _owner[i];
        if (was == owner)
        {
            return;
        }

        if (was == Unassigned)
        {
            UnassignedCount--;
        }
        else
        {
            // Here was is a bone index, since Clear never reaches Set.
            _counts[was]--;
        }

        if (owner == Unassigned)
        {
            UnassignedCount++;
        }
        else
        {
            _counts[owner]++;
        }

        _owner[i] = owner;
    }

    static int Step(int dx, int dy) => dx != 0 && dy != 0 ? Diagonal : Straight;

    /// <summary>
    /// How far a window pixel lies from a bone of the pose, in that bone's radii, squared:
    /// from its joint through to its end joint, or from its joint alone when it ends at none.
    /// </summary>
    float Score(int x, int y, int bone)
    {
        // The pixel centre in sheet coordinates, the same space as the pose joints.
        var p = new Vector2(_left + x + 0.5f, _top + y + 0.5f);
        var shape = Bones[bone];
        var from = _pose[shape.From];
        float squared;
        if (shape.To is not { } end)
        {
            squared = Vector2.DistanceSquared(p, from);
        }
        else if (shape.Through is { } through)
        {
            // A bone bent through a middle joint scores by the nearer of its two segments.
            squared = MathF.Min(SegmentDistance(p, from, _pose[through]), SegmentDistance(p, _pose[through], _pose[end]));
        }
        else
        {
            squared = SegmentDistance(p, from, _pose[end]);
        }

        // Distance in radii, so a thicker bone reaches further. At 6 px, a bone of radius 3 scores
        // 4 and one of radius 6 scores 1, so the radius-6 bone wins the tie.
        return squared / (_radii[bone] * _radii[bone]);
    }

    /// <summary>The squared distance of a point from a segment.</summary>
    static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        var along = b - a;
        var lengthSquared = along.LengthSquared();
        // A zero-length segment gives t = 0, which measures from a. The clamp keeps the nearest
        // point between a and b.
        var t = lengthSquared > 0f ? Math.Clamp(Vector2.Dot(p - a, along) / lengthSquared, 0f, 1f) : 0f;
        return Vector2.DistanceSquared(p, a + along * t);
    }
}
