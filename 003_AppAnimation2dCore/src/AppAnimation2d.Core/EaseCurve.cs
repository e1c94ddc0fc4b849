/*
 * EaseCurve maps normalized time t in [0,1] to an eased value, built from one of four legacy
 * presets, a factory that clamps its parameters (Bezier, Power, Back, Bounce, Elastic), or a
 * sampled table. ToCode writes a compact text code and TryParse reads one back through the same
 * factories, so parsed values are clamped exactly as constructed ones are. Evaluate dispatches on
 * Kind: legacy polynomials, a lazily cached LUT for Bezier, linear interpolation for tables, or a
 * procedural Out function folded by EaseMode. EvaluateExact solves Bezier directly, and Bake
 * samples it into a new Table curve. Equality and hashing compare the cached code strings.
 */
using System.Globalization;

namespace AppAnimation2d.Core;

/// <summary>
/// Immutable representation of a timing function. Predefined legacy presets
/// keep the legacy easings compatible. Every curve is a pure function of
/// normalized time; LUTs are an implementation detail.
/// </summary>
public sealed class EaseCurve : IEquatable<EaseCurve>
{
    /// <summary>
    /// 257 entries give 256 equal intervals over [0,1] for the Bezier LUT.
    /// </summary>
    public const int LutSize = 257;
    /// <summary>
    /// Upper bound on table length, enforced by FromTable, Bake and TableFrom alike.
    /// </summary>
    public const int MaxTableSamples = 4096;

    /// <summary>
    /// FromLegacy indexes this array by the integer value of Easing, so the element order must
    /// follow the enum's values.
    /// </summary>
    private static readonly EaseCurve[] Presets =
    [
        new(CurveKind.Legacy, Easing.Linear),
        new(CurveKind.Legacy, Easing.EaseIn),
        new(CurveKind.Legacy, Easing.EaseOut),
        new(CurveKind.Legacy, Easing.EaseInOut)
    ];

    private readonly Easing _legacy;
    /// <summary>
    /// Parameters by kind: Bezier x1,y1,x2,y2; Power exponent, Back overshoot in _a; Bounce count
    /// in _a and decay in _b; Elastic amplitude in _a and period in _b. Unused slots stay zero.
    /// </summary>
    private readonly float _a, _b, _c, _d;
    private readonly EaseMode _mode;
    private readonly float[]? _table;
    /// <summary>
    /// Filled on the first Evaluate of a Bezier curve and reused afterwards.
    /// </summary>
    private float[]? _lut;
    /// <summary>
    /// Cached result of ToCode, which Equals and GetHashCode both call.
    /// </summary>
    private string? _code;

    private EaseCurve(CurveKind kind, Easing legacy)
    {
        Kind = kind;
        _legacy = legacy;
    }

    private EaseCurve(CurveKind kind, float a, float b, float c, float d, EaseMode mode)
    {
        Kind = kind;
        _a = a;
        _b = b;
        _c = c;
        _d = d;
        _mode = mode;
    }

    private EaseCurve(float[] table)
    {
        Kind = CurveKind.Table;
        _table = table;
    }

    public CurveKind Kind { get; }
    public bool IsLegacy => Kind == CurveKind.Legacy;
    public Easing? LegacyPreset => IsLegacy ? _legacy : null;

    /// <summary>
    /// The out values are always assigned; for non-Bezier kinds they carry the other parameters or
    /// zeros, and the method returns false.
    /// </summary>
    public bool TryBezier(out float x1, out float y1, out float x2, out float y2)
    {
        x1 = _a;
        y1 = _b;
        x2 = _c;
        y2 = _d;
        return Kind == CurveKind.Bezier;
    }

    public static EaseCurve Linear => Presets[0];
    public static EaseCurve EaseIn => Presets[1];
    public static EaseCurve EaseOut => Presets[2];
    public static EaseCurve EaseInOut => Presets[3];

    /// <summary>Canonical text stored for non-legacy curves; null for legacy presets.</summary>
    public string? ToStoredCode() => IsLegacy ? null : ToCode();

