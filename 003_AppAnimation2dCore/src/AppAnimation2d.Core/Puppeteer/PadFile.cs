using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

/// <summary>
/// One pad target, in the file.
/// </summary>
/// <param name="Node">The node it addresses.</param>
/// <param name="RigSize">A camera's rig size - 0 in any other kind.</param>
/// <param name="Strokes">
/// The strokes a drawing enables - empty in any other kind.
/// </param>
/// <param name="Drawing">A drawing's node</param>
internal sealed record PadTargetFile(PadTargetKind Kind, int Node,
	int RigSize = 0, int[]? Strokes = null, int Drawing = 0);

/// <summary>
/// One pad, in the file.
/// </summary>
/// <param name="Id">The stable id</param>
/// <param name="Name">The free-text name, empty for one without a rename</param>
/// <param name="Targets">The target list, in order</param>
/// <param name="Values">The grid values</param>
/// <param name="Posed">Which grid cells are posed</param>
/// <param name="Keys">Its keys</param>
/// <param name="DrawingThreshold">A pad's swap threshold</param>
/// <param name="TurnAxis">An axis-less turner's degrees, absent with an axis</param>
/// <param name="FollowsCamera">Whether it follows the camera - a no by default</param>
internal sealed record PadFile(
	int Id, string Name, PadKind Kind, int Columns, int Rows, PadInterpolation Interpolation,
	PadTargetFile[] Targets, float[] Values, bool[] Posed, GraphKeyFile[] Keys,
	float DrawingThreshold = 0.5f, float? TurnAxis = null,
	bool FollowsCamera = false);

/// <summary>
/// One group, in the file.
/// </summary>
/// <param name="Nodes">
/// Its members' ids.
/// </param>
/// <param name="Values">
/// The joint values of its members.
/// </param>
internal sealed record GroupPushFile(int Group, int[] Nodes, float[] Values);
