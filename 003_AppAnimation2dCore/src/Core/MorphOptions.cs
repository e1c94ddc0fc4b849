namespace AppAnimation2d.Core;

/// <summary>How strokes on adjacent frames are paired for a morph.</summary>
public enum MorphPairing
{
    /// <summary>Pair the nearest centres.</summary>
    Proximity,

    /// <summary>Pair by position in the layer; surplus strokes on either
    /// side stay unpaired.</summary>
    Order,
}

/// <summary>
/// The settings behind morphing one frame's strokes into another's: how
/// strokes are paired, how a pair is aligned, what is blended, and how the
/// progress eases and holds.
/// </summary>
public sealed record MorphOptions
{
    /// <summary>The default settings.</summary>
    public static MorphOptions Default { get; } = new();

    /// <summary>The largest number of frames a generated state is held.</summary>
    public const int MaxStep = 4;

    /// <summary>
    /// Each parameter default here is also the value behind Default.
    /// </summary>
    public MorphOptions(
        MorphPairing Pairing = MorphPairing.Proximity,
        Easing Easing = AppAnimation2d.Core.Easing.EaseInOut,
        bool AlignStart = true,
        bool AllowReverse = true,
        bool Rotate = false,
        bool BlendColor = true,
        bool BlendSize = true,
        bool KeepUnpaired = true,
        bool ReplaceExisting = true,
        int Step = 1,
        EaseCurve? Curve = null)
    {
        this.Pairing = Pairing;
        this.Easing = Easing;
        this.AlignStart = AlignStart;
        this.AllowReverse = AllowReverse;
        this.Rotate = Rotate;
        this.BlendColor = BlendColor;
        this.BlendSize = BlendSize;
        this.KeepUnpaired = KeepUnpaired;
        this.ReplaceExisting = ReplaceExisting;
        this.Step = Step;
        this.Curve = Curve;
    }

    public MorphPairing Pairing { get; init; }

    /// <summary>Fallback easing, read only when <see cref="Curve"/> is null.</summary>
    public Easing Easing { get; init; }

    /// <summary>On closed strokes, search every starting point for the best
    /// alignment; otherwise point 0 stays with point 0.</summary>
    public bool AlignStart { get; init; }

    /// <summary>Also try the target stroke in reverse direction when aligning.</summary>
    public bool AllowReverse { get; init; }

    /// <summary>
    /// Also turn the target so the twist between the shapes is removed and
    /// travels with the morph as a rotation.
    /// </summary>
    public bool Rotate { get; init; }

    /// <summary>Interpolate the stroke colour across the morph.</summary>
    public bool BlendColor { get; init; }

    /// <summary>Interpolate the stroke size across the morph.</summary>
    public bool BlendSize { get; init; }

    /// <summary>Keep strokes that have no partner rather than dropping them.</summary>
    public bool KeepUnpaired { get; init; }

    /// <summary>Replace existing content rather than adding to it.</summary>
    public bool ReplaceExisting { get; init; }

    /// <summary>
    /// Frames per held state — <b>1</b> plays every frame, higher values
    /// hold each generated state for that many frames.
    /// </summary>
    public int Step { get; init; }

    /// <summary>
    /// Wins over <see cref="Easing"/> once set.
    /// </summary>
    public EaseCurve? Curve { get; init; }

    /// <summary><see cref="Step"/> clamped to 1 … <see cref="MaxStep"/>.</summary>
    public int SafeStep => Math.Clamp(Step, 1, MaxStep);

    /// <summary>The eased progress at <paramref name="frame"/> of a morph
    /// running from <paramref name="from"/> to <paramref name="to"/>, held in
    /// steps of <see cref="SafeStep"/> frames.</summary>
    public float ProgressAt(int frame, int from, int to)
    {
        // Integer division snaps progress down to the last held frame. Example: Step 3, from 0, to
        // 10, frame 7 gives held 6, so 0.6 goes into the curve. At frame 10, held is 9, so the
        // curve gets 0.9 rather than 1.
        int held = (frame - from) / SafeStep * SafeStep;
        // to must differ from from; otherwise the division yields NaN or infinity.
        return (Curve ?? EaseCurve.FromLegacy(Easing)).Evaluate((float)held / (to - from));
    }

    /// <summary>
    /// The out parameters follow the constructor's parameter order.
    /// </summary>
    public void Deconstruct(
        out MorphPairing Pairing,
        out Easing Easing,
        out bool AlignStart,
        out bool AllowReverse,
        out bool Rotate,
        out bool BlendColor,
        out bool BlendSize,
        out bool KeepUnpaired,
        out bool ReplaceExisting,
        out int Step,
        out EaseCurve? Curve)
    {
        Pairing = this.Pairing;
        Easing = this.Easing;
        AlignStart = this.AlignStart;
        AllowReverse = this.AllowReverse;
        Rotate = this.Rotate;
        BlendColor = this.BlendColor;
        BlendSize = this.BlendSize;
        KeepUnpaired = this.KeepUnpaired;
        ReplaceExisting = this.ReplaceExisting;
        Step = this.Step;
        Curve = this.Curve;
    }
}
