/*
 * Tests the raster brush, eraser, fill and shading, and the bone rig that the canvas uses, with no
 * view model. Each raster test opens a RasterEdit on a RasterCel with a 64×64 size and strokes,
 * fills or erases through it. Only Commit writes into the cel, and it returns false when there was
 * nothing to write. The rig test builds two chained bones over a straight stroke and reads the
 * pose and the posed bones back.
 */
using System.Numerics;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Raster;

namespace AppAnimation2d.Tests;

// Jobs: what the canvas's raster brush and bucket (RasterEdit) and its rig drags (DeformRig.ExtractPose) lean on.
public class CanvasCoreTests
{
    /// <summary>
    /// Alpha sits in the top byte, as the &gt;&gt; 24 check in the eraser test reads it, so this is
    /// opaque red.
    /// </summary>
    private const uint Red = 0xFFFF0000;

    [Fact]
    public void RasterStroke_PaintsAlongItsPath_AndCommitSaysSo()
    {
        var cel = new RasterCel();
        var edit = new RasterEdit(cel, 64, 64);
        // A 6 px brush from (10,10) to (50,10): (30,10) lies mid-path, and (30,30) is 20 px away,
        // outside the brush.
        edit.BeginStroke(new RasterBrush(Red, 6, Pressure: false), 10, 10, 1);
        edit.StrokeTo(50, 10, 1);
        edit.EndStroke();

        Assert.Equal(0u, cel.PixelAt(30, 10));   // nothing shows before the commit
        Assert.True(edit.Commit());
        Assert.Equal(Red, cel.PixelAt(30, 10));
        Assert.Equal(0u, cel.PixelAt(30, 30));
    }

    [Fact]
    public void RasterEdit_CommitWithoutPixelsIsFalse()
    {
        var cel = new RasterCel();
        // With no stroke or fill, Commit returns false and the cel stays empty.
        Assert.False(new RasterEdit(cel, 64, 64).Commit());
        Assert.False(cel.HasPixels);
    }

    [Fact]
    public void RasterEraser_ClearsWhatItPasses()
    {
        var cel = new RasterCel();
        var paint = new RasterEdit(cel, 64, 64);
        // A fill on the empty cel floods all 64×64 pixels red.
        paint.Fill(0, 0, Red, 0.1f);
        Assert.True(paint.Commit());

        var erase = new RasterEdit(cel, 64, 64);
        // An 8 px hard eraser runs down x = 32, clearing alpha at (32,30) while (5,30) stays red.
        erase.BeginStroke(new RasterBrush(Red, 8, Hardness: 1, Erase: true), 32, 5, 1);
        erase.StrokeTo(32, 60, 1);
        erase.EndStroke();
        Assert.True(erase.Commit());

        Assert.Equal(0u, cel.PixelAt(32, 30) >> 24);
        Assert.Equal(Red, cel.PixelAt(5, 30));
    }

    [Fact]
    public void RasterFill_StopsAtALineOfAnotherColour()
    {
        var cel = new RasterCel();
        var wall = new RasterEdit(cel, 64, 64);
        // The black wall runs from y = -4 to 70, past both edges of the 64 px cel, so the fill
        // cannot get round its ends.
        wall.BeginStroke(new RasterBrush(0xFF000000, 4, Hardness: 1, Pressure: false), 32, -4, 1);
        wall.StrokeTo(32, 70, 1);
        wall.EndStroke();
        wall.Commit();

        var fill = new RasterEdit(cel, 64, 64);
        fill.Fill(5, 30, Red, 0.1f);
        Assert.True(fill.Commit());

        Assert.Equal(Red, cel.PixelAt(5, 5));
        Assert.Equal(0u, cel.PixelAt(60, 30));
    }

    [Fact]
    public void RasterShade_OnAnEmptySpotIsMissed()
    {
        var edit = new RasterEdit(new RasterCel(), 64, 64);
        // A light-shading stroke on an empty cel has nothing to shade, so it is flagged as missed
        // at once and commits nothing.
        edit.BeginStroke(new RasterBrush(Red, 6), 10, 10, 1, new RasterShade(ShadeMode.Light, false, 0.1f));
        Assert.True(edit.ShadeMissed);
        edit.StrokeTo(40, 10, 1);
        edit.EndStroke();
        Assert.False(edit.Commit());
    }

    [Fact]
    public void BonesPose_ExtractedBackFromTheRig_IsThePoseItWasGiven()
    {
        var line = new Stroke(0xFF000000, 4, false);
        for (var i = 0; i <= 10; i++) line.Add(new StrokePoint(100 + 20 * i, 100));
        line.Seal();
        // Two bones, 100→200 and 200→300 along y = 100, the second chained to the first.
        var data = RigData.NewBones().WithBone(new(100, 100), new(200, 100), 5)!
            .WithBone(new(200, 100), new(300, 100), 5)!;
        // Both bones keep their length (a pose only turns them): the first turns down, the second back across.
        var pose = new RigPose([default, new(-100, 100), default, new(100, -100)]);

        var rig = new DeformRig([line], data, pose);
        var back = rig.ExtractPose().Values.ToArray();

        Assert.Equal(4, back.Length);
        for (var i = 0; i < 4; i++)
        {
            Assert.InRange(Vector2.Distance(back[i], pose.Values[i]), 0f, 0.01f);
        }
        var posed = rig.ExtractStructure()!.Bones.ToArray();
        // Pose value 1 moves the first tip by (-100, 100), from (200,100) to (100,200).
        Assert.InRange(Vector2.Distance(posed[0].Tip, new Vector2(100, 200)), 0f, 0.01f);
        Assert.Equal(0, posed[1].Parent);
    }
}
