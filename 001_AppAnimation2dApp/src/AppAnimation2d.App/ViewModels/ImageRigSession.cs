using System;
using System.Collections.Generic;
using System.Numerics;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Raster;
using AppAnimation2d.Core.Rig;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// The work of the image puppet assistant on one raster layer, shared by the assistant's panel
/// and the canvas: the character views found on the image, the skeleton fitted to the picked one,
/// which piece owns each pixel (a <see cref="PixelPlan"/> the brush corrects), and at the end the
/// puppet built from it. The canvas draws it by <see cref="Mode"/> and repaints on
/// <see cref="Changed"/>; <see cref="Version"/> tells it when the coloured overlay is stale.
/// Pixel coordinates are the layer's own, those of its raster cel.
/// </summary>
public sealed class ImageRigSession
{
    /// <summary>One colour per bone of <see cref="SkeletonTemplate.Biped"/> (ARGB), the same in the
    /// piece list and on the canvas.</summary>
    public static readonly uint[] PieceColors =
    [
        0xFFE6194B, 0xFFF58231, 0xFF3CB44B, 0xFF2E8B57, 0xFF9ACD32,
        0xFF4363D8, 0xFF42D4F4, 0xFF008080, 0xFF911EB4, 0xFFF032E6,
        0xFFDCBEFF, 0xFF800000, 0xFFFFE119, 0xFF9A6324,
    ];

    // The owner map's marks: a pixel without ink, and an inked one nobody owns.
    private const int NoInk = -2;
    private const int Nobody = -1;

    // A blob smaller than this share of the largest is a speck, not a view.
    private const float SpeckShare = 0.02f;
    // Blobs whose boxes come this close (px) belong to one view: an eye beside its head.
    private const int ViewGap = 4;
    // The overlay's opacity over owned and unowned pixels.
    private const byte OwnedAlpha = 0x90;
    private const byte UnownedAlpha = 0x60;

    private readonly AnimationProject _project;
    private ImageRigMode _mode;
    private float _tolerance = 0.12f;

    // The ink of the cel over its bounds, after the background is taken out.
    private int _left, _top, _width, _height;
    private bool[] _ink = [];
    private bool[] _opaque = [];
    private readonly List<(int X0, int Y0, int X1, int Y1)> _views = [];

    // The skeleton as the user left it, and the one a pose test is showing.
    private SkeletonPose _rest = new();
    private SkeletonPose? _tested;
    private ImageRigMode? _modeBeforeTest;

    // The plan over the picked view, and who owns each of its pixels.
    private PixelPlan? _plan;
    private (int Left, int Top, int Right, int Bottom) _window;
    private int[] _owner = [];

    public ImageRigSession(AnimationProject project, Layer layer)
    {
        _project = project;
        Layer = layer;
        Frame = layer.RasterFrames.Count > 0 ? layer.RasterFrames[0] : 0;
        Detect();
        SelectedView = _views.Count == 1 ? 0 : -1;
        FitPose();
        Replan();
    }

    /// <summary>Something shown changed: the mode, the views, the pose or the owners.</summary>
    public event Action? Changed;

    /// <summary>The raster layer the puppet is cut from.</summary>
    public Layer Layer { get; }

    /// <summary>The frame whose image is cut up: the layer's first drawn one.</summary>
    public int Frame { get; }

    /// <summary>Goes up on every change, so a cached overlay knows it is stale.</summary>
    public int Version { get; private set; }

    public bool HasImage => Layer.PeekRaster(Frame) is { HasPixels: true };

    public ImageRigMode Mode
    {
        get => _mode;
        set
        {
            if (_mode == value) return;
            _mode = value;
            HotJoint = null;
            if (value == ImageRigMode.Merge) Grow();
            Touch();
        }
    }

    /// <summary>The character views on the image, left to right: boxes in layer pixels, the right
    /// and bottom edges excluded.</summary>
    public IReadOnlyList<(int X0, int Y0, int X1, int Y1)> Views => _views;

    /// <summary>The view being cut up; -1 until one is picked.</summary>
    public int SelectedView { get; private set; } = -1;

    /// <summary>Which bone owns each pixel of the picked view; null until a view is picked.</summary>
    public PixelPlan? Plan => _plan;

    /// <summary>The joint under the pointer, drawn larger.</summary>
    public SkeletonJoint? HotJoint { get; set; }

    /// <summary>The bone the brush gives pixels to.</summary>
    public int BrushBone { get; set; }