    public string ToCode()
    {
        if (_code != null)
            return _code;

        // Parameters are written with at most four decimals, so 0.123456 is stored as 0.1235 and
        // two curves differing beyond that compare equal. Tables are the raw float bytes in
        // machine byte order, Base64-encoded.
        string code = Kind switch
        {
            CurveKind.Legacy => _legacy.ToString().ToLowerInvariant(),
            CurveKind.Bezier => $"bezier:{F(_a)},{F(_b)},{F(_c)},{F(_d)}",
            CurveKind.Power => $"power:{F(_a)},{ModeCode(_mode)}",
            CurveKind.Back => $"back:{F(_a)},{ModeCode(_mode)}",
            CurveKind.Bounce => $"bounce:{F(_a)},{F(_b)},{ModeCode(_mode)}",
            CurveKind.Elastic => $"elastic:{F(_a)},{F(_b)},{ModeCode(_mode)}",
            _ => "table:" + Convert.ToBase64String(TableBytes(_table!))
        };
        return _code = code;
    }

    public static bool TryParse(string? code, out EaseCurve curve)
    {
        // Linear is the fallback value whenever parsing fails.
        curve = Linear;
        if (string.IsNullOrWhiteSpace(code))
            return false;
        // Splitting on the first colon only keeps the whole argument text in parts[1].
        var parts = code.Trim().Split(':', 2);
        string name = parts[0].ToLowerInvariant();
        // "linear:" yields one empty argument, so the legacy case below rejects it.
        string[] args = parts.Length > 1 ? parts[1].Split(',') : [];

        switch (name)
        {
            // Legacy names match case-insensitively and only without arguments; Enum.Parse is
            // case-insensitive to match.
            case "linear" or "easein" or "easeout" or "easeinout" when args.Length == 0:
                curve = FromLegacy(Enum.Parse<Easing>(name, true));
                return true;
            case "bezier":
                if (Numbers(args, 4) is { } b)
                {
                    curve = CubicBezier(b[0], b[1], b[2], b[3]);
                    return true;
                }
                return false;
            case "power" when args.Length == 2:
                if (Numbers(args[..1], 1) is { } p && Mode(args[1]) is { } pm)
                {
                    curve = Power(p[0], pm);
                    return true;
                }
                return false;
            case "back" when args.Length == 2:
                if (Numbers(args[..1], 1) is { } k && Mode(args[1]) is { } km)
                {
                    curve = Back(k[0], km);
                    return true;
                }
                return false;
            case "bounce" when args.Length == 3:
                if (Numbers(args[..2], 2) is { } bn && Mode(args[2]) is { } bm)
                {
                    // The bounce count is parsed as a float and rounded, so "2.6" becomes 3 before
                    // Bounce clamps it to 1..8.
                    curve = Bounce((int)MathF.Round(bn[0]), bn[1], bm);
                    return true;
                }
                return false;
            case "elastic" when args.Length == 3:
                if (Numbers(args[..2], 2) is { } e && Mode(args[2]) is { } em)
                {
                    curve = Elastic(e[0], e[1], em);
                    return true;
                }
                return false;
            case "table" when parts.Length == 2:
                if (TableFrom(parts[1]) is { } t)
                {
                    curve = FromTable(t);
                    // FromTable returns Linear for fewer than two samples, so success is reported
                    // only when a real table came back.
                    return curve.Kind == CurveKind.Table;
                }
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point regardless of locale; 1f prints as "1" and 0.25f
    /// as "0.25".
    /// </summary>
    private static string F(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any mode other than In or InOut is written as "out".
    /// </summary>
    private static string ModeCode(EaseMode mode) =>
        mode == EaseMode.In ? "in" : mode == EaseMode.InOut ? "inout" : "out";

    private static EaseMode? Mode(string text) =>
        text.Trim().ToLowerInvariant() switch
        {
            "in" => EaseMode.In,
            "out" => EaseMode.Out,
            "inout" => EaseMode.InOut,
            _ => null
        };

    /// <summary>
    /// Rejects a wrong count, unparseable text, and NaN or infinity.
    /// </summary>
    private static float[]? Numbers(string[] args, int count)
    {
        if (args.Length != count)
            return null;
        var result = new float[count];
        for (int i = 0; i < count; i++)
            if (!float.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]) || !float.IsFinite(result[i]))
                return null;
        return result;
    }

    private static byte[] TableBytes(float[] table)
    {
        var bytes = new byte[table.Length * sizeof(float)];
        Buffer.BlockCopy(table, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    private static float[]? TableFrom(string base64)
    {
        try
        {
            byte[] bytes = Convert.FromBase64String(base64);
            // Eight bytes decode to two samples; a length that is not a multiple of four, or
            // outside 2..4096 samples, is rejected.
            if (bytes.Length % sizeof(float) != 0 || bytes.Length / sizeof(float) is < 2 or > MaxTableSamples)
                return null;
            var result = new float[bytes.Length / sizeof(float)];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result.All(float.IsFinite) ? result : null;
        }
        catch (FormatException)
        {
            // Malformed Base64 surfaces as FormatException and becomes a parse failure.
            return null;
        }
    }

    public static EaseCurve FromLegacy(Easing easing) =>
        Presets[Enum.IsDefined(easing) ? (int)easing : (int)Easing.EaseInOut];

    /// <summary>
    /// Keeping x1 and x2 in [0,1] makes x(u) nondecreasing, which SolveBezier's inverse relies on;
    /// y may range -3..4 to allow overshoot. Mode is stored but never read for Bezier.
    /// </summary>
    public static EaseCurve CubicBezier(float x1, float y1, float x2, float y2) =>
        new(CurveKind.Bezier, Math.Clamp(x1, 0, 1), Math.Clamp(y1, -3, 4),
            Math.Clamp(x2, 0, 1), Math.Clamp(y2, -3, 4), EaseMode.Out);

    public static EaseCurve Power(float exponent, EaseMode mode)
        => new(CurveKind.Power, Math.Clamp(exponent, 1f, 10f), 0, 0, 0, mode);

    public static EaseCurve Back(float overshoot, EaseMode mode)
        => new(CurveKind.Back, Math.Clamp(overshoot, 0f, 5f), 0, 0, 0, mode);

    /// <summary>
    /// The integer count is stored in the float slot _a and read back with an int cast in Out.
    /// </summary>
    public static EaseCurve Bounce(int bounces, float decay, EaseMode mode)
        => new(CurveKind.Bounce, Math.Clamp(bounces, 1, 8), Math.Clamp(decay, .05f, .95f), 0, 0, mode);

    public static EaseCurve Elastic(float amplitude, float period, EaseMode mode)
        => new(CurveKind.Elastic, Math.Clamp(amplitude, 1f, 5f), Math.Clamp(period, .05f, 2f), 0, 0, mode);

    /// <summary>
    /// Fewer than two samples give Linear; longer input is truncated to 4096, and non-finite
    /// samples become 0. Values are otherwise kept as given.
    /// </summary>
    public static EaseCurve FromTable(IReadOnlyList<float> samples)
    {
        if (samples.Count < 2)
            return Linear;
        var result = new float[Math.Min(samples.Count, MaxTableSamples)];
        for (int i = 0; i < result.Length; i++)
            result[i] = float.IsFinite(samples[i]) ? samples[i] : 0;
        return new EaseCurve(result);
    }

    /// <summary>Exports an immutable fixed-size LUT.</summary>
    public EaseCurve Bake(int size = 256)
    {
        // Sample i is taken at i/(size-1): size 3 samples t = 0, 0.5 and 1. The result is a Table
        // curve and no longer a Bezier.
        size = Math.Clamp(size, 2, MaxTableSamples);
        var table = new float[size];
        for (int i = 0; i < size; i++)
            table[i] = EvaluateExact(i / (float)(size - 1));
        return new EaseCurve(table);
    }

    /// <summary>
    /// Fast runtime sample. Bezier curves use a lazily built LUT; imported
    /// tables are resampled from their authored values.
    /// </summary>
    public float Evaluate(float t)
    {
        // NaN maps to 0; everything else is clamped into [0,1].
        t = float.IsNaN(t) ? 0 : Math.Clamp(t, 0, 1);
        return Kind switch
        {
            CurveKind.Legacy => LegacyEase(_legacy, t),
            CurveKind.Bezier => Lookup(_lut ??= BuildBezierLut(), t),
            CurveKind.Table => Lookup(_table!, t),
            _ => Procedural(t)
        };
    }

    /// <summary>High precision sample used by LUT export.</summary>
    public float EvaluateExact(float t)
    {
        // Only Bezier differs from Evaluate here, solving the curve instead of reading the LUT.
        t = float.IsNaN(t) ? 0 : Math.Clamp(t, 0, 1);
        return Kind switch
        {
            CurveKind.Bezier => SolveBezier(t),
            _ => Evaluate(t)
        };
    }

    /// <summary>
    /// At t = 0.5 EaseIn gives 0.25, EaseOut 0.75, and EaseInOut, the smoothstep 3t²−2t³, gives
    /// 0.5.
    /// </summary>
    public static float LegacyEase(Easing easing, float t)
    {
        t = Math.Clamp(t, 0, 1);
        return easing switch
        {
            Easing.EaseIn => t * t,
            Easing.EaseOut => 1 - (1 - t) * (1 - t),
            Easing.EaseInOut => t * t * (3 - 2 * t),
            _ => t
        };
    }

    private static float Lookup(float[] table, float t)
    {
        // With 257 entries, t = 0.5 gives scaled 128 and frac 0; t = 1 lands on the last index and
        // returns the final entry directly.
        float scaled = t * (table.Length - 1);
        int index = (int)scaled;
        if (index >= table.Length - 1)
            return table[^1];
        float frac = scaled - index;
        return table[index] + (table[index + 1] - table[index]) * frac;
    }

    /// <summary>
    /// Scores each preset by summed squared difference at t = 0.1..0.9; a strict less-than keeps
    /// the earlier enum value on ties.
    /// </summary>
    public Easing NearestLegacy()
    {
        if (IsLegacy)
            return _legacy;
        Easing best = Easing.EaseInOut;
        float bestScore = float.MaxValue;
        foreach (Easing e in Enum.GetValues<Easing>())
        {
            float score = 0;
            for (int i = 1; i < 10; i++)
            {
                float t = i / 10f;
                float d = Evaluate(t) - LegacyEase(e, t);
                score += d * d;
            }
            if (score < bestScore)
            {
                bestScore = score;
                best = e;
            }
        }
        return best;
    }

    public bool Equals(EaseCurve? other) =>
        other != null && (ReferenceEquals(this, other) || ToCode() == other.ToCode());

    public override bool Equals(object? obj) => Equals(obj as EaseCurve);
    public override int GetHashCode() => ToCode().GetHashCode();
    public override string ToString() => ToCode();
    /// <summary>
    /// A null left side equals only a null right side.
    /// </summary>
    public static bool operator ==(EaseCurve? left, EaseCurve? right) => left?.Equals(right) ?? right is null;
    public static bool operator !=(EaseCurve? left, EaseCurve? right) => !(left == right);

    private float[] BuildBezierLut()
    {
        var table = new float[LutSize];
        for (int i = 0; i < LutSize; i++)
            table[i] = SolveBezier(i / (float)(LutSize - 1));
        // The endpoints are pinned exactly so the solver's tolerance cannot leave small offsets at
        // t = 0 and t = 1.
        table[0] = 0;
        table[^1] = 1;
        return table;
    }

    /// <summary>
    /// One axis of a cubic Bezier whose end points are fixed at 0 and 1, with control values p1 and
    /// p2.
    /// </summary>
    private static float Cubic(float u, float p1, float p2)
    {
        float omt = 1 - u;
        return 3 * omt * omt * u * p1 + 3 * omt * u * u * p2 + u * u * u;
    }

    /// <summary>
    /// Derivative of Cubic with respect to u, used as the Newton slope.
    /// </summary>
    private static float CubicSlope(float u, float p1, float p2)
    {
        float omt = 1 - u;
        return 3 * omt * omt * p1 + 6 * omt * u * (p2 - p1) + 3 * u * u * (1 - p2);
    }

    /// <summary>Newton followed by bisection: finite, monotonic x->time inverse.</summary>
    private float SolveBezier(float x)
    {
        float guess = x;
        for (int i = 0; i < 8; i++)
        {
            float error = Cubic(guess, _a, _c) - x;
            if (MathF.Abs(error) < 1e-6f)
                return Cubic(guess, _b, _d);
            float slope = CubicSlope(guess, _a, _c);
            if (MathF.Abs(slope) < 1e-6f)
                break;
            guess = Math.Clamp(guess - error / slope, 0, 1);
        }

        float low = 0, high = 1, u = x;
        for (int i = 0; i < 40; i++)
        {
            float cx = Cubic(u, _a, _c);
            if (MathF.Abs(cx - x) < 1e-6f)
                break;
            if (cx < x) low = u;
            else high = u;
            u = (low + high) / 2;
        }
        return Cubic(u, _b, _d);
    }

    /// <summary>
    /// In mirrors Out as 1−Out(1−t). InOut runs In compressed into the first half and Out into the
    /// second; every Out returns 0 at t = 0, so both halves meet at 0.5.
    /// </summary>
    private float Procedural(float t) => _mode switch
    {
        EaseMode.In => 1 - Out(1 - t),
        EaseMode.InOut => t < .5f ? (1 - Out(1 - 2 * t)) / 2 : (1 + Out(2 * t - 1)) / 2,
        _ => Out(t)
    };

    private float Out(float t) => Kind switch
    {
        CurveKind.Power => 1 - MathF.Pow(1 - t, _a),
        CurveKind.Back => BackOut(t, _a),
        CurveKind.Bounce => BounceOut(t, (int)_a, _b),
        CurveKind.Elastic => ElasticOut(t, _a, _b),
        _ => t
    };

    /// <summary>
    /// Gives 0 at t = 0 and 1 at t = 1, rising above 1 in between when overshoot is positive.
    /// </summary>
    private static float BackOut(float t, float overshoot)
    {
        float u = t - 1;
        return 1 + (overshoot + 1) * u * u * u + overshoot * u * u;
    }

    private static float BounceOut(float t, int bounces, float decay)
    {
        // r = sqrt(decay) scales each bounce's width, while decay scales its depth, so height
        // stays proportional to width squared.
        float r = MathF.Sqrt(decay), total = 0, step = 1;
        for (int i = 1; i <= bounces; i++)
        {
            step *= r;
            total += step;
        }

        // The first rise plus bounce widths 2·first·rⁱ sum to 1. With one bounce and decay 0.25, r
        // is 0.5 and first is 0.5.
        float first = 1 / (1 + 2 * total);
        if (t <= first)
            return (t / first) * (t / first);

        t -= first;
        step = 1;
        float amp = 1;
        for (int i = 1; i <= bounces; i++)
        {
            step *= r;
            amp *= decay;
            float width = 2 * first * step;
            if (t <= width)
            {
                float local = 2 * (t / width) - 1;
                // At a bounce's midpoint local is 0, so the value dips to 1−decayⁱ; in the example
                // above t = 0.75 gives 0.75.
                return 1 - amp * (1 - local * local);
            }
            t -= width;
        }
        // Reached only when rounding leaves t just past the last bounce.
        return 1;
    }

    private static float ElasticOut(float t, float amplitude, float period)
    {
        // Returns exactly 1 at the end, since the formula only approaches 1.
        if (t >= 1)
            return 1;
        // Amplitude is clamped to at least 1, so Asin(1/amplitude) is defined; this phase makes
        // the curve start at exactly 0.
        float phase = period / (2 * MathF.PI) * MathF.Asin(1 / amplitude);
        return amplitude * MathF.Pow(2, -10 * t) * MathF.Sin((t - phase) * (2 * MathF.PI) / period) + 1;
    }
}
