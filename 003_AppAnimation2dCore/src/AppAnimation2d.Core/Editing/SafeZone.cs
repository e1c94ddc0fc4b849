/*
 * Holds a fixed list of safe-zone presets as edge fractions, looks them up by id and falls back to
 * the none entry, picks a default id for a canvas preset, and turns a zone into a pixel rectangle.
 * For example, tiktok on 1080x1920 gives X 64.8, Top 153.6, width 1080*(1-0.06-0.14)=864 and
 * height 1920*(1-0.08-0.20)=1382.4.
 */
namespace AppAnimation2d.Core;

/// <summary>
/// 安全区预设:画面四边各有一部分可能被发布平台的界面元素遮住,
/// 以占画面宽度/高度的比例表示。
/// </summary>
/// <param name="Id">预设的标识。</param>
/// <param name="Left">左边占宽度的比例。</param>
/// <param name="Top">上边占高度的比例。</param>
/// <param name="Right">右边占宽度的比例。</param>
/// <param name="Bottom">下边占高度的比例。</param>
public sealed record SafeZone(string Id, float Left, float Top, float Right, float Bottom)
{
    public const string NoneId = "none";

    /// <summary>所有预设;第一项是"none"(无安全区)。</summary>
    public static IReadOnlyList<SafeZone> All { get; } =
    [
        new(NoneId, 0f, 0f, 0f, 0f),
        new("tv", 0.10f, 0.10f, 0.10f, 0.10f),
        new("tiktok", 0.06f, 0.08f, 0.14f, 0.20f),
        new("shorts", 0.05f, 0.08f, 0.15f, 0.20f),
        new("reels", 0.05f, 0.10f, 0.13f, 0.18f),
        new("stories", 0.05f, 0.13f, 0.05f, 0.13f),
    ];

    public bool IsNone => Id == NoneId;

    /// <summary>
    /// A null or unknown id yields All[0], the none preset; matching is exact and case-sensitive.
    /// </summary>
    public static SafeZone Find(string id)
    {
        foreach (var zone in All)
        {
            if (zone.Id == id) return zone;
        }
        return All[0];
    }

    /// <summary>画布预设对应的默认安全区:同名的平台预设取同名安全区,
    /// Video 和 Cinema 组取 "tv",其余(包括没有预设)为 "none"。</summary>
    public static string ForPreset(CanvasPreset? preset) => preset?.Id switch
    {
        "tiktok" or "shorts" or "reels" or "stories" => preset.Id,
        null => NoneId,
        _ => preset.Group is CanvasPresetGroup.Video or CanvasPresetGroup.Cinema ? "tv" : NoneId,
    };

    /// <summary>在 width x height 的画面中的安全矩形(左上角、宽度、高度)。</summary>
    public (float X, float Top, float Width, float Height) Rect(int width, int height) =>
        (width * Left, height * Top, width * (1 - Left - Right), height * (1 - Top - Bottom));
}
