/*
 * Seeds a project with the starting artwork for one tour pass. Apply sends the Depth seed to
 * TourDepth. For every other seed except None it adds a color card (skipped for Reference) and
 * draws that seed's strokes into the layer's first cel. It then adds a pupil layer for Eye,
 * extends some layers across the timeline and clears the history. Every shape is given as
 * fractions of the canvas and scaled by its width and height, so the public guides line up with
 * the drawn art at any canvas size.
 */
using System;

namespace AppAnimation2d.Core.Tour;

/// <summary>Shapes the passes start from.</summary>
public static class TourSeeds
{
    /// <summary>
    /// FlowerHex is FlowerColor without its leading alpha byte. WideSize is the stroke width for
    /// the Arm, Tail and Limb lines.
    /// </summary>
    public const uint FlowerColor = 0xFFE63946;
    public const string FlowerHex = "#E63946";
    public const float WideSize = 14;
    public const double EraserSize = 60;

    /// <summary>
    /// Guides are in canvas fractions. Stain reads StainBox to place its scribble. ZoneLeft and
    /// ZoneRight fall at the centers of the two Zones rectangles, and CrookedStart is the middle
    /// point of the Crooked line.
    /// </summary>
    public static readonly TourGuide StainBox = TourGuide.Box(0.62f, 0.38f, 0.78f, 0.62f);
    public static readonly TourGuide CrookedStart = TourGuide.Point(0.5f, 0.3f);
    public static readonly TourGuide TipBox = TourGuide.Box(0.56f, 0.42f, 0.85f, 0.58f);
    public static readonly TourGuide ZoneLeft = TourGuide.Point(0.3f, 0.5f);
    public static readonly TourGuide ZoneRight = TourGuide.Point(0.7f, 0.5f);
    public static readonly TourGuide FlowerSpot = TourGuide.Point(0.5f, 0.5f);

    private const uint Ink = 0xFF111111;
    private const uint AppleColor = 0xFF34A853;
    private const uint BallColor = 0xFF3D9BFF;
    private const uint ShadeColor = 0xFFFFC857;
    private const uint EyeColor = 0xFF9CD3FF;
    private const int ScribbleRows = 4;
    private const int ScribbleSteps = 12;
    private const int AppleSteps = 28;
    private const int TailSteps = 24;
    /// <summary>
    /// Cel index that receives the TwoShapes star, while cel 0 holds the ellipse paired with it.
    /// </summary>
    public const int Morphed = 11;

    public static void Apply(TourSeed seed, AnimationProject project, Layer layer, string backgroundName)
    {
        if (seed == TourSeed.None)
        {
            return;
        }
        if (seed == TourSeed.Depth)
        {
            TourDepth.Prepare(project, layer, backgroundName);
            project.History.Clear();
            return;
        }
        if (seed != TourSeed.Reference)
        {
            // Reference gets no color card. Every other seed that reaches here gets one named
            // backgroundName whose color has all bits set.
            project.AddColorCard(backgroundName, uint.MaxValue);
        }
        var width = project.Canvas.Width;
        var height = project.Canvas.Height;
        Draw(seed, layer, width, height);
        if (seed == TourSeed.Eye)
        {
            AddPupil(project, width, height);
        }
        Exposed(seed, project, layer);
        // Clearing last makes the seeded cards, strokes and layers the starting point of the undo
        // history.
        project.History.Clear();
    }

