using System;
using System.Numerics;

namespace AppAnimation2d.Core.Camera;

/// <summary>
/// Pure camera functions: the pose at a frame (position, zoom, rotation and shake,
/// interpolated between its keys) and the shakes themselves. The canvas and the exports
/// both use them, so what you frame while editing is what the frames show.
/// </summary>
public static class CameraMath {
    /// <summary>The pose the camera has at a frame: position, zoom, rotation and shake, interpolated between keys.</summary>
    public static (float X, float Y, float Zoom, float Rotation, float Shake) PoseAt(ReadOnlySpan<CameraKey> keys, float time, float restX, float restY) {
        // Without keys the camera sits at the rest point, unzoomed, unrotated, with shake at its
        // neutral 1.
        if (keys.Length == 0) return (restX, restY, 1, 0, 1);
        // Before the first key or after the last, the end key is held; a single key also returns
        // here, so no segment ever divides by a zero span.
        if (time <= keys[0].Frame) return PoseOf(keys[0]);
        if (time >= keys[^1].Frame) return PoseOf(keys[^1]);
        for (int i = 0; i < keys.Length - 1; i++) {
            var a = keys[i];
            var b = keys[i + 1];
            // Half-open spans assume keys sorted by frame; two keys on one frame never match, so
            // their zero span is never divided by.
            if (time >= a.Frame && time < b.Frame) {
                float u = (time - a.Frame) / (b.Frame - a.Frame);
                float v = a.Curve.Evaluate(u);
                // Without its own zoom or rotation curve, a channel eases by the key's main curve.
                float zv = a.ZoomCurve is null ? v : a.ZoomCurve.Evaluate(u);
                float rv = a.RotationCurve is null ? v : a.RotationCurve.Evaluate(u);
                // Zoom blends in log space, so it changes by equal ratios: from 1 to 4, halfway is
                // 2, not 2.5.
                return (
                    a.X   + (b.X   - a.X)   * v,
                    a.Y   + (b.Y   - a.Y)   * v,
                    MathF.Exp(MathF.Log(a.Zoom) + (MathF.Log(b.Zoom) - MathF.Log(a.Zoom)) * zv),
                    a.Rotation + (b.Rotation - a.Rotation) * rv,
                    a.Shake + (b.Shake - a.Shake) * v
                );
            }
        }
        // Reached only when no span holds the time, as with a NaN time or keys out of frame order.
        return PoseOf(keys[^1]);
    }

    /// <summary>
    /// Focus distance and aperture at a frame, interpolated between keys; both zero
    /// without keys.
    /// </summary>
    public static (float Focus, float Aperture) FocusAt(ReadOnlySpan<CameraKey> keys, float time) {
        if (keys.Length == 0) return (0, 0);
        if (time <= keys[0].Frame) return (keys[0].Focus, keys[0].Aperture);
        if (time >= keys[^1].Frame) return (keys[^1].Focus, keys[^1].Aperture);
        for (int i = 0; i < keys.Length - 1; i++) {
            var a = keys[i];
            var b = keys[i + 1];
            if (time >= a.Frame && time < b.Frame) {
                // Focus and aperture always follow the main curve, never the zoom or rotation
                // curves.
                float u = a.Curve.Evaluate((time - a.Frame) / (b.Frame - a.Frame));
                return (
                    a.Focus + (b.Focus - a.Focus) * u,
                    a.Aperture + (b.Aperture - a.Aperture) * u
                );
            }
        }
        return (keys[^1].Focus, keys[^1].Aperture);
    }

    /// <summary>
    /// Where the camera stands along its own axis at this time, eased by the depth
    /// curve; zero without keys.
    /// </summary>
    public static float DepthAt(ReadOnlySpan<CameraKey> keys, float time) {
        if (keys.Length == 0) return 0;
        if (time <= keys[0].Frame) return keys[0].Z;
        if (time >= keys[^1].Frame) return keys[^1].Z;
        for (int i = 0; i < keys.Length - 1; i++) {
            var a = keys[i];
            var b = keys[i + 1];
            if (time >= a.Frame && time < b.Frame) {
                float u = a.CurveOf(CameraChannel.Depth).Evaluate((time - a.Frame) / (b.Frame - a.Frame));
                return a.Z + (b.Z - a.Z) * u;
            }
        }
        return keys[^1].Z;
    }

