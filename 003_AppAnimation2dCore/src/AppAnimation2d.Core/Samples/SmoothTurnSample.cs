using System;
using System.Numerics;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core.Samples;

/// <summary>
/// A head that turns smoothly through eight views.
///
/// Every part of the head is drawn once for each view of a turn pad, and the project plays
/// 192 frames at 24 fps: the head turns to the right and later turns back.
///
/// Each feature is plotted on the head's surface at the view's angle. A feature turned too far away
/// has no drawing in that view, and an ear sits in front of the head only while it faces the viewer.
/// </summary>
public static class SmoothTurnSample
{
    /// <summary>
    /// This is 8 seconds at Fps.
    /// </summary>
    public const int FrameCount = 192;
    public const int Fps = 24;
    /// <summary>
    /// The views are 45° apart round a whole turn.
    /// </summary>
    public const int Views = 8;
    public const float Radius = 240;
    /// <summary>Where the turn to the right starts, how long a turn runs, and where the turn back starts.</summary>
    public const int TurnStart = 12;
    public const int TurnFrames = 72;
    public const int BackStart = 108;

    const uint Ink = 0xFF2A2A2A;
    const uint Skin = 0xFFFFDDB8;
    const uint White = 0xFFFFFFFF;
    const uint HairColor = 0xFF5A3A22;
    const uint LipColor = 0xFFC0504D;

    /// <summary>The width of every outline.</summary>
    const float LineSize = 6;

    /// <summary>
    /// How far round is still the front of the head: an ear facing the viewer more than this is
    /// drawn in front of the head.
    /// </summary>
    const float EarFront = 0.25f;

    /// <summary>Plotting densities.</summary>
    const int HeadPoints = 72;
    const int HairPoints = 24;
    const int LipPoints = 7;

    const float EyeAngle = 0.38397247f; // 22 degrees

    const float FaceWidth = 0.6f;

    /// <summary>Builds the project. The shapes stand alone; <see cref="Build"/> returns the whole.</summary>
    public static AnimationProject Build(System.Func<FacePart, string> nameOf)
        => Build(nameOf, out _);

    /// <param name="nameOf">The project's names, which are the head's clips, in display form.</param>
    public static AnimationProject Build(System.Func<FacePart, string> nameOf, out Rig rig)
    {
        // Names asked of the project carry the project's name in front.
        var project = new AnimationProject(n => $"{nameOf(FacePart.SmoothProject)} {n}")
        {
            Name = nameOf(FacePart.SmoothProject),
            OutputFps = Fps,
            AuthorFps = Fps,
        };
        project.SetFrameCount(FrameCount);

        var centre = new Vector2(project.Canvas.Width / 2f, project.Canvas.Height / 2f);
        var head = project.Graph.Add(NodeKind.Peg, nameOf(FacePart.Face), 0);
        project.SetControllerPivot(head, centre);

        // The neck takes the project's first layer and holds one drawing for the whole clip.
        var neck = Piece(project, nameOf(FacePart.Neck), head, project.Layers[0]);
        neck.Cel(0).Add(NeckShape(centre));
        neck.Hold(0, FrameCount - 1);

        var turn = project.AddPad(nameOf(FacePart.Turn), PadKind.Turn, Views);

        // The ears, the head, its features and the hair, each drawn once per view of the turn.
        var leftEar = Drawn(project, turn.Id, Piece(project, nameOf(FacePart.LeftEar), head, project.AddLayer()), v => EarShape(centre, v, -MathF.PI / 2));
        var rightEar = Drawn(project, turn.Id, Piece(project, nameOf(FacePart.RightEar), head, project.AddLayer()), v => EarShape(centre, v, MathF.PI / 2));
        var faceHead = Drawn(project, turn.Id, Piece(project, nameOf(FacePart.Head), head, project.AddLayer()), v => HeadShape(centre, v));
        var leftEye = Drawn(project, turn.Id, Piece(project, nameOf(FacePart.LeftEye), head, project.AddLayer()), v => EyeShape(centre, v, -EyeAngle));
        var rightEye = Drawn(project, turn.Id, Piece(project, nameOf(FacePart.RightEye), head, project.AddLayer()), v => EyeShape(centre, v, EyeAngle));
        var nose = Drawn(project, turn.Id, Piece(project, nameOf(FacePart.Nose), head, project.AddLayer()), v => NoseShape(centre, v));
        var mouth = Drawn(project, turn.Id, Piece(project, nameOf(FacePart.Mouth), head, project.AddLayer()), v => MouthShape(centre, v));
        var hair = Drawn(project, turn.Id, Piece(project, nameOf(FacePart.Hair), head, project.AddLayer()), v => HairShape(centre, v));

        project.SmoothTurn(turn.Id);

        // Each ear goes in front of the head in the views where it faces the viewer.
        for (int view = 0; view < Views; view++)
        {
            EarDepth(project, turn.Id, view, leftEar, faceHead, -MathF.PI / 2);
            EarDepth(project, turn.Id, view, rightEar, faceHead, MathF.PI / 2);
        }

        // Turn to the right, then back.
        project.TurnAround(turn.Id, TurnStart, TurnFrames, forward: true);
        project.TurnAround(turn.Id, BackStart, TurnFrames, forward: false);

        rig = new Rig(neck, leftEar, rightEar, faceHead, leftEye, rightEye, nose, mouth, hair, turn);
        // Building leaves nothing to undo.
        project.History.Clear();
        return project;
    }

