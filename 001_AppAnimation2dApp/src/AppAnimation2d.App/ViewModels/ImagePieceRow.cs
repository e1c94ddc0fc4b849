/*
 * One piece-list row for a bone, holding the editable name, a depth dropdown index, count text and
 * an empty flag, plus the bone index, pixel count and swatch. Depth maps the dropdown index back
 * to 1, 0 or -1.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppAnimation2d.App.ViewModels;

/// <summary>PieceList 的一行：一个 bone 的名称、色块、图层与归属计数。</summary>
public sealed partial class ImagePieceRow : ObservableObject
{
    /// <summary>下拉选项索引：前景 0、中间层 1、背景 2。</summary>
    public const int Front = 0;
    public const int Level = 1;
    public const int Behind = 2;

    [ObservableProperty]
    private string _name;

    /// <summary>索引对下拉选项</summary>
    [ObservableProperty]
    private int _depthChoice;

    [ObservableProperty]
    private string _countText;

    [ObservableProperty]
    private bool _isEmpty;

    public ImagePieceRow(int bone, string name, int depth, IBrush? color)
    {
        _name = name;
        // 导入时按源档深度预填图层
        _depthChoice = depth > 0 ? Front : (depth < 0 ? Behind : Level);
        _countText = string.Empty;
        Bone = bone;
        // -1 marks that no count has been computed yet.
        Count = -1;
        Color = color;
    }

    /// <summary>取样 bone 下标。</summary>
    public int Bone { get; }

    /// <summary>归属像素数；-1 = 扫描还没跑。</summary>
    public int Count { get; set; }

    /// <summary>色块；null = 透明。</summary>
    public IBrush? Color { get; }

    /// <summary>把下拉索引翻成深度值（前景=1, 中间层=0, 背景=-1）。</summary>
    public int Depth => DepthChoice switch
    {
        Front => 1,
        Behind => -1,
        _ => 0,
    };
}
