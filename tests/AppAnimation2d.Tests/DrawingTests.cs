/*
 * Tests the canvas's knife slash and trim, the vector eraser, raster edits and region cuts, the
 * bones rig posed by keys and by pads, and the sample projects. The helpers build straight
 * strokes, place them on frame zero of the first layer with history cleared, and measure pieces by
 * their x span. Each test calls the Core API the way the canvas does, then checks geometry, caps,
 * pixels or undo. Because setup is cleared from history, the first Undo in a test always reverts
 * the action under test.
 */
using System.Numerics;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Puppeteer;
using AppAnimation2d.Core.Raster;
using AppAnimation2d.Core.Samples;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.Tests;

// Jobs: the canvas's knife, eraser, raster edits and bones rig, and the samples the App opens.
public class DrawingTests
{
    /// <summary>
    /// Shorthand for a line whose points are not smooth; the closed flag and any extra corners pass
    /// straight through.
    /// </summary>
    static Stroke Line(float x0, float y0, float x1, float y1, bool closed = false, params Vector2[] more) =>
        Line(x0, y0, x1, y1, false, closed, more);

    /// <summary>
    /// Builds eleven points: the start, then ten even steps to the end, so 0 to 200 gives x = 0,
    /// 20, …, 200. Only the ten steps carry the smooth flag. Extra points are appended after the
    /// end, which is how Square adds its corners.
    /// </summary>
    static Stroke Line(float x0, float y0, float x1, float y1, bool smooth, bool closed, params Vector2[] more)
    {
        var stroke = new Stroke(0xFF000000, 4, false, closed: closed);
        stroke.Add(new StrokePoint(x0, y0));
        for (var i = 1; i <= 10; i++)
            stroke.Add(new StrokePoint(x0 + (x1 - x0) * i / 10, y0 + (y1 - y0) * i / 10, 1, smooth));
        foreach (var p in more) stroke.Add(new StrokePoint(p.X, p.Y));
        stroke.Seal();
        return stroke;
    }

    /// <summary>
    /// Strokes go on the frame-zero cel of the first layer. Clearing history afterwards keeps these
    /// adds from being undoable.
    /// </summary>
    static (AnimationProject Project, DrawingDocument Cel) Drawing(params Stroke[] strokes)
    {
        var project = new AnimationProject();
        var cel = project.Layers[0].Cel(0);
        foreach (var s in strokes) cel.Add(s);
        project.History.Clear();
        return (project, cel);
    }

    /// <summary>
    /// Smallest and largest x among the stroke's points; pieces are told apart and ordered by this
    /// span.
    /// </summary>
    static (float X0, float X1) Span(Stroke s) =>
        (s.Snapshot().Points.Min(p => p.X), s.Snapshot().Points.Max(p => p.X));

    // A smooth line's pieces are fitted back to curves (CurveRestore); sharpening tapers the cut ends only.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void KnifeSlash_SplitsTheCrossedLineInTwo_AsOneUndoStep(bool smooth)
    {
        var (project, cel) = Drawing(Line(0, 100, 200, 100, smooth, false));

        // The slash runs from (100,50) to (100,150), so it crosses the line exactly once, at x =
        // 100.
        cel.SplitStrokes(StrokeCutter.Slash(cel.Strokes, [new(100, 50), new(100, 150)], true));

        var pieces = cel.Strokes.OrderBy(s => Span(s).X0).ToList();
        Assert.Equal(2, pieces.Count);
        // Only the cut end is rounded, since the crossing is computed; the untouched ends stay
        // exactly 0 and 200.
        Assert.Equal((0f, 100f), (Span(pieces[0]).X0, MathF.Round(Span(pieces[0]).X1)));
        Assert.Equal((100f, 200f), (MathF.Round(Span(pieces[1]).X0), Span(pieces[1]).X1));
        // Cut ends get Taper caps, while each piece's original end keeps Round.
        Assert.Equal((StrokeCap.Round, StrokeCap.Taper), (pieces[0].Style.Start, pieces[0].Style.End));
        Assert.Equal((StrokeCap.Taper, StrokeCap.Round), (pieces[1].Style.Start, pieces[1].Style.End));
        Assert.Equal(smooth, StrokeCurve.IsCurved(pieces[1].Snapshot()));
        // A single Undo brings back the one line, so the split was recorded as one history step.
        project.History.Undo();
        Assert.Single(cel.Strokes);
    }

