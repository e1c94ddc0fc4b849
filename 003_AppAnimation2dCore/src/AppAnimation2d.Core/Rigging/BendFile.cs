namespace AppAnimation2d.Core;

/// <summary>
/// One bent link, in the file: its endpoints and where the bend passed through.
/// </summary>
/// <param name="Points">
/// x y x y … along the stem, first to last - the few points between its two
/// ends that the link holds the stem to.
/// </param>
internal sealed record BendFile(
	int From,
	int FromPort,
	int To,
	int ToPort,
	float[] Points
);
