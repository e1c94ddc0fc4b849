using System;

namespace AppAnimation2d.Core.Camera;

/// <summary>
/// What lives on perspective's three axes: focal length, depth along Z, and pitch and yaw as the orbit
/// angles around the origin. Each value is clamped to the range the tools agree on.
/// </summary>
public static class CameraDepth {
    /// <summary>The shortest focal length, in units.</summary>
    public const float MinFocal = 20;
    /// <summary>The longest focal length, in units.</summary>
    public const float MaxFocal = 1000;
    /// <summary>The neutral one a camera starts from.</summary>
    public const float DefaultFocal = 100;
    /// <summary>How far the camera may dolly either way, in units.</summary>
    public const float MaxZ = 5000;
    /// <summary>The most the camera may orbit to either side, in degrees: ten full turns.</summary>
    public const float MaxYaw = 3600;
    /// <summary>
    /// The most the camera may tilt up or down, in degrees. Short of straight up or down on purpose: at
    /// ninety degrees the view axis lies in the sheet.
    /// </summary>
    public const float MaxPitch = 80;

    /// <summary>The width of the sheet, in units.</summary>
    public const float SheetWidthInUnits = 115.47f;
    /// <summary>The projection's near plane, the smallest depth anything sits at.</summary>
    public const float Near = 1;

    /// <summary>The focal length, clamped; a non-finite one falls back to <see cref="DefaultFocal"/>.</summary>
    public static float CleanFocal(float focal) => float.IsFinite(focal) ? Math.Clamp(focal, MinFocal, MaxFocal) : DefaultFocal;

    /// <summary>The yaw, clamped; a non-finite one falls back to facing forward.</summary>
    public static float CleanYaw(float yaw) => float.IsFinite(yaw) ? Math.Clamp(yaw, -MaxYaw, MaxYaw) : 0;

    /// <summary>The pitch, clamped; a non-finite one falls back to level.</summary>
    public static float CleanPitch(float pitch) => float.IsFinite(pitch) ? Math.Clamp(pitch, -MaxPitch, MaxPitch) : 0;

    /// <summary>The dolly position, clamped; a non-finite one falls back to the sheet, unmoved.</summary>
    public static float CleanZ(float z) => float.IsFinite(z) ? Math.Clamp(z, -MaxZ, MaxZ) : 0;
}