    /// <summary>The brush's radius, in layer pixels.</summary>
    public float BrushRadius { get; set; } = 12f;

    /// <summary>How far round each joint, in the child piece's radii, the parent piece keeps the
    /// drawing, so a bent joint shows no gap.</summary>
    public float OverlapScale { get; set; } = 1.2f;

    /// <summary>The skeleton as shown: the pose test's while one runs, else the user's.</summary>
    public SkeletonPose Pose => _tested ?? _rest;

    /// <summary>A pose test needs a skeleton fitted to a view.</summary>
    public bool CanTestPose => SelectedView >= 0;

    /// <summary>How far a colour may be from the background's and still count as background (0..1).</summary>
    public void SetTolerance(float tolerance)
    {
        tolerance = Math.Clamp(tolerance, 0f, 1f);
        if (tolerance == _tolerance) return;
        _tolerance = tolerance;
        var picked = SelectedView >= 0 ? _views[SelectedView] : default;
        Detect();
        // The picked view stays picked where a view still covers its centre.
        SelectedView = SelectedView >= 0
            ? ViewAt(new Vector2((picked.X0 + picked.X1) / 2f, (picked.Y0 + picked.Y1) / 2f))
            : _views.Count == 1 ? 0 : -1;
        FitPose();
        Replan();
        Touch();
    }

    /// <summary>Picks the view under <paramref name="at"/>; the skeleton is fitted to it afresh.</summary>
    public void PickView(Vector2 at)
    {
        var view = ViewAt(at);
        if (view < 0 || view == SelectedView) return;
        SelectedView = view;
        FitPose();
        Replan();
        Touch();
    }

    /// <summary>The joint nearest <paramref name="at"/> within <paramref name="radius"/>, or null.</summary>
    public SkeletonJoint? JointAt(Vector2 at, float radius)
    {
        SkeletonJoint? best = null;
        var nearest = radius * radius;
        foreach (var joint in Enum.GetValues<SkeletonJoint>())
        {
            var d = Vector2.DistanceSquared(Pose[joint], at);
            if (d > nearest) continue;
            nearest = d;
            best = joint;
        }
        return best;
    }

    /// <summary>Puts a joint, a piece's pivot, at <paramref name="at"/>.</summary>
    public void MoveJoint(SkeletonJoint joint, Vector2 at)
    {
        _rest[joint] = at;
        Touch();
    }

    /// <summary>Gives the inked pixels under the brush to <see cref="BrushBone"/>, or with
    /// <paramref name="erase"/> takes them from whoever owns them.</summary>
    public void Paint(Vector2 at, bool erase)
    {
        if (_plan is not { } plan) return;
        var owner = erase ? Nobody : Math.Clamp(BrushBone, 0, plan.Bones.Count - 1);
        var r = Math.Max(1f, BrushRadius);
        var (left, top, right, bottom) = _window;
        var w = right - left;
        var x0 = Math.Max(left, (int)MathF.Floor(at.X - r));
        var x1 = Math.Min(right - 1, (int)MathF.Ceiling(at.X + r));
        var y0 = Math.Max(top, (int)MathF.Floor(at.Y - r));
        var y1 = Math.Min(bottom - 1, (int)MathF.Ceiling(at.Y + r));
        var changed = false;
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
            {
                var i = (y - top) * w + x - left;
                if (_owner[i] == NoInk || _owner[i] == owner) continue;
                if (Vector2.DistanceSquared(new Vector2(x + 0.5f, y + 0.5f), at) > r * r) continue;
                plan.Place(x, y, owner);
                _owner[i] = owner;
                changed = true;
            }
        if (changed) Touch();
    }

    /// <summary>Copies one side of the skeleton onto the other (the left onto the right with
    /// <paramref name="left"/>) and shares the pixels out afresh from it.</summary>
    public void Mirror(bool left)
    {
        _rest.Mirror(fromLeft: left);
        Replan();
        Touch();
    }

    /// <summary>Fits the skeleton to the view again and shares the pixels out afresh.</summary>
    public void ResetPose()
    {
        FitPose();
        Replan();
        Touch();
    }

    /// <summary>Shows the skeleton <paramref name="seconds"/> into a test run of
    /// <paramref name="kind"/>; the skeleton is drawn while it runs. The animation is not touched.</summary>
    public void TestPose(PoseTestKind kind, float seconds)
    {
        var degrees = new float[SkeletonTemplate.Biped.Length];
        PoseTest.Angles(kind, seconds, degrees);
        _tested = Posed(_rest, degrees);
        if (_mode != ImageRigMode.Pose)
        {
            _modeBeforeTest ??= _mode;
            _mode = ImageRigMode.Pose;
        }
        Touch();
    }

