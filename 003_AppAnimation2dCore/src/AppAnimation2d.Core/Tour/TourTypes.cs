namespace AppAnimation2d.Core.Tour;

/// <summary>Lo que un paso del tour espera que la persona haga para darlo por cumplido.</summary>
public enum TourGoal
{
    None,
    PickTool, ToolSelected, PressKey, Draw, DrawColor, Strokes, Erased, Thicker, Tone, ToneStroke,
    PoseAt, FillAt, Drag, PathAt, ShapeAt, LineAt, PointAt, PivotAt, HasPivot, BoneAt, BonesAt, Bones,
    MovedTo, Grown, Halved, Turned, Gone, Tapped, Gaze,
    Played, Frame, TimelineFrame, TimelineLast, LastFrame, Last, Extended, BecameFrame, OnionOn,
    LayerNear, LayerFar, LayerAdded, LayerShown, LayerHidden, LayerPicked, Masked, Left,
    Background, BackgroundPicked, BackgroundTurned, DepthOn,
    PickColor, PickedColor, MadePalette, PaletteWritten,
    EffectAdded, EffectChanged, Blurred, Node, Kind, Applied,
    DeformSet, DeformEdited, DeformApplied, MorphApplied,
    HasCamera, CameraTool, CameraPanned, CameraOrbited, CameraMovedIn,
    Track, StoryGrew, LeftStoryboard, WorkspaceIs, Format, ExportOpen, Exported, Saved,
}

/// <summary>Lo que el tour deja dibujado en la hoja antes de un paso, para practicar sobre ello.</summary>
public enum TourSeed
{
    None,
    Clean, Ball, Zones, Cross, Shade, Pendulum, Limb, Flower, Eye, Apple, TwoShapes, Thin, Tail, Stain,
    Sound, Reference, Face, Depth, Crooked, Arm,
}

/// <summary>La figura con que el tour señala dónde actuar sobre la hoja.</summary>
public enum TourGuideKind
{
    Radial,
    Ring,
    Point,
    Path,
    Line,
    Box,
    ArcPath,

    Arc = ArcPath,
}
