/*
 * Describes a camera's output size, shake, follow, overlay and depth values as one immutable
 * record; Default builds a starting set for a canvas, and Sanitized returns a copy with every
 * numeric field forced into range.
 */
using System;
using System.Numerics;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core.Camera;

/// <summary>
/// Every number a camera is made of: output size, shake, follow, overlays and depth.
/// </summary>
public sealed record CameraSettings(
    int OutputWidth,
    int OutputHeight,
    float ShakeAmount,
    float ShakeSpeed,
    float ShakeRotation,
    int ShakeSeed,
    NodeId FollowTarget,
    float FollowAmount,
    int FollowLag,
    bool ShowFrame,
    bool ShowSafeArea,
    bool ShowThirds,
    bool DimOutside,
    bool ShakeOn = false,
    bool DepthOn = false,
    float Focal = 100f,
    Vector2? DepthReference = null,
    float OrbitPivotZ = 0f,
    bool OrbitSort = true)
{
    /// <summary>
    /// Sanitized clamps OutputWidth and OutputHeight to this inclusive range.
    /// </summary>
    public const int MinSize = 16;
    public const int MaxSize = 8192;
    public const float MinZoom = 0.05f;
    public const float MaxZoom = 20f;
    /// <summary>
    /// Upper bound for FollowLag in Sanitized, whose lower bound is 0.
    /// </summary>
    public const int MaxLag = 60;

    /// <summary>Default settings for a canvas of the given size, with shake and depth off.</summary>
    public static CameraSettings Default(int width, int height) =>
        new(width, height, 12f, 8f, 1.5f, 1,
            NodeId.None, 1f, 0, true, false, false, true, false);

    /// <summary>Every number forced onto its sane side.</summary>
    public CameraSettings Sanitized()
    {
        // Non-finite floats are replaced first, because NaN would pass through Math.Clamp
        // unchanged; a NaN ShakeSpeed becomes 1, which lies within 0.1..60, and a ShakeAmount of
        // 5000 becomes 2000. DepthReference stays only when both components are finite, otherwise
        // null. Fields not named here, such as ShakeSeed, FollowTarget and the flags, are copied
        // as they are.
        return this with
        {
            OutputWidth = Math.Clamp(OutputWidth, MinSize, MaxSize),
            OutputHeight = Math.Clamp(OutputHeight, MinSize, MaxSize),
            ShakeAmount = Math.Clamp(float.IsFinite(ShakeAmount) ? ShakeAmount : 0f, 0f, 2000f),
            ShakeSpeed = Math.Clamp(float.IsFinite(ShakeSpeed) ? ShakeSpeed : 1f, 0.1f, 60f),
            ShakeRotation = Math.Clamp(float.IsFinite(ShakeRotation) ? ShakeRotation : 0f, 0f, 90f),
            FollowAmount = Math.Clamp(float.IsFinite(FollowAmount) ? FollowAmount : 0f, 0f, 1f),
            FollowLag = Math.Clamp(FollowLag, 0, MaxLag),
            Focal = CameraDepth.CleanFocal(Focal),
            OrbitPivotZ = CameraDepth.CleanZ(OrbitPivotZ),

            DepthReference = DepthReference is { X: var x, Y: var y } && float.IsFinite(x) && float.IsFinite(y)
                ? DepthReference
                : null,
        };
    }
}
