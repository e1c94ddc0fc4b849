/*
 * Holds the bucket fill settings, keeps a preset button lit while the settings equal that preset,
 * and shows the outcome of the last fill. Picking a preset applies its options under a syncing
 * flag, then lights only that button. Editing any setting by hand rechecks FillPresets.Match and
 * lights the matching preset or none. Options is rebuilt from the three fields on each read. A
 * language change refreshes every tooltip and clears the result text.
 */
using Avalonia.Media;
using Avalonia.Media.Transformation;
using CommunityToolkit.Mvvm.ComponentModel;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.App.ViewModels;

/// <summary>油漆桶的档位基础配置 + 操作结果。</summary>
public sealed partial class FillOptionsViewModel : ObservableObject
{
    /// <summary>
    /// True while Apply writes the three settings, so the change hooks skip preset matching on
    /// half-applied values.
    /// </summary>
    private bool _syncing;

    [ObservableProperty] private double gap;
    [ObservableProperty] private bool closeOpenStrokes;
    [ObservableProperty] private bool allowLeak;

    public IReadOnlyList<PresetItem> Presets { get; }

    public FillOptions Options => new((float)Gap, CloseOpenStrokes, AllowLeak);

    /// <summary>结果条有没有内容。</summary>
    public bool HasResult => ResultText.Length > 0;

    [ObservableProperty] private string resultText = "";
    [ObservableProperty] private string resultGlyph = "";
    [ObservableProperty] private bool resultOk = true;

    public FillOptionsViewModel()
    {
        // 档数由 FillPresets.All 定，图标按位置套——两处只隔一个数组下标
        Presets = [.. Enumerable.Range(0, FillPresets.All.Length)
            .Select(i => new PresetItem(i, Pick))];

        // Starts with the first preset applied and lit.
        Pick(Presets[0]);

        // tip 是复合字符串（档名 + tip），换语言时逐档重算
        Loc.Instance.LanguageChanged += () =>
        {
            foreach (var p in Presets)
            {
                p.Refresh();
            }
            ResultText = "";
        };
    }

    /// <summary>用户点档：先落参数再亮态。</summary>
    private void Pick(PresetItem item)
    {
        // Apply runs under the syncing flag, so no matching happens there; Select then lights only
        // the clicked item.
        Apply(item.Preset.Options);
        Select(item);
    }

    /// <summary>只亮 <paramref name="selected"/> 这一档；null 则全灭。</summary>
    private void Select(PresetItem? selected)
    {
        foreach (var p in Presets)
        {
            p.Mark(p == selected);
        }
    }

    private void Edited()
    {
        // Raised on every edit, even during Apply, because Options derives from all three fields.
        OnPropertyChanged(nameof(Options));
        if (_syncing)
        {
            return;
        }
        // A negative match means no preset equals the settings. For example, moving Gap off every
        // preset value turns all buttons dark.
        int match = FillPresets.Match(Options);
        Select(match < 0 ? null : Presets[match]);
    }

    private void Apply(FillOptions options)
    {
        _syncing = true;
        Gap = options.Gap;
        CloseOpenStrokes = options.CloseOpenStrokes;
        AllowLeak = options.AllowLeak;
        _syncing = false;
        // One final Options notification once all three fields hold the new preset.
        OnPropertyChanged(nameof(Options));
    }

    public void Report(BucketResult result)
    {
        // Only Filled and Recolored count as success. Leaked and any other value show the warning
        // glyph, and values other than Leaked use the nothing message.
        bool ok = result is BucketResult.Filled or BucketResult.Recolored;
        ResultGlyph = ok ? "✓" : "⚠";
        ResultOk = ok;
        ResultText = Loc.T(result switch
        {
            BucketResult.Filled => "fill.result.filled",
            BucketResult.Recolored => "fill.result.recolored",
            BucketResult.Leaked => "fill.result.leak",
            _ => "fill.result.nothing",
        });
    }

    partial void OnGapChanged(double value) => Edited();

    partial void OnCloseOpenStrokesChanged(bool value) => Edited();

    partial void OnAllowLeakChanged(bool value) => Edited();

    /// <summary>
    /// HasResult derives from ResultText, so it is raised on each text change, including the clear
    /// on language change.
    /// </summary>
    partial void OnResultTextChanged(string value) => OnPropertyChanged(nameof(HasResult));

    /// <summary>
    /// Must hold at least as many entries as FillPresets.All, since each PresetItem indexes it by
    /// its preset index. A non-null second path adds an extra stroke.
    /// </summary>
    private static readonly (string Main, string? Extra)[] Icons =
    [
        ("M3.5,12 A8.5,8.5 0 1,0 20.5,12 A8.5,8.5 0 1,0 3.5,12 Z", null),
        ("M13.6,3.7 A8.5,8.5 0 1,1 10.4,3.7", null),
        ("M15.6,4.3 A8.5,8.5 0 1,1 8.4,4.3", null),
        ("M18.0,6.0 A8.5,8.5 0 1,1 6.0,6.0", null),
        ("M13.6,3.7 A8.5,8.5 0 1,1 10.4,3.7", "M10.4,3.7 L13.6,3.7"),
        ("M5,15 C3,7 12,3 17,6 C21,9 18,17 11,18 C8,18.6 6,17 7,15", "M7,15 L5,15"),
        ("M4,4 H20 V20 H4 Z", null),
    ];
}