    [Fact]
    public void KnifeTrim_RemovesTheSpanUpToTheCrossing_AndCutsNothingOnALoneLine()
    {
        var target = Line(0, 100, 200, 100);
        var (_, cel) = Drawing(target, Line(50, 0, 50, 200));

        // With no other stroke crossing it, the target has nothing to trim, and Trim returns null.
        Assert.Null(StrokeCutter.Trim([target], 150, 100, 10, false));
        // The vertical line at x = 50 crosses the target. A click at x = 150 removes the span from
        // that crossing out to the end at 200.
        var cut = StrokeCutter.Trim(cel.Strokes, 150, 100, 10, false);
        Assert.NotNull(cut);
        cel.SplitStrokes([cut]);

        Assert.Same(target, cut.Original);
        // The kept piece 0–50 takes the target's place at index 0, with the vertical line after
        // it.
        Assert.Equal(2, cel.Strokes.Count);
        var (x0, x1) = Span(cel.Strokes[0]);
        Assert.Equal((0f, 50f), (x0, MathF.Round(x1)));
    }

    // Scrubbing (tips only) takes just an end, up to the nearest crossing; a span between two crossings stays.
    [Theory]
    [InlineData(100f, false, "0-50 150-200")]
    [InlineData(100f, true, "none")]
    [InlineData(175f, true, "0-150")]
    public void KnifeTrim_BetweenCrossings_OrOnlyATip(float x, bool tipsOnly, string left)
    {
        // The crossings at x = 50 and 150 split the target into three spans: 0–50, 50–150 and
        // 150–200.
        var target = Line(0, 100, 200, 100);
        Stroke[] strokes = [target, Line(50, 0, 50, 200), Line(150, 0, 150, 200)];

        var cut = StrokeCutter.Trim(strokes, x, 100, 10, false, tipsOnly);

        // At x = 100 a normal trim removes the middle span. Tips-only returns null there, because
        // that span has a crossing on both sides. At x = 175 tips-only removes the end span
        // 150–200, leaving 0–150.
        Assert.Equal(left, cut is null ? "none" : string.Join(" ", cut.Pieces.Select(Span)
            .OrderBy(s => s.X0).Select(s => $"{MathF.Round(s.X0)}-{MathF.Round(s.X1)}")));
    }

    [Fact]
    public void KnifeTrim_WhereTheNearestLineHasNothingToCut_TakesTheNextOne()
    {
        // The vertical stroke starts at y = 103, so it crosses the line at y = 106 but not the one
        // at y = 100.
        var lone = Line(0, 100, 200, 100);
        var crossed = Line(0, 106, 200, 106);
        Stroke[] strokes = [lone, crossed, Line(50, 103, 50, 200)];

        // The click at y = 101 is 1 unit from the lone line and 5 from the crossed one. The lone
        // line has nothing to cut, so the crossed line is trimmed.
        Assert.Same(crossed, StrokeCutter.Trim(strokes, 150, 101, 10, false)?.Original);
        // At y = 130 the two lines are 30 and 24 away and the vertical one is 100 away, and Trim
        // finds nothing.
        Assert.Null(StrokeCutter.Trim(strokes, 150, 130, 10, false));
    }

    /// <summary>
    /// A closed 200×200 square: the top edge as steps, then the corners (200,200) and (0,200),
    /// closed back to (0,0).
    /// </summary>
    static Stroke Square() => Line(0, 0, 200, 0, closed: true, new(200, 200), new(0, 200));