    /// <summary>Ends a pose test: the skeleton is the user's again, in the mode it was in.</summary>
    public void StopPoseTest()
    {
        if (_tested is null && _modeBeforeTest is null) return;
        _tested = null;
        if (_modeBeforeTest is { } before) _mode = before;
        _modeBeforeTest = null;
        Touch();
    }

    /// <summary>
    /// The overlay the canvas lays over the layer, premultiplied BGRA, row by row over
    /// <paramref name="box"/> (left, top, right, bottom in layer pixels): each owned pixel in its
    /// piece's colour and the unowned ones grey. Before a view is picked, the pixels read as
    /// background are tinted instead, so the tolerance can be judged. Null with nothing to show.
    /// </summary>
    public int[]? Overlay(ref (int X, int Y, int W, int H) box)
    {
        if (_plan is not null)
        {
            var (left, top, right, bottom) = _window;
            box = (left, top, right, bottom);
            var pixels = new int[_owner.Length];
            for (var i = 0; i < pixels.Length; i++)
            {
                var owner = _owner[i];
                if (owner == NoInk) continue;
                pixels[i] = owner >= 0
                    ? Premultiplied(PieceColors[owner % PieceColors.Length], OwnedAlpha)
                    : Premultiplied(0xFF808080, UnownedAlpha);
            }
            return pixels;
        }
        if (_width == 0 || _height == 0) return null;
        box = (_left, _top, _left + _width, _top + _height);
        var background = new int[_width * _height];
        var any = false;
        for (var i = 0; i < background.Length; i++)
        {
            if (!_opaque[i] || _ink[i]) continue;
            background[i] = Premultiplied(0xFF3060FF, UnownedAlpha);
            any = true;
        }
        return any ? background : null;
    }

    /// <summary>
    /// Cuts the puppet: one layer per piece that owns pixels, named and stacked by
    /// <paramref name="names"/> and <paramref name="depths"/> (one per bone), each turning about
    /// its joint, hung together as the skeleton hangs, the group a patch with
    /// <paramref name="patch"/>. Round each joint the parent keeps the drawing
    /// (<see cref="OverlapScale"/>). The layers made, in piece order; none when fewer than two
    /// pieces could be made. One undo step.
    /// </summary>
    public IReadOnlyList<NodeId> Build(string[] names, int[] depths, bool patch)
    {
        if (_plan is not { } plan) return [];
        var bones = plan.Bones;
        var owner = (int[])_owner.Clone();
        KeepJointsInParents(plan, owner);

        var (left, top, right, bottom) = _window;
        var w = right - left;
        var sheetWidth = _project.Canvas.Width;
        var sheetHeight = _project.Canvas.Height;
        var regions = new RasterRegion[bones.Count];
        for (var b = 0; b < regions.Length; b++) regions[b] = new RasterRegion(sheetWidth, sheetHeight);
        for (var i = 0; i < owner.Length; i++)
            if (owner[i] >= 0) regions[owner[i]][left + i % w, top + i / w] = true;

        var pieces = new PuppetPiece[bones.Count];
        for (var b = 0; b < pieces.Length; b++)
        {
            var bone = bones[b];
            pieces[b] = new PuppetPiece(
                b < names.Length ? names[b] : bone.Key, null, _rest[bone.From],
                bone.Parent, b < depths.Length ? depths[b] : bone.Depth, regions[b]);
        }
        var made = PuppetBuilder.Build(_project, Layer.Node, new PuppetPlan(pieces, patch));
        Touch();
        return made;
    }

    // ---- the image ----

    /// <summary>Reads the cel's ink, taking out the background (the colour of the corners of the
    /// inked area, when those are opaque), and finds the views: the blobs of ink, specks left out,
    /// blobs lying together joined.</summary>
    private void Detect()
    {
        _views.Clear();
        _width = _height = 0;
        _ink = _opaque = [];
        if (Layer.PeekRaster(Frame) is not { HasPixels: true } cel || cel.Bounds() is not var (left, top, right, bottom))
            return;
        // The cel's bounds go by whole tiles: the corners that tell the background are those
        // of the painted pixels themselves.
        var tiles = Read(cel, left, top, right - left, bottom - top);
        if (Painted(tiles, right - left, bottom - top) is not var (x0, y0, x1, y1)) return;
        _left = left + x0;
        _top = top + y0;
        _width = x1 - x0;
        _height = y1 - y0;
        var rgba = Read(cel, _left, _top, _width, _height);
        _opaque = new bool[_width * _height];
        _ink = new bool[_opaque.Length];
        var background = Background(rgba, _width, _height);
        for (var i = 0; i < _ink.Length; i++)
        {
            _opaque[i] = rgba[i * 4 + 3] != 0;
            _ink[i] = _opaque[i] && (background is not { } bg || Distance(rgba, i, bg) > _tolerance);
        }
        FindViews();
    }

