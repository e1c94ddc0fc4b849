using System.Numerics;

namespace AppAnimation2d.Core.Perspective;

/// <summary>What holds a perspective guide and its look: the sheet (<see cref="CanvasSettings"/>) or a guide node
/// (<see cref="GuideNodeHost"/>). The perspective panel and the canvas edit either through it.</summary>
public interface IPerspectiveHost
{
    PerspectiveGuide? Perspective { get; }
    PerspectiveLook PerspectiveLook { get; }
    void SetPerspective(PerspectiveGuide? guide);
    void UsePerspective(PerspectiveKind kind);
    void MovePerspectiveHandle(int index, Vector2 to);
    void EditPerspective(Func<PerspectiveGuide, PerspectiveGuide> change);
    void SetPerspectiveLook(PerspectiveLook look);
}
