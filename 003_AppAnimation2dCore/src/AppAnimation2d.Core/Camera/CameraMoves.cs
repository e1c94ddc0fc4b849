/*
 * Names the camera channels and the camera moves, from push-ins and pans to dolly, vertigo and
 * orbit.
 */
namespace AppAnimation2d.Core.Camera;

public enum CameraChannel
{
    Move,
    Zoom,
    Rotation,
    Depth,
}

public enum CameraMove
{
    PushIn,
    PullOut,
    PanLeft,
    PanRight,
    TiltUp,
    TiltDown,
    SnapZoom,
    DutchTilt,
    Impact,
    Travel,
    DollyIn,
    Vertigo,
    Orbit,
}
