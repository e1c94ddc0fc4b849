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

    // Metas que solo nombra la pantalla.
    AskEffect, BlinkShortcut, DrawOutline, FirstModel, RollDown, Green, Paint, TintTheSky,
    PickStops, ReactToSound, ExportVideo, MorphToTarget, StrokeCleanly, Pass,

    // Otros nombres que la pantalla da a las mismas metas.
    AddBackground = Background,
    AddEffect = EffectAdded,
    AddFrame = BecameFrame,
    AddLayer = LayerAdded,
    AddSlide = StoryGrew,
    BlendEyeToClosed = MorphApplied,
    BoneDrag = PoseAt,
    BreakDownIntoBones = BonesAt,
    ChangeBoneAngle = DeformApplied,
    ChangeHueChallenge = EffectChanged,
    DrawCurve = PathAt,
    DrawPath = Draw,
    DrawShading = Tone,
    DrawShape = ShapeAt,
    ExportGif = Exported,
    FillShape = FillAt,
    Handle = HasPivot,
    HearMotion = Played,
    HideLayer = LayerHidden,
    HoldStill = PickedColor,
    KeyDepth = DepthOn,
    KickSense = Halved,
    MakePerspective = Kind,
    MakeRig = BoneAt,
    MakeRunCycle = Extended,
    MakeVertical = Format,
    MaskALayer = Masked,
    MoveBone = Drag,
    MoveCamera = CameraPanned,
    NewPalette = MadePalette,
    Onion = OnionOn,
    Perspective = CameraOrbited,
    PickBrush = PickColor,
    Preview = LeftStoryboard,
    PutBoneElsewhere = PivotAt,
    RenderVideo = ExportOpen,
    RotateLayer = Turned,
    ScaleLayer = Grown,
    ScrubToEnd = LastFrame,
    SetFrame = TimelineFrame,
    ShowLayer = LayerShown,
    TakeCamera = HasCamera,
    TrackGoesBack = LayerFar,
    TrackGoesOut = LayerNear,
    TranslateLayer = MovedTo,
    TryEffect = Gaze,
    TurnOffOtherLayers = LayerPicked,
    WatchPlayback = Played,
    Workspace = WorkspaceIs,
    ZoomSeeClose = CameraMovedIn,
}

/// <summary>Lo que el tour deja dibujado en la hoja antes de un paso, para practicar sobre ello.</summary>
public enum TourSeed
{
    None,
    Clean, Ball, Zones, Cross, Shade, Pendulum, Limb, Flower, Eye, Apple, TwoShapes, Thin, Tail, Stain,
    Sound, Reference, Face, Depth, Crooked, Arm,

    /// <summary>Una cara limpia, sin hoja de práctica, para ponerle huesos.</summary>
    FaceBones,

    // Otros nombres que la pantalla da a las mismas hojas.
    Color = Zones,
    Curve = Limb,
    FaceParts = Eye,
    Shape = Shade,
    Sketch = Reference,
    Strokes = Stain,
    TimeAndSound = Sound,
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
    Drag = Line,
    Tap = Point,
}