    /// <summary>The cel's pixels over a window, RGBA row by row, tile by tile.</summary>
    private static byte[] Read(RasterCel cel, int left, int top, int width, int height)
    {
        const int size = RasterTile.Size;
        var rgba = new byte[width * height * 4];
        foreach (var (key, tile) in cel.Tiles)
        {
            var (tx, ty) = RasterCel.TileOf(key);
            var x0 = Math.Max(left, tx * size);
            var x1 = Math.Min(left + width, (tx + 1) * size);
            var y0 = Math.Max(top, ty * size);
            var y1 = Math.Min(top + height, (ty + 1) * size);
            if (x0 >= x1) continue;
            for (var y = y0; y < y1; y++)
                Array.Copy(tile.Pixels, ((y - ty * size) * size + x0 - tx * size) * 4,
                    rgba, ((y - top) * width + x0 - left) * 4, (x1 - x0) * 4);
        }
        return rgba;
    }

    /// <summary>The box round the pixels with any alpha, the right and bottom edges excluded; null when none has.</summary>
    private static (int X0, int Y0, int X1, int Y1)? Painted(byte[] rgba, int width, int height)
    {
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                if (rgba[(y * width + x) * 4 + 3] == 0) continue;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
        return x1 < 0 ? null : (x0, y0, x1 + 1, y1 + 1);
    }

    /// <summary>The background's colour: the colour most of the four corners share, when all four
    /// are opaque; null (the transparency is the background) otherwise.</summary>
    private static (byte R, byte G, byte B)? Background(byte[] rgba, int width, int height)
    {
        int[] corners = [0, width - 1, (height - 1) * width, height * width - 1];
        foreach (var c in corners)
            if (rgba[c * 4 + 3] == 0) return null;
        var best = corners[0];
        var bestVotes = -1;
        foreach (var c in corners)
        {
            var votes = 0;
            foreach (var other in corners)
                if (Distance(rgba, other, (rgba[c * 4], rgba[c * 4 + 1], rgba[c * 4 + 2])) <= 0.02f) votes++;
            if (votes <= bestVotes) continue;
            bestVotes = votes;
            best = c;
        }
        return (rgba[best * 4], rgba[best * 4 + 1], rgba[best * 4 + 2]);
    }

    /// <summary>How far a pixel's colour is from another, its largest channel difference (0..1).</summary>
    private static float Distance(byte[] rgba, int pixel, (byte R, byte G, byte B) colour)
    {
        var o = pixel * 4;
        var d = Math.Max(Math.Abs(rgba[o] - colour.R),
            Math.Max(Math.Abs(rgba[o + 1] - colour.G), Math.Abs(rgba[o + 2] - colour.B)));
        return d / 255f;
    }

    private void FindViews()
    {
        var seen = new bool[_ink.Length];
        var blobs = new List<(int X0, int Y0, int X1, int Y1, int Count)>();
        var stack = new Stack<int>();
        for (var seed = 0; seed < _ink.Length; seed++)
        {
            if (!_ink[seed] || seen[seed]) continue;
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1, count = 0;
            seen[seed] = true;
            stack.Push(seed);
            while (stack.TryPop(out var i))
            {
                int x = i % _width, y = i / _width;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                count++;
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        int nx = x + dx, ny = y + dy;
                        if ((uint)nx >= (uint)_width || (uint)ny >= (uint)_height) continue;
                        var n = ny * _width + nx;
                        if (!_ink[n] || seen[n]) continue;
                        seen[n] = true;
                        stack.Push(n);
                    }
            }
            blobs.Add((x0, y0, x1 + 1, y1 + 1, count));
        }
        if (blobs.Count == 0) return;

        var largest = 0;
        foreach (var blob in blobs) largest = Math.Max(largest, blob.Count);
        var boxes = new List<(int X0, int Y0, int X1, int Y1)>();
        foreach (var blob in blobs)
            if (blob.Count >= largest * SpeckShare) boxes.Add((blob.X0, blob.Y0, blob.X1, blob.Y1));