    /// <summary>A piece: a named layer hanging from the head.</summary>
    static Layer Piece(AnimationProject project, string name, NodeId head, Layer layer)
    {
        layer.Name = name;
        project.Graph.TryConnect(head, 0, layer.Node, 0);
        return layer;
    }

    /// <summary>A piece that is drawn: it holds one drawing for each view of the turn.</summary>
    static Layer Drawn(AnimationProject project, int pad, Layer layer, System.Func<int, Stroke[]> draw)
    {
        project.AddPadDrawingTarget(pad, layer.Node);
        layer.Cel(0).AddRange(draw(0));
        // Drawing 0 holds from frame 0 to FrameCount - Views (0 to 184), and views 1 to 7 take the
        // last seven frames (185 to 191). Each view v sits at frame 184 + v.
        layer.Hold(0, FrameCount - Views);

        int next = 0;
        for (int view = 1; view < Views; view++)
        {
            var strokes = draw(view);
            if (strokes is null)
            {
                // A view the part is not in: the cell is made fully transparent.
                project.SetPadCellOpacity(pad, view, layer.Node, 0f);
                continue;
            }
            layer.Cel(FrameCount - Views + view).AddRange(strokes);
            // Drawing numbers count only the views that have strokes, so they run without gaps.
            // The left eye, for one, is drawn only in views 0, 1, 2 and 7, so view 7 gets drawing
            // 3.
            project.SetPadCellDrawing(pad, view, layer.Node, ++next);
        }
        // View 0: the drawing the cell already holds.
        project.SetPadCellDrawing(pad, 0, layer.Node, 0);
        return layer;
    }

    /// <summary>
    /// The depth of an ear at one view: an ear facing the viewer is lifted just above the head, any
    /// other ear stays where it is.
    /// </summary>
    static void EarDepth(AnimationProject project, int pad, int view, Layer ear, Layer head, float phi)
    {
        // The ear is lifted half a layer above the head. With the head at index 3 and the ear at
        // 1, the depth is 2.5. The left ear faces the viewer more than EarFront in views 1 to 3
        // (cosines 0.71, 1, 0.71), and the right ear in views 5 to 7.
        float depth = Facing(phi, view) > EarFront
            ? IndexOf(project, head) + 0.5f - IndexOf(project, ear)
            : 0;
        project.SetPadCellDepth(pad, view, ear.Node, depth);
    }

    static int IndexOf(AnimationProject project, Layer layer)
    {
        for (int i = 0; i < project.Layers.Count; i++)
            if (ReferenceEquals(project.Layers[i], layer)) return i;
        return 0;
    }

    /// <summary>The head's turn at a view; the views share one whole circle.</summary>
    static float Angle(int view) => view * MathF.Tau / Views;

    /// <summary>How much a point at <c>phi</c> faces the viewer: 1 straight at it, -1 straight away.</summary>
    static float Facing(float phi, int view) => MathF.Cos(phi + Angle(view));

    /// <summary>How far across the view a line runs, signed by which way round it lies.</summary>
    static float Across(float phi, int view, float rho) => rho * MathF.Sin(phi + Angle(view));

    static float Bell(float y, float center, float width)
        => MathF.Exp(-(y - center) * (y - center) / (width * width));

    /// <summary>Relief of the face down the head, fading away from the front.</summary>
    static float Relief(float longitude, float y)
    {
        // This is a Gaussian in longitude with width 0.6 rad: at 0.6 rad from the front, the
        // relief is down to about 37%.
        float away = MathF.Exp(-longitude * longitude / 0.36f);
        float bumps = 0.16f * Bell(y, 0.12f, 0.1f) + 0.03f * Bell(y, 0.38f, 0.04f) - 0.035f * Bell(y, 0.45f, 0.03f)
                    + 0.03f * Bell(y, 0.52f, 0.04f) + 0.05f * Bell(y, 0.72f, 0.12f);
        return away * bumps;
    }

    /// <summary>The head's radius, narrowing below the middle.</summary>
    static float BaseRadius(float y) => Radius * (1f - 0.05f * MathF.Max(0, y));

