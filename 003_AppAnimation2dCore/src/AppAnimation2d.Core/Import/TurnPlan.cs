namespace AppAnimation2d.Core.Import;

// A track's pose at one view: its outline points in figure coordinates, its depth and its state.
public sealed record ShapePose(System.Numerics.Vector2[] Points, float Z, PoseState State);

/// <summary>The full-turn ordering: one track per garment occluder, one chained pose per track per ring view, the fills carried along.</summary>
public sealed record TurnPlan(
    IReadOnlyList<TurnView> Views, IReadOnlyList<PieceTrack> Tracks,
    ShapePose[][] Poses, uint[] Fills)
{
    /// <summary>The ring's view count.</summary>
    public int ViewCount => Views.Count;
}
