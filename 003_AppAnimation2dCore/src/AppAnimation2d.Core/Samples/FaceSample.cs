using System.Numerics;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core.Samples;

/// <summary>A sample face rig built from the project's public calls: pieces drawn into
/// layers, a rig in the node network, gaze and blink pose pads, and sample keys on both.</summary>
public static class FaceSample
{
    public const int FrameCount = 72;
    public const int Fps = 24;

    public const float Radius = 240;
    const uint Ink = 0xFF2A2A2A;
    const uint Skin = 0xFFFFDDB8;
    const uint White = 0xFFFFFFFF;
    const uint NoseColor = 0xFFF0B48E;
    const float LineSize = 6;

    /// <summary>Gaze travel per grid cell, as a fraction of the head.</summary>
    const float HeadShift = 0.03f, EyeShift = 0.12f, PupilShift = 0.07f;
    const float NoseShift = 0.20f, MouthShift = 0.15f;
    /// <summary>Vertical gaze travel is scaled back by this ratio against horizontal travel.</summary>
    const float Lift = 0.6f;

    /// <summary>Eye height in the half-closed and closed blink cells.</summary>
    public const float BlinkHalf = 0.5f;
    public const float BlinkClosed = 0.08f;

    public static AnimationProject Build(Func<FacePart, string> nameOf) =>
        Build(nameOf, out _);

    public static AnimationProject Build(Func<FacePart, string> nameOf, out Rig rig)
    {
        // New items are named after the project, with n appended.
        var project = new AnimationProject(n => $"{nameOf(FacePart.Project)} {n}")
        {
            Name = nameOf(FacePart.Project), OutputFps = Fps, AuthorFps = Fps,
        };
        project.SetFrameCount(FrameCount);
        Vector2 centre = new(project.Canvas.Width / 2f, project.Canvas.Height / 2f);

        var face = project.Graph.Add(NodeKind.Peg, nameOf(FacePart.Face));
        // The head fills the project's first layer; every other piece gets a layer of its own.
        NodeId head = Piece(project, nameOf, FacePart.Head, face, project.Layers[0],
            Circle(centre, Radius, Radius, Skin), centre);

        var (leftEye, leftPupil) = Eye(project, nameOf, face, centre + new Vector2(-91.2f, -28.8f),
            FacePart.LeftEye, FacePart.LeftPupil);
        var (rightEye, rightPupil) = Eye(project, nameOf, face, centre + new Vector2(91.2f, -28.8f),
            FacePart.RightEye, FacePart.RightPupil);
        Vector2 nosePivot = centre + new Vector2(0, 43.2f);
        NodeId nose = Piece(project, nameOf, FacePart.Nose, face, project.AddLayer(),
            Circle(nosePivot, 21.6f, 16.8f, NoseColor), nosePivot);
        Vector2 mouthPivot = centre + new Vector2(0, 115.2f);
        NodeId mouth = Piece(project, nameOf, FacePart.Mouth, face, project.AddLayer(),
            Smile(mouthPivot, 72, 24), mouthPivot);

        // The face pivot is the canvas centre, the same point the head is drawn around.
        project.SetControllerPivot(face, centre);

        rig = new Rig(face, head, leftEye, leftPupil, rightEye, rightPupil, nose, mouth);
        AddPads(project, nameOf, rig);
        // Clearing after setup leaves the built project with an empty history.
        project.History.Clear();
        return project;
    }

    /// <summary>A white eye with a dark pupil parented to it, both centred on the same
    /// point, so the pupil follows the eye and can also move on its own.</summary>
    static (NodeId Eye, NodeId Pupil) Eye(
        AnimationProject project, Func<FacePart, string> nameOf, NodeId face, Vector2 at,
        FacePart eyePart, FacePart pupilPart)
    {
        NodeId eye = Piece(project, nameOf, eyePart, face, project.AddLayer(),
            Circle(at, 36f, 45.6f, White), at);
        NodeId pupil = Piece(project, nameOf, pupilPart, eye, project.AddLayer(),
            Circle(at, 15.6f, 15.6f, Ink), at);
        return (eye, pupil);
    }

    /// <summary>Fill a layer with one piece — a drawing held for every frame, placed by
    /// a node of its own — and return the node.</summary>
    static NodeId Piece(
        AnimationProject project, Func<FacePart, string> nameOf, FacePart part,
        NodeId parent, Layer layer, Stroke drawing, Vector2 pivot)
    {
        layer.Name = nameOf(part);
        layer.Cel(0).Add(drawing);
        // The one cel drawn at frame 0 is held through the last frame, so the piece shows for all
        // 72 frames.
        layer.Hold(0, FrameCount - 1);
        var node = project.Graph.Add(NodeKind.Peg, nameOf(part));
        // Chain parent → piece node → layer node, so moving the parent carries the piece and its
        // drawing.
        project.Graph.TryConnect(parent, 0, node, 0);
        project.Graph.TryConnect(node, 0, layer.Node, 0);
        project.SetControllerPivot(node, pivot);
        return node;
    }

    internal static Stroke Circle(Vector2 center, float rx, float ry, uint fill)
    {
        var stroke = new Stroke(Ink, LineSize, false, true, fill, closed: true);
        foreach (StrokePoint point in ShapeFactory.Ellipse(new Box(
            center.X - rx, center.Y - ry, center.X + rx, center.Y + ry)))
            stroke.Add(point);
        stroke.Seal();
        return stroke;
    }