    /// <summary>
    /// Seeds with no case here, such as Clean, Face, Sound and Reference, draw nothing. All seeds
    /// draw on cel 0 except the TwoShapes star.
    /// </summary>
    private static void Draw(TourSeed seed, Layer layer, float w, float h)
    {
        var cel = layer.Cel(0);
        switch (seed)
        {
            case TourSeed.None:
                return;
            case TourSeed.Stain:
                Stain(cel, w, h);
                return;
            case TourSeed.Zones:
                Add(cel, Rect(0.15f, 0.25f, 0.45f, 0.75f, w, h), Ink, 6, true, false, ArtLayer.Line);
                Add(cel, Rect(0.55f, 0.25f, 0.85f, 0.75f, w, h), Ink, 6, true, false, ArtLayer.Line);
                return;
            case TourSeed.Flower:
                // On a 1920 by 1080 canvas this ellipse spans 768 to 1152 across and 345.6 to
                // 734.4 down, so the unequal fractional radii give a near circle there.
                Add(cel, Round(0.5f, 0.5f, 0.1f, 0.18f, w, h), FlowerColor, 6, true, true, ArtLayer.Line);
                return;
            case TourSeed.Apple:
                Add(cel, Apple(w, h), AppleColor, 6, true, true, ArtLayer.Line);
                return;
            case TourSeed.Crooked:
                Add(cel, Line(w, h, (0.25f, 0.6f), (0.5f, 0.3f), (0.75f, 0.6f)), Ink, 6, false, false, ArtLayer.Line);
                return;
            case TourSeed.Thin:
            case TourSeed.Cross:
                Add(cel, Line(w, h, (0.2f, 0.5f), (0.8f, 0.5f)), Ink, 6, false, false, ArtLayer.Line);
                if (seed == TourSeed.Cross)
                {
                    Add(cel, Line(w, h, (0.5f, 0.2f), (0.5f, 0.8f)), Ink, 6, false, false, ArtLayer.Line);
                }
                return;
            case TourSeed.Ball:
                Add(cel, Round(0.2f, 0.5f, 0.07f, 0.125f, w, h), BallColor, 6, true, true, ArtLayer.Line);
                return;
            case TourSeed.TwoShapes:
                Add(cel, Round(0.5f, 0.5f, 0.1f, 0.18f, w, h), BallColor, 6, true, false, ArtLayer.Line);
                Add(layer.Cel(Morphed), ShapeFactory.Star(0.5f * w, 0.5f * h, 0.16f * h, 5, 0, 0.45f), BallColor, 6, true, false, ArtLayer.Line);
                return;
            case TourSeed.Arm:
                // Arm uses a two-point line. Tail and Limb use Many to lay 24 evenly spaced points
                // along a straight line.
                Add(cel, Line(w, h, (0.35f, 0.4f), (0.65f, 0.6f)), Ink, WideSize, false, false, ArtLayer.Line);
                return;
            case TourSeed.Tail:
                Add(cel, Many(0.25f, 0.75f, 0.5f, w, h), Ink, WideSize, false, false, ArtLayer.Line);
                return;
            case TourSeed.Limb:
                Add(cel, Many(0.3f, 0.7f, 0.5f, w, h), Ink, WideSize, false, false, ArtLayer.Line);
                return;
            case TourSeed.Shade:
                // Shade is the only seed drawn onto ArtLayer.Color.
                Add(cel, Round(0.5f, 0.5f, 0.14f, 0.25f, w, h), ShadeColor, 6, true, true, ArtLayer.Color);
                return;
            case TourSeed.Pendulum:
                Add(cel, Column(0.5f, 0.08f, 0.8f, w, h), Ink, 6, false, false, ArtLayer.Line);
                Add(cel, Round(0.5f, 0.8f, 0.045f, 0.08f, w, h), FlowerColor, 6, true, true, ArtLayer.Line);
                return;
            case TourSeed.Eye:
                Add(cel, Round(0.5f, 0.5f, 0.16f, 0.2f, w, h), EyeColor, 6, true, true, ArtLayer.Line);
                return;
        }
    }

    /// <summary>
    /// The pupil goes on its own new layer, centered on the eye and smaller than the eye's 0.16 by
    /// 0.2 radii.
    /// </summary>
    private static void AddPupil(AnimationProject project, float w, float h)
    {
        var pupil = project.AddLayer("-");
        Add(pupil.Cel(0), Round(0.5f, 0.5f, 0.07f, 0.125f, w, h), Ink, 6, true, true, ArtLayer.Line);
        pupil.ExtendTo(project.FrameCount - 1, project.FrameCount);
    }

    /// <summary>
    /// Only the listed seeds get their layer extended. The Eye pupil layer is extended in AddPupil
    /// instead.
    /// </summary>
    private static void Exposed(TourSeed seed, AnimationProject project, Layer layer)
    {
        if (seed is TourSeed.Face or TourSeed.Limb
            or TourSeed.Sound or TourSeed.Pendulum or TourSeed.Shade
            || seed is TourSeed.Apple or TourSeed.Cross)
        {
            layer.ExtendTo(project.FrameCount - 1, project.FrameCount);
        }
    }

