using AppAnimation2d.Core.Deform;

namespace AppAnimation2d.Core.Tour {
	/// <summary>
	/// Everything a judge is allowed to look at. The lab and the game both control a real layer, so their state has one shape.
	/// </summary>
	public sealed record TourWorld(AnimationProject Project, Layer Layer, int Frame, ToolKind Tool, bool Playing, string Color, RigData Draft,
		bool BonesMode, bool Saved, bool ExportOpen, int ExportsDone, bool DeformEdited = false, bool CameraPicked = false,
		string WorkspaceId = null, bool DrawTone = false, bool OnionOn = false, bool DrawColor = false);
}