    internal static Stroke Smile(Vector2 center, float halfWidth, float depth)
    {
        var stroke = new Stroke(Ink, LineSize, false, closed: false);
        for (int i = 0; i < 7; i++)
        {
            // x steps from −1 to 1 in thirds over the seven points, so the ends sit at centre.Y
            // and the middle point sits at centre.Y + depth.
            float x = i / 6f * 2 - 1;
            stroke.Add(new StrokePoint(center.X + x * halfWidth,
                center.Y + (1 - x * x) * depth, 1, true));
        }
        stroke.Seal();
        return stroke;
    }

    static void AddPads(AnimationProject project, Func<FacePart, string> nameOf, Rig rig)
    {
        PosePad gaze = project.AddPad(nameOf(FacePart.Gaze), PadKind.Gaze, 3, 3,
            rig.Head, rig.LeftEye, rig.LeftPupil, rig.RightEye, rig.RightPupil,
            rig.Nose, rig.Mouth);
        for (int c = 0; c < gaze.CellCount; c++) PoseGaze(project, gaze.Id, c, rig);

        PosePad blink = project.AddPad(nameOf(FacePart.Blink), PadKind.Blink, 3, 1,
            rig.LeftEye, rig.RightEye);
        foreach (NodeId eye in new[] { rig.LeftEye, rig.RightEye })
        {
            // Cell 0 leaves the eyes open; cell 1 half closes them and cell 2 closes them.
            project.SetPadCellController(blink.Id, 1, eye, new ControllerPose(0, 0, 0, 1, 0.5f));
            project.SetPadCellController(blink.Id, 2, eye, new ControllerPose(0, 0, 0, 1, BlinkClosed));
        }

        AddSampleKeys(project, gaze.Id, blink.Id);
    }

    /// <summary>Poses one gaze cell: every part shifts toward the look, with the deeper
    /// parts travelling further than the head.</summary>
    static void PoseGaze(AnimationProject project, int pad, int cell, Rig rig)
    {
        // Cells run row by row across the 3x3 pad, giving side and up in -1..1; for example, cell
        // 5 gives side 1, up 0, and cell 0 gives side -1, up -1.
        float side = cell % 3 - 1, up = cell / 3 - 1;
        // The head narrows as it turns sideways, and each eye narrows when the look
        // turns toward its own side.
        float near = 1 - 0.04f * MathF.Abs(side);
        Pose(rig.Head, Shift(side, up, HeadShift) with { ScaleX = near });
        // Only a look to the left (side −1) narrows the left eye, to 1 − 0.12 = 0.88; the right
        // eye mirrors this.
        Pose(rig.LeftEye, Shift(side, up, EyeShift) with { ScaleX = 1 - EyeShift * MathF.Max(0, -side) });
        Pose(rig.RightEye, Shift(side, up, EyeShift) with { ScaleX = 1 - EyeShift * MathF.Max(0, side) });
        Pose(rig.LeftPupil, Shift(side, up, PupilShift));
        Pose(rig.RightPupil, Shift(side, up, PupilShift));
        Pose(rig.Nose, Shift(side, up, NoseShift));
        // The mouth narrows with any sideways turn.
        Pose(rig.Mouth, Shift(side, up, MouthShift) with { ScaleX = 1 - BlinkClosed * MathF.Abs(side) });

        void Pose(NodeId node, ControllerPose pose) =>
            project.SetPadCellController(pad, cell, node, pose);
    }

    /// <summary>
    /// Pixel offset is grid step times fraction times Radius, with vertical travel scaled by Lift;
    /// for example, EyeShift at side 1 moves 0.12 × 240 = 28.8 px across, and at up 1 it moves 28.8
    /// × 0.6 = 17.28 px.
    /// </summary>
    static ControllerPose Shift(float dx, float dy, float amount) =>
        new(dx * amount * Radius, dy * amount * Radius * Lift, 0, 1, 1);

    static void AddSampleKeys(AnimationProject project, int gaze, int blink)
    {
        // The gaze keys start at (0.5, 0.5), visit the midpoint of each edge in turn, and come
        // back to it at frame 66.
        foreach ((int frame, float x, float y) in (ReadOnlySpan<(int Frame, float X, float Y)>)
                 [(0, .5f, .5f), (10, 0, .5f), (24, .5f, 0), (38, 1, .5f), (52, .5f, 1), (66, .5f, .5f)])
            project.SetPadKey(gaze, frame, new Vector2(x, y));

        // Each blink spans six frames, so these end at frames 22 and 50, inside the 72 frames.
        Blink(project, blink, 16);
        Blink(project, blink, 44);
    }

    /// <summary>Keys one blink from the given frame: open, closed two and three frames
    /// in, open again six frames in.</summary>
    static void Blink(AnimationProject project, int pad, int at)
    {
        project.SetPadKey(pad, at, Vector2.Zero);
        project.SetPadKey(pad, at + 2, Vector2.UnitX);
        project.SetPadKey(pad, at + 3, Vector2.UnitX);
        project.SetPadKey(pad, at + 6, Vector2.Zero);
    }

    public sealed record Rig(
        NodeId Face, NodeId Head, NodeId LeftEye, NodeId LeftPupil,
        NodeId RightEye, NodeId RightPupil, NodeId Nose, NodeId Mouth);
}