    private static void Stain(DrawingDocument cel, float w, float h)
    {
        Add(cel, Round(0.25f, 0.5f, 0.08f, 0.14f, w, h), Ink, 6, true, false, ArtLayer.Line);
        var box = StainBox;
        for (var row = 0; row < ScribbleRows; row++)
        {
            // Each row sits in the middle of its quarter band. For Y1 0.38 and Y2 0.62 the rows
            // land at 0.41, 0.47, 0.53 and 0.59.
            var y = box.Y1 + (box.Y2 - box.Y1) * (row + 0.5f) / ScribbleRows;
            var points = new StrokePoint[ScribbleSteps];
            for (var step = 0; step < ScribbleSteps; step++)
            {
                // Dividing by ScribbleSteps - 1 puts the first and last points exactly on X1 and
                // X2.
                var x = box.X1 + (box.X2 - box.X1) * step / (ScribbleSteps - 1);
                points[step] = new StrokePoint(x * w, y * h, 1, false, null);
            }
            Add(cel, points, Ink, 6, false, false, ArtLayer.Line);
        }
    }

    private static StrokePoint[] Apple(float w, float h)
    {
        var points = new StrokePoint[AppleSteps];
        for (var step = 0; step < AppleSteps; step++)
        {
            // 28 equal angle steps. The last point stops one step short of a full turn, and the
            // stroke's closed flag joins it back to the first.
            var t = step * (float)(Math.PI * 2 / AppleSteps);
            // dip is zero where sin is non-negative and reaches 1 at step 21 (t = 3π/2). There the
            // x radius shrinks from 0.075 to 0.035 at y 0.30, pinching the half above 0.45.
            var dip = MathF.Max(0, -MathF.Sin(t));
            var x = 0.25f + (0.075f - 0.04f * dip) * MathF.Cos(t);
            var y = 0.45f + 0.15f * MathF.Sin(t);
            points[step] = new StrokePoint(x * w, y * h, 1, false, null);
        }
        return points;
    }

    private static StrokePoint[] Many(float x1, float x2, float y, float w, float h)
    {
        var points = new StrokePoint[TailSteps];
        for (var step = 0; step < TailSteps; step++)
        {
            // Same end-inclusive spacing as the scribble: for Tail, 0.25 to 0.75 over 23 gaps puts
            // points about 0.0217 apart.
            points[step] = new StrokePoint((x1 + (x2 - x1) * step / (TailSteps - 1)) * w, y * h, 1, false, null);
        }
        return points;
    }

    private static StrokePoint[] Column(float x, float y1, float y2, float w, float h)
    {
        var points = new StrokePoint[TailSteps];
        for (var step = 0; step < TailSteps; step++)
        {
            points[step] = new StrokePoint(x * w, (y1 + (y2 - y1) * step / (TailSteps - 1)) * h, 1, false, null);
        }
        return points;
    }

    private static StrokePoint[] Round(float x, float y, float rx, float ry, float w, float h)
    {
        // Turns a fractional center and radii into the ellipse's pixel bounding box.
        return ShapeFactory.Ellipse(new Box((x - rx) * w, (y - ry) * h, (x + rx) * w, (y + ry) * h));
    }

    private static StrokePoint[] Rect(float x1, float y1, float x2, float y2, float w, float h)
    {
        return ShapeFactory.Rectangle(new Box(x1 * w, y1 * h, x2 * w, y2 * h));
    }

    private static StrokePoint[] Line(float w, float h, params (float X, float Y)[] points)
    {
        var result = new StrokePoint[points.Length];
        for (var index = 0; index < points.Length; index++)
        {
            result[index] = new StrokePoint(points[index].X * w, points[index].Y * h, 1, false, null);
        }
        return result;
    }

    private static void Add(
        DrawingDocument cel,
        StrokePoint[] points,
        uint color,
        float size = 6,
        bool closed = false,
        bool fill = false,
        ArtLayer art = ArtLayer.Line)
    {
        // Points are appended in order, and the stroke is sealed before it is stored in the cel.
        var stroke = new Stroke(color, size, false, fill, 0, true, 0, 0, closed, default, art, default);
        foreach (var point in points)
        {
            stroke.Add(point);
        }
        stroke.Seal();
        cel.Add(stroke);
    }
}
