/*
 * Turns SVG presentation attributes and CSS into cascaded paint state. ParseCss and
 * ParseDeclarations build property maps with lowercase names, and Apply layers one such map over a
 * parent SvgPaint. Apply hands fill and stroke values to PaintOf, colours to Color, and numbers
 * and lengths to Number and Length. Colours are packed as 0xAARRGGBB, and a gradient reference is
 * kept as an id next to a grey placeholder colour.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace AppAnimation2d.Core.Import;

/// <summary>Resolved <c>fill</c>/<c>stroke</c> as it cascades: <c>FillRef</c>/<c>StrokeRef</c>
/// carry an unresolved <c>url(#id)</c> paint server (a gradient).</summary>
public sealed record SvgPaint(
    uint? Fill, uint? Stroke, float StrokeWidth, float Opacity, bool EvenOdd, bool Hidden,
    string? FillRef, string? StrokeRef, float FillOpacity = 1f, float StrokeOpacity = 1f)
{
    /// <summary>
    /// The starting paint that Apply cascades over: opaque black fill, no stroke, width 1, full
    /// opacity, nonzero fill rule and visible.
    /// </summary>
    public static readonly SvgPaint Default = new(0xFF000000, null, 1f, 1f, false, false, null, null);
}

/// <summary>Paint and style parsing.</summary>
public static partial class SvgStyle
{
    /// <summary>
    /// Case-insensitive lookup of a small set of CSS colour keywords as 0xAARRGGBB; "transparent"
    /// is the only entry with zero alpha.
    /// </summary>
    private static readonly Dictionary<string, uint> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = 0xFF000000, ["white"] = 0xFFFFFFFF, ["red"] = 0xFFFF0000, ["green"] = 0xFF008000,
        ["blue"] = 0xFF0000FF, ["yellow"] = 0xFFFFFF00, ["gray"] = 0xFF808080, ["grey"] = 0xFF808080,
        ["orange"] = 0xFFFFA500, ["purple"] = 0xFF800080, ["pink"] = 0xFFFFC0CB, ["brown"] = 0xFFA52A2A,
        ["cyan"] = 0xFF00FFFF, ["magenta"] = 0xFFFF00FF, ["lime"] = 0xFF00FF00, ["navy"] = 0xFF000080,
        ["teal"] = 0xFF008080, ["silver"] = 0xFFC0C0C0, ["maroon"] = 0xFF800000, ["olive"] = 0xFF808000,
        ["transparent"] = 0x00000000,
    };

    /// <summary><c>.class { prop: value; }</c> rules from a <c>&lt;style&gt;</c> block --
    /// class selectors only; tag, id and compound selectors are skipped.</summary>
    public static Dictionary<string, Dictionary<string, string>> ParseCss(string css)
    {
        var rules = new Dictionary<string, Dictionary<string, string>>();
        // Each match is one "selectors { declarations }" block: group 1 holds the comma-separated
        // selector list and group 2 the body.
        foreach (Match rule in CssRule().Matches(css))
        {
            var props = ParseDeclarations(rule.Groups[2].Value);
            foreach (string sel in rule.Groups[1].Value.Split(','))
            {
                string s = sel.Trim();
                // Keeps only selectors that begin with a dot and contain no space or colon, so
                // "p", "#id", ".a .b" and ".a:hover" are dropped.
                if (!s.StartsWith('.') || s.Contains(' ') || s.Contains(':')) continue;
                // Keyed by the selector without its dot. A class named in several rules shares one
                // merged bucket, and a later rule's value for the same property wins.
                if (!rules.TryGetValue(s[1..], out var bucket)) rules[s[1..]] = bucket = new();
                foreach (var (prop, value) in props) bucket[prop] = value;
            }
        }
        return rules;
    }

    /// <summary>Presentation properties from an inline <c>style="…"</c>.</summary>
    public static Dictionary<string, string> ParseDeclarations(string text)
    {
        var props = new Dictionary<string, string>();
        foreach (string decl in text.Split(';'))
        {
            int i = decl.IndexOf(':');
            // A declaration with no colon, or one that starts with it, is skipped. Property names
            // are lowercased for lookup, values are only trimmed, and a repeated property keeps
            // its last value.
            if (i > 0) props[decl[..i].Trim().ToLowerInvariant()] = decl[(i + 1)..].Trim();
        }
        return props;
    }

    /// <summary>Cascade <paramref name="props"/> over <paramref name="parent"/>.</summary>
    public static SvgPaint Apply(SvgPaint parent, Dictionary<string, string> props)
    {
        // The gradient references and Hidden are reset rather than inherited, so only this
        // element's own props set them; an inherited url fill therefore arrives as the grey
        // placeholder colour without its id.
        var paint = parent with { FillRef = null, StrokeRef = null, Hidden = false };
        if (props.TryGetValue("display", out string? display) && display == "none")
            paint = paint with { Hidden = true };
        if (props.TryGetValue("visibility", out string? visibility) && visibility is "hidden" or "collapse")
            paint = paint with { Hidden = true };
        if (props.TryGetValue("fill", out string? fill)) paint = PaintOf(fill, paint, true);
        if (props.TryGetValue("stroke", out string? stroke)) paint = PaintOf(stroke, paint, false);
        // Inherited apart from the colour, so a child's own fill still takes a group's fill-opacity.
        if (props.TryGetValue("fill-opacity", out string? fillOpacity) && Number(fillOpacity) is { } fo)
            paint = paint with { FillOpacity = Math.Clamp(fo, 0f, 1f) };
        if (props.TryGetValue("stroke-opacity", out string? strokeOpacity) && Number(strokeOpacity) is { } so)
            paint = paint with { StrokeOpacity = Math.Clamp(so, 0f, 1f) };
        // Opacity multiplies into the inherited value instead of replacing it: a group at 0.5
        // holding an element at 0.5 yields 0.25, whereas fill-opacity and stroke-opacity
        // overwrite.
        if (props.TryGetValue("opacity", out string? opacity) && Number(opacity) is { } op)
            paint = paint with { Opacity = paint.Opacity * Math.Clamp(op, 0f, 1f) };
        // A percentage or unparseable width leaves the inherited width unchanged.
        if (props.TryGetValue("stroke-width", out string? strokeWidth) && Length(strokeWidth) is { } sw)
            paint = paint with { StrokeWidth = sw };
        // Any value other than "evenodd", including "nonzero", clears the flag.
        if (props.TryGetValue("fill-rule", out string? rule)) paint = paint with { EvenOdd = rule == "evenodd" };
        return paint;
    }

    private static SvgPaint PaintOf(string value, SvgPaint paint, bool isFill)
    {
        string v = value.Trim();
        if (v.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
        {
            // Strips "url(", the closing parenthesis, quotes and the hash, so "url('#g1')" becomes
            // "g1".
            string id = v.Trim()[4..].TrimEnd(')').Trim('\'', '"', ' ').TrimStart('#');
            return isFill
                ? paint with { Fill = 0xFF808080, FillRef = id }
                : paint with { Stroke = 0xFF808080, StrokeRef = id };
        }
        // currentColor and unparseable colours keep the inherited value, while "none" sets the
        // channel to null.
        if (v == "currentColor") return paint;
        uint? color = v == "none" ? null : Color(v);
        if (v != "none" && color is null) return paint;
        return isFill ? paint with { Fill = color } : paint with { Stroke = color };
    }

    /// <summary>A CSS color: named, <c>#rgb</c>, <c>#rgba</c>, <c>#rrggbb</c>,
    /// <c>#rrggbbaa</c> or <c>rgb/rgba(…)</c>. Both hex and rgb channels are 0-255.</summary>
    public static uint? Color(string text)
    {
        string c = text.Trim();
        if (c.StartsWith('#'))
        {
            string h = c[1..];
            // Short forms double each digit, so "#abc" becomes "aabbcc" and "#abcd" becomes
            // "aabbccdd".
            if (h.Length is 3 or 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
            if (h.Length == 6 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb))
                return 0xFF000000 | rgb;
            // Moves the alpha byte from the end to the top: #11223344 gives 0x44112233.
            if (h.Length == 8 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba))
                return (rgba << 24) | (rgba >> 8);                              // #rrggbbaa -> 0xAARRGGBB
            // Any other digit count, or non-hex digits, yields null.
            return null;
        }
        Match m = RgbCall().Match(c);
        if (m.Success)
        {
            // Channels may be separated by commas, spaces or a slash; fewer than three yields
            // null.
            string[] p = m.Groups[1].Value.Split([',', ' ', '/'], StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 3) return null;
            uint r = Channel(p[0]), g = Channel(p[1]), b = Channel(p[2]);
            // The optional fourth value is a 0 to 1 fraction scaled to a byte: 0.5 gives 127.5,
            // which MathF.Round takes to the even 128. A missing or unparseable alpha stays 255.
            int a = p.Length > 3 && Number(p[3]) is { } af ? (int)Math.Clamp(MathF.Round(af * 255f), 0, 255) : 255;
            return ((uint)a << 24) | (r << 16) | (g << 8) | b;
        }
        // Anything else is tried as a named colour, and an unknown name gives null.
        return Named.TryGetValue(c, out uint named) ? named : null;
    }

    /// <summary>
    /// Percentages scale by 2.55 ("50%" gives 128) and plain values are rounded; both clamp to
    /// 0-255, and unparseable text counts as 0.
    /// </summary>
    private static uint Channel(string s) => s.EndsWith('%')
        ? (uint)Math.Clamp(MathF.Round((Number(s[..^1]) ?? 0f) * 2.55f), 0, 255)
        : (uint)Math.Clamp(MathF.Round(Number(s) ?? 0f), 0, 255);

    /// <summary><c>fill-opacity</c>/<c>stroke-opacity</c> scale the paint's alpha.</summary>
    public static uint WithAlpha(uint color, float opacity) =>
        ((uint)Math.Clamp(MathF.Round((color >> 24) * Math.Clamp(opacity, 0f, 1f)), 0, 255) << 24) | (color & 0x00FFFFFFu);

    /// <summary>
    /// Parses with the invariant culture and returns null for NaN and infinities, as it does for
    /// text that does not parse.
    /// </summary>
    public static float? Number(string s) =>
        float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && float.IsFinite(v) ? v : null;

    public static float? Length(string s)
    {
        string t = s.Trim().ToLowerInvariant();
        if (t.EndsWith('%')) return null;                                       // no viewport to resolve against
        // A two-character suffix counts as the unit only when the last character is a letter:
        // "12px" has the unit px, while "5x" leaves an empty number and returns null.
        string unit = t.Length >= 2 && char.IsLetter(t[^1]) ? t[^2..] : "";
        if (Number(unit.Length > 0 ? t[..^2] : t) is not { } v) return null;
        // Absolute units become user units at 96 per inch, so "72pt" and "1in" both give 96. px
        // and unlisted units such as em pass the number through unchanged.
        return unit switch
        {
            "pt" => v * 96f / 72f,
            "pc" => v * 16f,
            "mm" => v * 96f / 25.4f,
            "cm" => v * 96f / 2.54f,
            "in" => v * 96f,
            _ => v,
        };
    }

    /// <summary>
    /// Selector text runs up to the first '{', and the body stops at the first '}'.
    /// </summary>
    [GeneratedRegex(@"([^{}]+)\{([^}]*)\}")] private static partial Regex CssRule();
    /// <summary>
    /// Anchored and case-insensitive, so the whole trimmed value must be a single rgb( or rgba(
    /// call.
    /// </summary>
    [GeneratedRegex(@"^rgba?\s*\(([^)]*)\)$", RegexOptions.IgnoreCase)] private static partial Regex RgbCall();
}
