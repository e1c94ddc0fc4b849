namespace AppAnimation2d.Core.Puppeteer;

/// <summary>
/// State for one parameter pad: its grid, the target each cell was
/// captured for, the values, which cells were posed, and the motion keys
/// that drive it.
/// </summary>
/// <param name="DrawingThreshold">
/// Where a pad's value turns into the next drawing; 0.5 unless given.
/// </param>
/// <param name="TurnAxis">
/// Non-null where the pad drives a rotation: the axis its values turn
/// about.
/// </param>
/// <param name="FollowsCamera">
/// The pad sits at the camera's end of everything else: composed into
/// the root rather than posed with it.
/// </param>
public sealed record PadState(
    string Name,
    PadInterpolation Interpolation,
    int Columns,
    int Rows,
    PadTarget[] Targets,
    float[] Values,
    bool[] Posed,
    MotionKey[] Keys,
    float DrawingThreshold = 0.5f,
    float? TurnAxis = null,
    bool FollowsCamera = false);