    static Vector2 Surface(Vector2 c, int view, float longitude, float y)
    {
        float radius = BaseRadius(y) + Radius * Relief(longitude, y);
        // This is the half width of the slice at height y. It is clamped at 0 so that heights past
        // the radius give zero width instead of NaN.
        float half = MathF.Sqrt(MathF.Max(0, radius * radius - y * y * Radius * Radius));
        return new Vector2(c.X + half * MathF.Sin(longitude + Angle(view)), c.Y + y * Radius);
    }

    static Stroke NeckShape(Vector2 c)
    {
        var stroke = Closed(Skin);
        stroke.Add(new StrokePoint(c.X - 72, c.Y + 180, 1, false));
        stroke.Add(new StrokePoint(c.X + 72, c.Y + 180, 1, false));
        stroke.Add(new StrokePoint(c.X + 72, c.Y + 348, 1, false));
        stroke.Add(new StrokePoint(c.X - 72, c.Y + 348, 1, false));
        stroke.Seal();
        return stroke;
    }

    static Stroke[] HeadShape(Vector2 c, int view)
    {
        var stroke = Closed(Skin);
        var (sin, cos) = MathF.SinCos(Angle(view));
        for (int i = 0; i < HeadPoints; i++)
        {
            var (sinBeta, cosBeta) = MathF.SinCos(i * MathF.Tau / HeadPoints);
            // This is the longitude of the surface point seen at this spot on the outline. In view
            // 0 both sides sit at ±π/2, where the relief is about 0.001. In view 2 the right side
            // is longitude 0, so the face's profile shows there.
            float longitude = MathF.Atan2(cosBeta * cos, cosBeta * sin);
            float radius = BaseRadius(sinBeta) + Radius * Relief(longitude, sinBeta);
            stroke.Add(new StrokePoint(c.X + radius * cosBeta, c.Y + radius * sinBeta, 1, true));
        }
        stroke.Seal();
        return new[] { stroke };
    }

    /// <summary>How high the hairline sits at an angle round the head.</summary>
    static float Hairline(float phi)
        => Radius * (-0.0125f + 0.525f * MathF.Cos(phi) - 0.0625f * MathF.Cos(2 * phi));

    static Stroke[] HairShape(Vector2 c, int view)
    {
        var stroke = Closed(HairColor);
        var end = new Vector2[2];
        for (int i = 0; i <= HairPoints; i++)
        {
            float rho = -MathF.PI / 2 + i * MathF.PI / HairPoints;
            // Here phi is the inverse of Across: rho is the angle on screen, from -90° to 90°, and
            // phi is the longitude round the head that lies there.
            float phi = rho - Angle(view);
            float border = Hairline(phi);
            float radius = MathF.Sqrt(MathF.Max(0, Radius * Radius - border * border));
            // The fringe scallops repeat every 6 points, so there are 4 across the 24. They dip up
            // to 12 only where cos(phi) is positive, on the side facing the viewer.
            var point = new Vector2(c.X + radius * MathF.Sin(rho), c.Y - border + 12f * MathF.Max(0, MathF.Cos(phi)) * MathF.Abs(MathF.Sin(i * MathF.PI * 4 / HairPoints)));
            stroke.Add(new StrokePoint(point.X, point.Y, 1, false));
            if (i == 0) end[0] = point;
            if (i == HairPoints) end[1] = point;
        }
        float from = MathF.Atan2(end[1].Y - c.Y, end[1].X - c.X);
        float to = MathF.Atan2(end[0].Y - c.Y, end[0].X - c.X);
        // If the left end lies below the centre, its angle is positive. Taking off a whole turn
        // makes the closing arc run over the top of the head and not under the chin. In view 2 the
        // left end's hairline is -144, which gives an angle of about 2.6, taken down to about
        // -3.7.
        if (to > 0) to -= MathF.Tau;
        for (int i = 1; i < HairPoints; i++)
        {
            // The points from 1 to HairPoints - 1 only, since both ends are already in the stroke.
            float angle = from + (to - from) * i / HairPoints;
            stroke.Add(new StrokePoint(c.X + Radius * 1.05f * MathF.Cos(angle), c.Y + Radius * 1.05f * MathF.Sin(angle), 1, true));
        }
        stroke.Seal();
        return new[] { stroke };
    }