        // Boxes that touch are one view; joining two may make it touch a third, so again until none do.
        for (var joined = true; joined;)
        {
            joined = false;
            for (var a = 0; a < boxes.Count && !joined; a++)
                for (var b = a + 1; b < boxes.Count; b++)
                {
                    var (p, q) = (boxes[a], boxes[b]);
                    if (p.X0 > q.X1 + ViewGap || q.X0 > p.X1 + ViewGap || p.Y0 > q.Y1 + ViewGap || q.Y0 > p.Y1 + ViewGap)
                        continue;
                    boxes[a] = (Math.Min(p.X0, q.X0), Math.Min(p.Y0, q.Y0), Math.Max(p.X1, q.X1), Math.Max(p.Y1, q.Y1));
                    boxes.RemoveAt(b);
                    joined = true;
                    break;
                }
        }
        boxes.Sort((p, q) => p.X0 != q.X0 ? p.X0.CompareTo(q.X0) : p.Y0.CompareTo(q.Y0));
        foreach (var (x0, y0, x1, y1) in boxes)
            _views.Add((_left + x0, _top + y0, _left + x1, _top + y1));
    }

    /// <summary>The smallest view holding <paramref name="at"/>, or -1.</summary>
    private int ViewAt(Vector2 at)
    {
        var found = -1;
        var area = long.MaxValue;
        for (var v = 0; v < _views.Count; v++)
        {
            var (x0, y0, x1, y1) = _views[v];
            if (at.X < x0 || at.X >= x1 || at.Y < y0 || at.Y >= y1) continue;
            var size = (long)(x1 - x0) * (y1 - y0);
            if (size >= area) continue;
            area = size;
            found = v;
        }
        return found;
    }

    // ---- the plan ----

    /// <summary>The standing skeleton over the picked view, else over all the ink, else the sheet.</summary>
    private void FitPose()
    {
        _tested = null;
        if (SelectedView >= 0)
        {
            var (x0, y0, x1, y1) = _views[SelectedView];
            _rest = SkeletonPose.Fit(x0, y0, x1 - x0, y1 - y0);
        }
        else if (_width > 0)
            _rest = SkeletonPose.Fit(_left, _top, _width, _height);
        else
            _rest = SkeletonPose.Fit(0, 0, _project.Canvas.Width, _project.Canvas.Height);
    }

    /// <summary>
    /// Shares the ink of the picked view out over the skeleton as <see cref="PixelPlanner"/> does:
    /// each pixel to the bone it lies nearest for that bone's thickness, then the rest grown into
    /// from their neighbours. The view is kept to the sheet, where the pieces are cut.
    /// </summary>
    private void Replan()
    {
        _plan = null;
        _owner = [];
        if (SelectedView < 0) return;
        var (vx0, vy0, vx1, vy1) = _views[SelectedView];
        var left = Math.Max(0, vx0);
        var top = Math.Max(0, vy0);
        var right = Math.Min(_project.Canvas.Width, vx1);
        var bottom = Math.Min(_project.Canvas.Height, vy1);
        if (left >= right || top >= bottom) return;
        var w = right - left;
        var h = bottom - top;
        var mask = new bool[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                mask[y * w + x] = _ink[(top + y - _top) * _width + left + x - _left];

        var bones = SkeletonTemplate.Biped;
        var fields = DistanceField.Of(mask, w, h);
        var shapes = PixelPlanner.Shapes(_rest, bones);
        var radii = new float[bones.Length];
        for (var b = 0; b < radii.Length; b++) radii[b] = Radius(fields, shapes[b], left, top);
        var plan = new PixelPlan(_project.Canvas.Width, _project.Canvas.Height, _rest.Clone(), bones, radii, fields, left, top);

        _window = (left, top, right, bottom);
        _owner = new int[w * h];
        var cut = PixelPlanner.MaxScore * PixelPlanner.MaxScore;
        for (var i = 0; i < mask.Length; i++)
        {
            if (!mask[i]) { _owner[i] = NoInk; continue; }
            var p = new Vector2(left + i % w + 0.5f, top + i / w + 0.5f);
            var owner = Nobody;
            var nearest = cut;
            for (var b = 0; b < shapes.Length; b++)
            {
                var d = float.MaxValue;
                foreach (var (a, e) in shapes[b]) d = MathF.Min(d, PixelPlanner.SegmentDistance(p, a, e));
                d /= radii[b] * radii[b];
                if (d >= nearest) continue;
                nearest = d;
                owner = b;
            }
            _owner[i] = owner;
            if (owner >= 0) plan.Place(left + i % w, top + i / w, owner);
        }
        _plan = plan;
        Grow();
    }

    /// <summary>A bone's thickness: the median of the distance field along its shape, as the
    /// planner measures it; a shape over no ink gets a small one.</summary>
    private static float Radius(DistanceField field, (Vector2 A, Vector2 B)[] shape, int left, int top)
    {
        var distances = new List<float>();
        foreach (var (a, b) in shape)
        {
            var steps = Math.Max(1, (int)(Vector2.Distance(a, b) / 2f));
            for (var i = 0; i <= steps; i++)
            {
                var p = Vector2.Lerp(a, b, i / (float)steps);
                var d = field.At((int)p.X - left, (int)p.Y - top);
                if (d > 0f) distances.Add(d);
            }
        }
        if (distances.Count == 0) return 6f;
        distances.Sort();
        return Math.Max(1f, distances[distances.Count / 2]);
    }

    /// <summary>Every unowned pixel joins the piece that reaches it first through the ink; the
    /// owner map is brought in line with the plan.</summary>
    private void Grow()
    {
        if (_plan is not { } plan || plan.UnassignedCount == 0) return;
        plan.Grow();
        var (left, top, right, _) = _window;
        var w = right - left;
        for (var b = 0; b < plan.Bones.Count; b++)
        {
            if (plan.CountOf(b) == 0) continue;
            var region = plan.RegionOf(b);
            for (var i = 0; i < _owner.Length; i++)
                if (_owner[i] == Nobody && region[left + i % w, top + i / w]) _owner[i] = b;
        }
    }

    /// <summary>Round each joint, out to <see cref="OverlapScale"/> of the child's radius, the
    /// child's pixels go to its parent: the parent reaches under the joint, so turning the child
    /// about it opens no gap.</summary>
    private void KeepJointsInParents(PixelPlan plan, int[] owner)
    {
        if (OverlapScale <= 0f) return;
        var (left, top, right, _) = _window;
        var w = right - left;
        var radii = plan.Radii;
        for (var b = 0; b < plan.Bones.Count; b++)
        {
            var bone = plan.Bones[b];
            if (bone.Parent < 0 || plan.CountOf(bone.Parent) == 0) continue;
            var joint = _rest[bone.From];
            var r = OverlapScale * radii[b];
            for (var i = 0; i < owner.Length; i++)
                if (owner[i] == b
                    && Vector2.DistanceSquared(new Vector2(left + i % w + 0.5f, top + i / w + 0.5f), joint) <= r * r)
                    owner[i] = bone.Parent;
        }
    }

    // ---- the pose test ----

    /// <summary>The pose turned bone by bone, parents first: each bone by its own angle on top of
    /// its parent's, about its own joint, carrying everything that hangs from it.</summary>
    private static SkeletonPose Posed(SkeletonPose rest, float[] degrees)
    {
        var bones = SkeletonTemplate.Biped;
        var pose = rest.Clone();
        var turn = new float[bones.Length];
        for (var b = 0; b < bones.Length; b++)
        {
            var bone = bones[b];
            var parent = bone.Parent;
            turn[b] = (parent >= 0 ? turn[parent] : 0f) + degrees[b] * MathF.PI / 180f;
            if (parent >= 0)
            {
                var pivot = bones[parent].From;
                pose[bone.From] = pose[pivot] + Turned(rest[bone.From] - rest[pivot], turn[parent]);
            }
            if (bone.Through is { } through)
                pose[through] = pose[bone.From] + Turned(rest[through] - rest[bone.From], turn[b]);
            if (bone.To is { } to)
                pose[to] = pose[bone.From] + Turned(rest[to] - rest[bone.From], turn[b]);
        }
        return pose;
    }

    private static Vector2 Turned(Vector2 v, float radians) =>
        Vector2.TransformNormal(v, Matrix3x2.CreateRotation(radians));

    private static int Premultiplied(uint argb, byte alpha)
    {
        uint Channel(int shift) => ((argb >> shift) & 0xFF) * alpha / 255;
        return (int)((uint)alpha << 24 | Channel(16) << 16 | Channel(8) << 8 | Channel(0));
    }

    private void Touch()
    {
        Version++;
        Changed?.Invoke();
    }
}