    /// <summary>How far the camera has orbited around the origin at this time: yaw and pitch.</summary>
    public static (float Yaw, float Pitch) OrbitAt(ReadOnlySpan<CameraKey> keys, float time) {
        if (keys.Length == 0) return (0, 0);
        if (time <= keys[0].Frame) return (keys[0].Yaw, keys[0].Pitch);
        if (time >= keys[^1].Frame) return (keys[^1].Yaw, keys[^1].Pitch);
        for (int i = 0; i < keys.Length - 1; i++) {
            var a = keys[i];
            var b = keys[i + 1];
            if (time >= a.Frame && time < b.Frame) {
                // Yaw and pitch ease by the depth channel's curve, the same one DepthAt uses.
                float u = a.CurveOf(CameraChannel.Depth).Evaluate((time - a.Frame) / (b.Frame - a.Frame));
                return (a.Yaw + (b.Yaw - a.Yaw) * u, a.Pitch + (b.Pitch - a.Pitch) * u);
            }
        }
        return (keys[^1].Yaw, keys[^1].Pitch);
    }

    /// <summary>
    /// The shake at <paramref name="seconds"/>: sine noise, three seed-separated channels, ±1.
    /// The shake is a function of the time, not a recorded sequence.
    /// </summary>
    public static (float X, float Y, float Roll) Shake(float seconds, float speed, int seed) {
        // The speed scales time before the noise, so doubling it doubles how fast the shake
        // wanders.
        float u = seconds * speed;
        return (Noise(u, seed, 0), Noise(u, seed, 1), Noise(u, seed, 2));
    }

    // Hashed phases over sine noise: smooth, deterministic, and unbounded in time.
    static float Noise(float u, int seed, int channel) {
        int h = Hash(seed * 31 + channel);
        // Three 10-bit fields of one hash give each sine a phase in [0, 1), in steps of 1/1024.
        // The amplitudes 1, 0.5 and 0.25 sum to 1.75, so dividing by it keeps the result within
        // ±1. Frequencies of 2.31 and 4.73 keep the sum from repeating at every whole u.
        float p = (h & 1023) / 1024f, q = ((h >> 10) & 1023) / 1024f, r = ((h >> 20) & 1023) / 1024f;
        return (MathF.Sin(MathF.Tau * (u + p)) + 0.5f * MathF.Sin(MathF.Tau * (2.31f * u + q)) + 0.25f * MathF.Sin(MathF.Tau * (4.73f * u + r))) / 1.75f;
    }

    static int Hash(int x) {
        // The unsigned shifts mix the high bits down without smearing the sign. The mask keeps
        // exactly the 30 bits Noise reads and leaves the result non-negative.
        unchecked { int h = (x * -1640531535) ^ ((x * -1640531535) >>> 15); h *= -2048144777; h ^= h >>> 13; return h & 0x3fffffff; }
    }

    /// <summary>
    /// The camera's keys with the frames shifted: a key mapped before zero is dropped,
    /// the others keep everything but their frame.
    /// </summary>
    public static CameraKey[] Shifted(ReadOnlySpan<CameraKey> keys, FrameShift shift) {
        // Two passes, one to count and one to fill, size the array exactly. Map must answer the
        // same for a frame both times.
        int kept = 0;
        foreach (var k in keys)
            if (shift.Map(k.Frame) >= 0) kept++;
        var shifted = new CameraKey[kept];
        int at = 0;
        foreach (var k in keys)
            if (shift.Map(k.Frame) is int f and >= 0) shifted[at++] = k with { Frame = f };
        return shifted;
    }

    /// <summary>
    /// The camera's keys with one set, replacing the key at the same frame, the list
    /// sorted by frame.
    /// </summary>
    public static CameraKey[] With(ReadOnlySpan<CameraKey> keys, CameraKey key) {
        int at = -1;
        // With duplicate frames, the last match is the one replaced.
        for (int i = 0; i < keys.Length; i++) if (keys[i].Frame == key.Frame) at = i;
        var result = new CameraKey[at >= 0 ? keys.Length : keys.Length + 1];
        keys.CopyTo(result);
        if (at >= 0) result[at] = key;
        else result[^1] = key;
        // Array.Sort is not stable, so keys sharing a frame may come out in either order.
        Array.Sort(result, (a, b) => a.Frame.CompareTo(b.Frame));
        return result;
    }

    /// <summary>The camera's keys without one frame's, in the same order.</summary>
    public static CameraKey[] Without(ReadOnlySpan<CameraKey> keys, int frame) {
        // Every key on that frame is removed. If none is, the result is a same-order copy.
        int left = 0;
        foreach (var k in keys) if (k.Frame != frame) left++;
        var kept = new CameraKey[left];
        int at = 0;
        foreach (var k in keys) if (k.Frame != frame) kept[at++] = k;
        return kept;
    }

    internal static (float X, float Y, float Zoom, float Rotation, float Shake) PoseOf(CameraKey k) => (k.X, k.Y, k.Zoom, k.Rotation, k.Shake);
}