    /// <summary>
    /// One eye: white with a black pupil. The eye narrows as it turns away and the pupil shifts to the
    /// side it turns to; turned too far away, the eye is not drawn at all.
    /// </summary>
    static Stroke[] EyeShape(Vector2 c, int view, float phi)
    {
        float facing = Facing(phi, view);
        // Below 0.2 the view has no eye. The left eye (-22°) is skipped in views 3 to 6.
        if (facing < 0.2f) return null;
        // Since drawn eyes face at least 0.2, the 0.3 floor only widens eyes facing between 0.2
        // and 0.3.
        float depth = MathF.Max(0.3f, facing);
        var centre = new Vector2(c.X + Across(phi, view, 0.68f * Radius), c.Y - 0.1f * Radius);
        var pupil = centre + new Vector2(0.03f * Radius * MathF.Sin(phi + Angle(view)), 0.01f * Radius);
        return new[] { Ellipse(centre, 0.14f * Radius * depth, 0.19f * Radius, White), Ellipse(pupil, 0.06f * Radius * depth, 0.065f * Radius, Ink, false) };
    }

    /// <summary>The nose: a single line down the face, not drawn from behind.</summary>
    static Stroke[] NoseShape(Vector2 c, int view)
    {
        // This drops views 3, 4 and 5 (cosine -0.71 or -1). Views 2 and 6, with a cosine near 0,
        // keep the nose.
        if (MathF.Cos(Angle(view)) < -0.25f) return null;
        var stroke = Open(Ink);
        foreach (float y in new[] { -0.04f, 0.02f, 0.08f, 0.13f, 0.18f, 0.21f })
        {
            var point = Surface(c, view, 0, y);
            stroke.Add(new StrokePoint(point.X, point.Y, 1, true));
        }
        var tip = Surface(c, view, -0.3f, 0.2f);
        stroke.Add(new StrokePoint(tip.X, tip.Y, 1, true));
        stroke.Seal();
        return new[] { stroke };
    }

    /// <summary>The mouth: the lips and the line between them, not drawn from behind.</summary>
    static Stroke[] MouthShape(Vector2 c, int view)
    {
        // -0.05 and not 0, so that views 2 and 6 are kept: their cosine comes out as a tiny value
        // that may fall either side of zero.
        if (MathF.Cos(Angle(view)) < -0.05f) return null;

        var upper = Closed(LipColor);
        for (int i = 0; i < LipPoints; i++)
            upper.Add(Lip(c, view, i, 0.39f, 0.03f));
        for (int i = LipPoints - 1; i >= 0; i--)
            upper.Add(Lip(c, view, i, 0.40f, 0.11f));
        upper.Seal();

        // The line of the mouth: open and outlined.
        var inside = Open(Ink);
        for (int i = 0; i < LipPoints; i++)
            inside.Add(Lip(c, view, i, 0.40f, 0.05f));
        inside.Seal();
        return new[] { upper, inside };
    }

    static StrokePoint Lip(Vector2 c, int view, int i, float y, float bulge)
    {
        float across = (float)i / (LipPoints - 1) * 2 - 1;
        // The bulge is full at the middle point (i = 3, across 0) and zero at the corners (i = 0
        // or 6, longitude ±0.35).
        var point = Surface(c, view, across * 0.35f, y + bulge * (1 - across * across));
        return new StrokePoint(point.X, point.Y, 1, true);
    }

    /// <summary>One ear at the side of the head, narrowing as it turns away from the viewer.</summary>
    static Stroke[] EarShape(Vector2 c, int view, float phi)
    {
        float facing = Facing(phi, view);
        var centre = new Vector2(c.X + Across(phi, view, 0.98f * Radius), c.Y + 0.08f * Radius);
        // The width runs from 0.12R (28.8) when facing straight at the viewer down to 35% of that
        // (about 10) when facing sideways or away.
        return new[] { Ellipse(centre, 0.12f * Radius * (0.35f + 0.65f * MathF.Max(0, facing)), 0.2f * Radius, Skin) };
    }

    static Stroke Closed(uint fill) => new(Ink, LineSize, false, true, fill, true, 0, 0, true, default(StrokeStyle), default(ArtLayer), default(StrokeShade));
    static Stroke Open(uint color) => new(color, LineSize, false, false, 0, true, 0, 0, false, default(StrokeStyle), default(ArtLayer), default(StrokeShade));

    static Stroke Ellipse(Vector2 center, float rx, float ry, uint fill, bool outline = true)
    {
        var stroke = new Stroke(Ink, LineSize, false, true, fill, outline, 0, 0, true, default(StrokeStyle), default(ArtLayer), default(StrokeShade));
        foreach (var point in ShapeFactory.Ellipse(new Box(center.X - rx, center.Y - ry, center.X + rx, center.Y + ry)))
            stroke.Add(point);
        stroke.Seal();
        return stroke;
    }

    /// <summary>The layers and the turn pad of the built project.</summary>
    public sealed record Rig(Layer Neck, Layer LeftEar, Layer RightEar, Layer Head, Layer LeftEye, Layer RightEye, Layer Nose, Layer Mouth, Layer Hair, AppAnimation2d.Core.Puppeteer.PosePad Turn);
}
