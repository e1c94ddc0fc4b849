namespace AppAnimation2d.Core.Camera;

public enum DepthPlane
{
    None = 0,
    Wall = 1,
    Floor = 2,
}
