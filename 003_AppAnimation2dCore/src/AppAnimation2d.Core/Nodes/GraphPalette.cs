/*
 * Holds two fixed ARGB color sets for the signal graph and picks one from the theme setting and
 * the app's light or dark mode. Adapt darkens bright colors only on the light palette, using the
 * same relative luminance that Contrast compares. Parse and Name turn a theme into lowercase text
 * and back, and any unknown text becomes auto.
 */
namespace AppAnimation2d.Core.Nodes;
/// <summary>신호선 그래프의 색 묶음. 어떤 테마든 색은 이것만 읽는다(요건서 8.2·13).</summary>
public sealed record GraphPalette(bool IsLight,
    uint Canvas, uint Inside, uint Dot, uint Body, uint Shadow, uint Text, uint Muted, uint Ink, uint Badge,
    uint Tunnel, uint Selection, uint HintBack, uint HintBorder, uint HintText, uint Reject,
    uint MiniBack, uint MiniNode, uint MiniView)
{
    /// <summary>다크.</summary>
    public static readonly GraphPalette Dark = new(
        false, 0xFF0E1427, 0xFF111A32, 0xFF222C4B, 0xFF161F3B, 0x59000000,
        0xFFE6ECFF, 0xFF8A96B8, 0xFFFFFFFF, 0xFF0E1427, 0xFF1C2850, 0xFF3D9BFF,
        0xFF0E1427, 0xFF44527D, 0xFFC9D3F2, 0xFFFF8A8A,
        0xD70E1427, 0xCC8A96B8, 0xFFFFD166);

    /// <summary>라이트 — 밝은 바탕 위의 선명한 잉크.</summary>
    public static readonly GraphPalette Light = new(
        true, 0xFFF3F5FA, 0xFFE7EBF4, 0xFFC9D1E3, 0xFFFFFFFF, 0x1F1B2340,
        0xFF1B2340, 0xFF56627F, 0xFF2A3354, 0xFFFFFFFF, 0xFFDCE3F2, 0xFF1F6FD1,
        0xFFFFFFFF, 0xFFB7C2DC, 0xFF1B2340, 0xFFC62828,
        0xE6FFFFFF, 0xCC56627F, 0xFFD08A00);

    /// <summary>테마 설정과 앱의 현재 모드에서 쓸 팔레트.</summary>
    public static GraphPalette For(GraphTheme theme, bool appIsLight)
        => theme == GraphTheme.Light || (theme == GraphTheme.Auto && appIsLight) ? Light : Dark;

    /// <summary>밝은 바탕에서 보이도록 색을 내린다. 다크는 그대로(요건서 8.2).</summary>
    public uint Adapt(uint argb)
    {
        if (!IsLight || Luminance(argb) <= 0.45) return argb;            // 이미 어두운 색

        // The factor scales luminance toward 0.45, so white (luminance 1.0) gets about 0.671 and
        // each 255 channel becomes 171.
        double factor = Math.Clamp(Math.Sqrt(0.45 / Luminance(argb)), 0.55, 1.0);
        uint r = Channel(argb >> 16, factor), g = Channel(argb >> 8, factor), b = Channel(argb, factor);
        // The alpha byte is kept as it was; only red, green and blue are scaled.
        return (argb & 0xFF000000u) | (r << 16) | (g << 8) | b;
    }

    /// <summary>
    /// Matching is exact, so null, "Light" or empty text all give Auto.
    /// </summary>
    public static GraphTheme Parse(string? text) => text switch
    {
        "light"  => GraphTheme.Light,
        "dark"   => GraphTheme.Dark,
        _        => GraphTheme.Auto
    };

    public static string Name(GraphTheme theme) => theme switch
    {
        GraphTheme.Light => "light",
        GraphTheme.Dark  => "dark",
        _                => "auto"
    };

    /// <summary>대비.</summary>
    public static double Contrast(uint a, uint b)
    {
        double x = Luminance(a), y = Luminance(b);
        // The ratio runs from 1 for equal colors to 21 for black against white.
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    /// <summary>
    /// Alpha is ignored, and Linear masks off the higher bits each shift leaves.
    /// </summary>
    public static double Luminance(uint argb) => 0.2126 * Linear(argb >> 16) + 0.7152 * Linear(argb >> 8) + 0.0722 * Linear(argb);

    private static double Linear(uint channel)
    {
        double value = (channel & 0xFF) / 255.0;
        // This is the sRGB curve from 0–255 to linear light in 0..1.
        return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    private static uint Channel(uint channel, double factor) => (uint)Math.Round((channel & 0xFF) * factor);
}