    [Fact]
    public void KnifeOnALoop_SlashCutsItInHalves_AndTrimTakesOneSideBetweenCorners()
    {
        var square = Square();

        // A horizontal slash at y = 100 crosses the left and right sides. Each half is identified
        // by its y extent, 0–100 and 100–200.
        var halves = StrokeCutter.Slash([square], [new(-50, 100), new(250, 100)], false).Single().Pieces
            .Select(p => (MathF.Round(p.Snapshot().Points.Min(q => q.Y)), MathF.Round(p.Snapshot().Points.Max(q => q.Y))))
            .Order().ToList();
        Assert.Equal([(0f, 100f), (100f, 200f)], halves);

        // With no other strokes, a click on the right side removes that side between its corners.
        // The single kept piece runs from (200,200) round the loop to (200,0).
        var kept = Assert.Single(StrokeCutter.Trim([square], 200, 100, 10, false)!.Pieces).Snapshot().Points;
        Assert.Equal((200f, 200f), (kept[0].X, kept[0].Y));
        Assert.Equal((200f, 0f), (kept[^1].X, kept[^1].Y));
        // No interior point lies on x = 200, so none of the right side survives.
        Assert.DoesNotContain(kept.ToArray()[1..^1], p => p.X == 200);
    }

    /// <summary>
    /// The eraser is a vertical stroke at x, from y0 to y1, with the given width. Erase returns the
    /// strokes that replace the cel's contents, or null when nothing was touched.
    /// </summary>
    static IReadOnlyList<Stroke>? Erase(DrawingDocument cel, float x, float size, float y0 = -50, float y1 = 250)
    {
        var eraser = new Stroke(0, size, true);
        eraser.Add(new StrokePoint(x, y0));
        if (y1 != y0) eraser.Add(new StrokePoint(x, y1)); // else one dab, a click
        eraser.Seal();
        return VectorEraser.Erase(cel.Strokes, EraserPath.From(eraser.Snapshot()));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void Eraser_SplitsTheLineWhereItPassed_AndKeepsTheRest(bool smooth, bool dab)
    {
        var line = Line(0, 100, 200, 100, smooth, false);
        var (project, cel) = Drawing(line);

        // At x = 400 the eraser misses a line that spans 0–200, so it returns null.
        Assert.Null(Erase(cel, 400, 20));
        // A 20-wide pass at x = 100 cuts a gap of about 90–110, half the width on each side. A dab
        // at the line's own height cuts the same gap.
        cel.ReplaceWith((dab ? Erase(cel, 100, 20, 100, 100) : Erase(cel, 100, 20))!);

        var spans = cel.Strokes.Select(Span).OrderBy(s => s.X0).ToList();
        Assert.Equal(2, spans.Count);
        Assert.Equal(0f, spans[0].X0);
        Assert.InRange(spans[0].X1, 89f, 91f);
        Assert.InRange(spans[1].X0, 109f, 111f);
        Assert.Equal(200f, spans[1].X1);
        Assert.All(cel.Strokes, s => Assert.Equal(smooth, StrokeCurve.IsCurved(s.Snapshot())));
        project.History.Undo();
        // Undo returns the very same stroke object, not a copy of it.
        Assert.Same(line, Assert.Single(cel.Strokes));
    }

    [Fact]
    public void Eraser_ThroughOneSideOfALoop_OpensItAsOnePiece()
    {
        var (_, cel) = Drawing(Square());

        // Erasing from y = −30 to 30 crosses only the top edge. The loop opens into one piece that
        // starts at x ≈ 110, runs round the other three sides, and ends at x ≈ 90.
        var left = Erase(cel, 100, 20, -30, 30)!;

        var piece = Assert.Single(left).Snapshot().Points;
        Assert.InRange(piece[0].X, 109f, 111f);
        Assert.InRange(piece[^1].X, 89f, 91f);
        Assert.Equal((0f, 200f), (piece.Min(p => p.X), piece.Max(p => p.X)));
    }

    // Through the middle both fill and line are cut; a dab inside only holes the fill and keeps the line whole.
    [Theory]
    [InlineData(false, 2, 2)]
    [InlineData(true, 1, 1)]
    public void Eraser_ThroughAFilledShape_LeavesFillPiecesWithoutALineAndTheLineInPieces(bool dab, int fills, int lines)
    {
        // A closed square with both a fill and an outline, built from its four corners only.
        var shape = new Stroke(0xFF000000, 4, false, fill: true, fillColor: 0xFFFF0000, closed: true);
        foreach (var p in new Vector2[] { new(0, 0), new(200, 0), new(200, 200), new(0, 200) })
            shape.Add(new StrokePoint(p.X, p.Y));
        shape.Seal();
        var (_, cel) = Drawing(shape);

        var left = (dab ? Erase(cel, 100, 20, 100, 100) : Erase(cel, 100, 20))!;

        // Every resulting stroke is either fill-only or outline-only; the count check on the next
        // line rules out any stroke that is both.
        Assert.Equal(fills, left.Count(s => s.Fill && !s.Outline));
        Assert.Equal(lines, left.Count(s => !s.Fill && s.Outline));
        Assert.Equal(fills + lines, left.Count);
    }

    static byte[] Red(int w, int h) =>
        Enumerable.Range(0, w * h).SelectMany(_ => new byte[] { 255, 0, 0, 255 }).ToArray();

    [Fact]
    public void RasterEdit_ShowsOnCommit_AndUndoesAsOneStep()
    {
        var project = new AnimationProject();
        var layer = project.AddRasterLayer("paint");
        project.History.Clear();

        var edit = layer.BeginRasterEdit(0);
        edit.DrawPixels(10, 10, 2, 2, Red(2, 2));
        edit.DrawPixels(10, 10, 1, 1, [0, 0, 255, 128]); // half blue over red, source over
        // Before Commit the cel still reads 0, so the edit's drawing is not yet visible.
        Assert.Equal(0u, layer.PeekRaster(0)!.PixelAt(10, 10));
        edit.Commit();

        // Source over with alpha 128: red 255·(127/255) = 127 = 0x7F, blue 255·(128/255) = 128 =
        // 0x80, alpha stays opaque.
        Assert.Equal(0xFF7F0080u, layer.PeekRaster(0)!.PixelAt(10, 10));
        Assert.Equal(0xFFFF0000u, layer.PeekRaster(0)!.PixelAt(11, 11));

        // Painting over pixels already there: the cel keeps them until the commit, and gets them back on undo.
        var over = layer.BeginRasterEdit(0);
        over.DrawPixels(11, 11, 1, 1, [0, 0, 255, 255]);
        Assert.Equal(0xFFFF0000u, layer.PeekRaster(0)!.PixelAt(11, 11));
        over.Commit();
        Assert.Equal(0xFF0000FFu, layer.PeekRaster(0)!.PixelAt(11, 11));
        // The first Undo reverts only the second commit, bringing back red. The next Undo removes
        // the first edit, and since layer creation was cleared from history, nothing remains to
        // undo.
        project.History.Undo();
        Assert.Equal(0xFFFF0000u, layer.PeekRaster(0)!.PixelAt(11, 11));
        project.History.Undo();
        Assert.Equal(0u, layer.PeekRaster(0)!.PixelAt(11, 11));
        Assert.False(project.History.CanUndo);
    }

    [Fact]
    public void Raster_ClearBetween_ClearsPaintedFrames_AndThePivotFollowsNewPaint()
    {
        var project = new AnimationProject();
        var layer = project.AddRasterLayer("paint");
        var edit = layer.BeginRasterEdit(0);
        edit.DrawPixels(10, 10, 2, 2, Red(2, 2));
        edit.Commit();
        // The anchor is derived from painted pixels, and it moves once paint is added far away at
        // (300,300).
        Assert.Equal((64f, 64f), layer.Anchor());
        var more = layer.BeginRasterEdit(0);
        more.DrawPixels(300, 300, 2, 2, Red(2, 2));
        more.Commit();
        Assert.Equal((192f, 192f), layer.Anchor());

        var mid = layer.BeginRasterEdit(2);
        mid.DrawPixels(10, 10, 2, 2, Red(2, 2));
        mid.Commit();
        // Frames 0 and 2 are painted, the call returns 1, and frame 2 is among the frames cleared.
        // Undo then restores it.
        Assert.Equal(1, layer.ClearBetween(0, 4));
        Assert.False(layer.HasDrawing(2));
        project.History.Undo();
        Assert.True(layer.HasDrawing(2));
    }

    [Fact]
    public void CutRasterToLayer_MovesTheRegionsPixelsToANewLayerAbove()
    {
        var project = new AnimationProject();
        var source = project.AddRasterLayer("paint");
        var edit = source.BeginRasterEdit(0);
        edit.DrawPixels(10, 10, 2, 2, Red(2, 2));
        edit.DrawPixels(50, 50, 2, 2, Red(2, 2));
        edit.Commit();
        project.History.Clear();
        // A canvas-sized mask with its top-left 20×20 pixels set. It covers the block at (10,10)
        // but not the one at (50,50).
        var region = new RasterRegion(project.Canvas.Width, project.Canvas.Height);
        for (var y = 0; y < 20; y++)
            for (var x = 0; x < 20; x++)
                region[x, y] = true;

        var piece = project.CutRasterToLayer(source, 0, region, "piece");

        Assert.NotNull(piece);
        // The new layer sits directly after the source in layer order.
        Assert.Equal(project.Layers.ToList().IndexOf(source) + 1, project.Layers.ToList().IndexOf(piece));
        Assert.Equal(0xFFFF0000u, piece.PeekRaster(0)!.PixelAt(11, 11));
        Assert.Equal(0u, piece.PeekRaster(0)!.PixelAt(50, 50));
        Assert.Equal(0u, source.PeekRaster(0)!.PixelAt(11, 11));
        Assert.Equal(0xFFFF0000u, source.PeekRaster(0)!.PixelAt(50, 50));
        // The region now holds no pixels in the source, so the cut returns null.
        Assert.Null(project.CutRasterToLayer(source, 0, region, "empty"));

        // One Undo removes the new layer and returns the cut pixels to the source.
        project.History.Undo();
        Assert.DoesNotContain(piece, project.Layers);
        Assert.Equal(0xFFFF0000u, source.PeekRaster(0)!.PixelAt(11, 11));

        // A copy, moved by (5, 5): the source keeps its pixels.
        var copy = project.CutRasterToLayer(source, 0, region, "copy", keepInSource: true, offsetX: 5, offsetY: 5)!;
        // Offset (5,5) moves the pixel at (11,11) to (16,16). The copy's (10,10) stays empty
        // because its red block now starts at (15,15).
        Assert.Equal((0xFFFF0000u, 0u), (copy.PeekRaster(0)!.PixelAt(16, 16), copy.PeekRaster(0)!.PixelAt(10, 10)));
        Assert.Equal(0xFFFF0000u, source.PeekRaster(0)!.PixelAt(11, 11));
    }

    // A two-bone arm along the line, (100,100)-(200,100)-(300,100). Turning a bone a quarter down about its
    // root, keyed at frame 10, takes the line's far end there; turning the first carries the second with it.
    [Theory]
    [InlineData(3, 200f, 200f)]
    [InlineData(1, 100f, 300f)]
    public void BonesPose_BendsTheStrokeTheBoneWeights_FromRestAtFrameZero(int tipOf, float x, float y)
    {
        var project = new AnimationProject();
        var layer = project.Layers[0];
        layer.Cel(0).Add(Line(100, 100, 300, 100));
        layer.Hold(0, 10);
        var rig = RigData.NewBones().WithBone(new(100, 100), new(200, 100), 5)!
            .WithBone(new(200, 100), new(300, 100), 5)!;
        // Only the entry at tipOf is set, to (−100,100). With 3 the far end ends near (200,200);
        // with 1 the whole arm swings and the far end ends near (100,300).
        var pose = new Vector2[4];
        pose[tipOf] = new(-100, 100);

        layer.SetRig(rig);
        // SetRigKey returns true when the key at frame 10 is stored.
        Assert.True(layer.SetRigKey(10, new RigPose(pose))); // as the canvas keys a dragged pose

        // At frame 0 the stroke is at rest, so its last point is exactly (300,100).
        Assert.Equal(new StrokePoint(300, 100), layer.Snapshot(0, true)[0].Points[^1]);
        var bent = layer.Snapshot(10, true)[0].Points;
        // The root at (100,100) does not move.
        Assert.InRange(bent[0].X, 99f, 101f);
        Assert.InRange(bent[0].Y, 99f, 101f);
        Assert.InRange(bent[^1].X, x - 10, x + 10);
        Assert.InRange(bent[^1].Y, y - 10, y + 10);
        // At frame 5 the far end lies strictly between rest and the keyed pose, at least 10 units
        // from each.
        var half = layer.Snapshot(5, true)[0].Points[^1];
        Assert.InRange(half.X, x + 10, 290f);
        Assert.InRange(half.Y, 110f, y - 10);
    }

    [Fact]
    public void PadCellRigPose_BendsTheRiggedLayerWhereThePadIsKeyedToIt()
    {
        var project = new AnimationProject();
        var layer = project.Layers[0];
        layer.Cel(0).Add(Line(100, 100, 300, 100));
        layer.Hold(0, 10);
        layer.SetRig(RigData.NewBones().WithBone(new(100, 100), new(200, 100), 5)!
            .WithBone(new(200, 100), new(300, 100), 5)!);
        // The slider pad is tied to the rigged layer's node.
        var pad = project.AddPad("bend", PadKind.Slider, 2, 1, layer.Node);

        // Pad cell 1 holds the pose that turns the second bone. Keying the pad from zero at frame
        // 0 to UnitX at frame 10 drives the bend.
        Assert.True(project.SetPadCellRig(pad.Id, 1, layer.Node, new RigPose([default, default, default, new(-100, 100)])));
        project.SetPadKey(pad.Id, 0, Vector2.Zero);
        project.SetPadKey(pad.Id, 10, Vector2.UnitX);

        Assert.Equal(new StrokePoint(300, 100), layer.Snapshot(0, true)[0].Points[^1]);
        var bent = layer.Snapshot(10, true)[0].Points[^1];
        // At frame 10 the far end reaches about (200,200), the same as keying that pose directly.
        Assert.InRange(bent.X, 190f, 210f);
        Assert.InRange(bent.Y, 190f, 210f);
    }

    /// <summary>
    /// Every point of every layer at a frame, mapped through the layer's total transform. Layer
    /// motion is counted as well as stroke bends.
    /// </summary>
    static List<Vector2> Placed(AnimationProject project, float frame) =>
        project.Layers.SelectMany(layer => layer.Snapshot(frame, true)
            .SelectMany(s => s.Points.ToArray())
            .Select(p => Vector2.Transform(new Vector2(p.X, p.Y), layer.TotalTransformAt(frame)))).ToList();

    [Theory]
    [InlineData("face", 10)]
    [InlineData("head", HeadTurnSample.TurnStart + HeadTurnSample.TurnFrames / 2)]
    [InlineData("smooth", SmoothTurnSample.TurnStart + SmoothTurnSample.TurnFrames / 2)]
    public void Sample_BuildsAndItsPadKeysMoveTheDrawing(string sample, int frame)
    {
        // Each face part is named by its enum name.
        Func<FacePart, string> name = part => part.ToString();
        var project = sample switch
        {
            "face" => FaceSample.Build(name),
            "head" => HeadTurnSample.Build(name),
            _ => SmoothTurnSample.Build(name),
        };

        Assert.NotEmpty(project.Pads);
        var still = Placed(project, 0);
        Assert.NotEmpty(still);
        // Keys on the pads change where the drawing lands between frame 0 and the chosen frame.
        Assert.NotEqual(still, Placed(project, frame));
    }

    // The sample's head is round all the way: at about two o'clock, just inside its line, it is skin.
    [Fact]
    public void FaceSample_TheHeadHasNoCutAtTheUpperRight()
    {
        var project = FaceSample.Build(part => part.ToString());
        // Renders frame 0 at full canvas size; using disposes the rendered frame.
        using var frame = FrameExporter.Render(project, 0, project.Canvas.Width, project.Canvas.Height);
        // With y growing downward, −π/8 points above the right-hand horizontal. A reach of 96% of
        // the radius keeps the sample point just inside the head's line.
        float angle = -MathF.PI / 8, reach = FaceSample.Radius * 0.96f;
        var pixel = frame.GetPixel((int)(project.Canvas.Width / 2f + reach * MathF.Cos(angle)),
            (int)(project.Canvas.Height / 2f + reach * MathF.Sin(angle)));
        // Per the test's comment, the expected colour at this point is the head's skin.
        Assert.Equal(0xFFFFDDB8u, (uint)pixel);
    }
}
