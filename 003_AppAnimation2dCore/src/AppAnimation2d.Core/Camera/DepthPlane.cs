namespace AppAnimation2d.Core.Camera;

public enum DepthPlane
{
    None = 0,
    Wall = 1,
    Floor = 2,

    // The names the App gives a layer on no plane: it stands up facing the camera.
    Facing = None,
    /// <summary>
    /// Facing and Off are None (0), so the default is a layer on no plane.
    /// </summary>
    Off = None,
}
