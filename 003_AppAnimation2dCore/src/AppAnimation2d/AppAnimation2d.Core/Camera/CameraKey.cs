/*
 * Holds one camera keyframe: position, depth, zoom, rotation, shake and lens values at a frame,
 * with easing. The key-wide curve is CustomCurve when set, otherwise one built from the Easing
 * label. Zoom, rotation and depth may each carry their own curve that falls back to it, and edits
 * return modified copies.
 */
namespace AppAnimation2d.Core.Camera;

public sealed record CameraKey(
    int Frame,
    float X,
    float Y,
    float Zoom,
    float Rotation,
    float Shake,
    Easing Easing = Easing.EaseInOut,
    EaseCurve? CustomCurve = null,
    EaseCurve? ZoomCurve = null,
    EaseCurve? RotationCurve = null,
    float Focus = 0f,
    float Aperture = 0f,
    float Z = 0f,
    EaseCurve? ZCurve = null,
    float Yaw = 0f,
    float Pitch = 0f)
{
    /// <summary>
    /// Recomputed on every read, so inheriting channels follow any later Easing or CustomCurve
    /// change.
    /// </summary>
    public EaseCurve Curve => CustomCurve ?? EaseCurve.FromLegacy(Easing);

    /// <summary>
    /// <paramref name="channel"/> を補間する曲線。個別曲線が無ければキー単位曲線を使う。
    /// </summary>
    public EaseCurve CurveOf(CameraChannel channel) => channel switch
    {
        CameraChannel.Zoom     => ZoomCurve     ?? Curve,
        CameraChannel.Rotation => RotationCurve ?? Curve,
        CameraChannel.Depth    => ZCurve        ?? Curve,
        _                      => Curve,
    };

    /// <summary>
    /// <paramref name="channel"/> の個別曲線だけを差し替える。<paramref name="curve"/> がキー単位曲線と
    /// 等しければ個別曲線は <c>null</c>（継承）に戻す。
    /// </summary>
    public CameraKey WithChannelCurve(CameraChannel channel, EaseCurve curve)
    {
        // Channels without their own curve field replace the key-wide curve, which also changes
        // every channel still inheriting it.
        return channel switch
        {
            CameraChannel.Zoom     => this with { ZoomCurve     = curve == Curve ? null : curve },
            CameraChannel.Rotation => this with { RotationCurve = curve == Curve ? null : curve },
            CameraChannel.Depth    => this with { ZCurve        = curve == Curve ? null : curve },
            _                      => WithCurve(curve),
        };
    }

    /// <summary>
    /// 曲線を差し替え、<c>Easing</c> を最近傍のラベルに揃える。
    /// </summary>
    public CameraKey WithCurve(EaseCurve curve)
    {
        if (curve.LegacyPreset is { } ease)
        {
            // ラベルそのもの：CustomCurve は持たない。
            return this with { Easing = ease, CustomCurve = null };
        }

        // A curve that is not a preset stays in CustomCurve, which Curve prefers, so Easing only
        // holds the nearest label.
        return this with { Easing = curve.NearestLegacy(), CustomCurve = curve };
    }
}
