namespace AppAnimation2d.Core;

/// <summary>
/// The motion state of one frame: displacement, rotation, scale, depth and
/// the easing of the segment leaving it.
/// </summary>
public sealed class MotionKey
{
    /// <summary>Creates a key at <paramref name="frame"/> with the given
    /// displacement, ease-in-out easing and unit scale.</summary>
    public MotionKey(int frame, float x, float y)
    {
        Frame = frame;
        X = x;
        Y = y;
        // Angle, Z and the control point start at 0, and both scales start at 1.
        _easing = AppAnimation2d.Core.Easing.EaseInOut;
        _custom = null;
        ScaleX = 1f;
        ScaleY = 1f;
    }

    /// <summary>The frame this key sits at.</summary>
    public int Frame { get; }

    /// <summary>Horizontal displacement at <see cref="Frame"/>.</summary>
    public float X { get; set; }

    /// <summary>Vertical displacement at <see cref="Frame"/>.</summary>
    public float Y { get; set; }

    Easing _easing;
    EaseCurve? _custom;

    /// <summary>
    /// Re-picking a preset clears any custom curve.
    /// </summary>
    public Easing Easing
    {
        get => _easing;
        // Setting a preset always discards a custom curve.
        set { _easing = value; _custom = null; }
    }

    /// <summary>
    /// The interpolation for the segment leaving this key: the preset's
    /// curve, or a custom <see cref="EaseCurve"/>.
    /// </summary>
    public EaseCurve Curve
    {
        get => _custom ?? EaseCurve.FromLegacy(_easing);
        set
        {
            // A curve equal to a preset is kept as that preset alone. Any other curve is kept as
            // custom, and Easing reports its nearest preset.
            if (value.LegacyPreset is Easing legacy) { _easing = legacy; _custom = null; return; }
            _easing = value.NearestLegacy();
            _custom = value;
        }
    }

    // Per-channel curves, null where the channel uses the shared `Curve`.
    public EaseCurve? CurveY { get; set; }
    public EaseCurve? CurveAngle { get; set; }
    public EaseCurve? CurveScale { get; set; }
    public EaseCurve? CurveZ { get; set; }

    /// <summary>The curve driving channel <paramref name="channel"/> —
    /// its own, or the shared <see cref="Curve"/>.</summary>
    public EaseCurve CurveOf(MotionChannel channel) => channel switch
    {
        MotionChannel.Y => CurveY ?? Curve,
        MotionChannel.Rotation => CurveAngle ?? Curve,
        MotionChannel.Scale => CurveScale ?? Curve,
        MotionChannel.Z => CurveZ ?? Curve,
        _ => Curve,
    };

    /// <summary>Set channel <paramref name="channel"/>'s curve;
    /// <c>null</c> pins it to the shared <see cref="Curve"/>.</summary>
    public void SetChannelCurve(MotionChannel channel, EaseCurve? curve)
    {
        switch (channel)
        {
            // A curve equal to the shared Curve is stored as null, so the channel keeps following
            // the shared curve when that curve changes later.
            case MotionChannel.Y: CurveY = curve == Curve ? null : curve; break;
            case MotionChannel.Rotation: CurveAngle = curve == Curve ? null : curve; break;
            case MotionChannel.Scale: CurveScale = curve == Curve ? null : curve; break;
            case MotionChannel.Z: CurveZ = curve == Curve ? null : curve; break;
            // A null curve leaves the shared Curve unchanged.
            default: if (curve is not null) Curve = curve; break;
        }
    }

    /// <summary>Whether the manual control point
    /// (<see cref="ControlX"/>, <see cref="ControlY"/>) is used.</summary>
    public bool HasControl { get; set; }

    /// <summary>Horizontal offset of the control point.</summary>
    public float ControlX { get; set; }

    /// <summary>Vertical offset of the control point.</summary>
    public float ControlY { get; set; }

    /// <summary>Rotation at <see cref="Frame"/>.</summary>
    public float Angle { get; set; }

    /// <summary>
    /// Horizontal scale factor at <see cref="Frame"/>. <b>1</b> =
    /// unchanged, <b>-1</b> = mirrored.
    /// </summary>
    public float ScaleX { get; set; }

    /// <summary>
    /// Vertical scale factor at <see cref="Frame"/> (see
    /// <see cref="ScaleX"/>).
    /// </summary>
    public float ScaleY { get; set; }

    /// <summary>Depth at <see cref="Frame"/>.</summary>
    public float Z { get; set; }

    /// <summary>A copy of this key placed at <paramref name="frame"/>.</summary>
    public MotionKey CopyAt(int frame) => new MotionKey(frame, X, Y)
    {
        Curve = Curve,
        CurveY = CurveY,
        CurveAngle = CurveAngle,
        CurveScale = CurveScale,
        CurveZ = CurveZ,
        HasControl = HasControl,
        ControlX = ControlX,
        ControlY = ControlY,
        Angle = Angle,
        ScaleX = ScaleX,
        ScaleY = ScaleY,
        Z = Z,
    };
}
