using System;

namespace AppAnimation2d.Core.Camera;

/// <summary>
/// Standard camera moves as first-class operations: starting from the camera as you
/// see it, produce the end of a move of a chosen duration. The container's size is
/// never changed — the moves are done as zoom and pan, the way a DP moves an animation camera.
/// </summary>
public static class CameraMoves {
    /// <summary>How much a push, a pull or a snap zoom changes the zoom, and how far a pan moves in shares of the view.</summary>
    const float ZoomStep = 1.5f, SnapZoomStep = 2.2f, PanShare = .35f;
    /// <summary>How far a Dutch angle leans, in degrees.</summary>
    const float DutchDegrees = 8;
    /// <summary>An orbit turns an eighth of a full circle.</summary>
    const float OrbitDegrees = 45;
    /// <summary>A dolly covers a third of the lens's focal length.</summary>
    const float DollyShare = 1 / 3f;

    /// <summary>
    /// The start key and the end key of a move of <paramref name="frames"/> frames (at least one):
    /// the start is the camera as it stands, with the move's easing and its own curves cleared,
    /// the end is what the move does to it, <c>start frame + frames</c> later.
    /// </summary>
    public static (CameraKey Start, CameraKey End) Build(CameraMove move, CameraKey start, int frames, int outputWidth, int outputHeight, float focal = 100) {
        // The end sits at least one frame after the start: a zero or negative duration becomes 1.
        var k = start with { Frame = start.Frame + Math.Max(1, frames) };
        // The view's size in working units at the current zoom: 1920 wide at zoom 2 shows 960, so
        // a pan covers 0.35 × 960 = 336.
        float rx = outputWidth / start.Zoom, ry = outputHeight / start.Zoom;
        switch (move) {
            // At zoom 1, a push ends at 1.5, a pull at about 0.667, and a snap zoom at 2.2.
            case CameraMove.PushIn:   k = k with { Zoom = start.Zoom * ZoomStep }; break;
            case CameraMove.PullOut:  k = k with { Zoom = start.Zoom / ZoomStep }; break;
            case CameraMove.PanLeft:  k = k with { X = start.X - rx * PanShare }; break;
            case CameraMove.PanRight: k = k with { X = start.X + rx * PanShare }; break;
            case CameraMove.TiltUp:   k = k with { Y = start.Y - ry * PanShare }; break;
            case CameraMove.TiltDown: k = k with { Y = start.Y + ry * PanShare }; break;
            case CameraMove.SnapZoom: k = k with { Zoom = start.Zoom * SnapZoomStep }; break;
            case CameraMove.DutchTilt: k = k with { Rotation = start.Rotation + DutchDegrees }; break;
            case CameraMove.Travel:   k = k with { X = start.X + rx * PanShare }; break;
            // A Z key moves the camera along its own axis.
            case CameraMove.DollyIn:  k = k with { Z = start.Z + focal * DollyShare }; break;
            // The counter-zoom holds the subject's on-screen size while the camera dollies.
            case CameraMove.Vertigo:  k = Vertigo(k, start, focal); break;
            case CameraMove.Orbit:    k = k with { Yaw = start.Yaw + OrbitDegrees }; break;
            // Every move not listed above takes this branch and only settles the shake.
            default:                  k = k with { Shake = 0 }; break; // Impact: settles back to zero
        }
        // SnapZoom and Impact ease out, moving fastest at the start; the other moves ease in and
        // out.
        var tween = move is CameraMove.SnapZoom or CameraMove.Impact ? Easing.EaseOut : Easing.EaseInOut;
        // A span eases by its starting key's easing and curves. Clearing them here makes the
        // move's own tween drive the whole move.
        start = start with { Easing = tween, CustomCurve = null, ZoomCurve = null, RotationCurve = null, ZCurve = null };
        // Impact starts at full shake, and its end key settles it to zero.
        if (move == CameraMove.Impact) start = start with { Shake = 1 };
        return (start, k);
    }

    // Dollies the camera along its own axis and zooms back by the ratio of the distances to the
    // focus plane before and after, so the subject keeps its size while the rest of the scene moves.
    static CameraKey Vertigo(CameraKey end, CameraKey start, float focal) {
        float z = start.Z + focal * DollyShare;
        // Distances to the focus plane, focal + focus − Z. With focal 100, focus 0 and Z 0: 100
        // before, 66.67 after a dolly of 33.33, so the counter is 1.5 and zoom is divided by it.
        float heightBefore = focal + start.Focus - start.Z, heightAfter = focal + start.Focus - z;
        // If either distance is under 1, the zoom is left unchanged.
        float counter = heightAfter >= 1 && heightBefore >= 1 ? heightBefore / heightAfter : 1;
        return end with { Z = z, Zoom = start.Zoom / counter };
    }

    /// <summary>Whether a move needs the camera's depth.</summary>
    public static bool NeedsDepth(CameraMove move) => move is CameraMove.DollyIn or CameraMove.Vertigo or CameraMove.Orbit or CameraMove.Impact;
}
