/*
 * Wraps a pose pad as a button in the pad list. Id, Name, Glyph and Summary are read from the pad
 * on every access, so they are never cached. After a pad is edited, Refresh must be called so
 * bindings pick up the new name and summary.
 */
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core.Puppeteer;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// 姿勢パッドのボタン項目。表示名・まとめの行・絵文字はパッドの定義から作る
/// 表示の状態である。
/// </summary>
public sealed class PuppeteerPadItem : ObservableObject
{
    public PuppeteerPadItem(PosePad pad)
    {
        Pad = pad;
    }

    /// <summary>対応する姿勢パッド。</summary>
    public PosePad Pad { get; }

    /// <summary>パッドの番号。</summary>
    public int Id => Pad.Id;

    /// <summary>パッドの表示名。</summary>
    public string Name => Pad.Name;

    /// <summary>ボタンの絵文字。格子は ◎、スライダは ━、回転は ◐。</summary>
    public string Glyph => Pad.IsCyclic ? "◐" : Pad.IsSlider ? "━" : "◎";

    /// <summary>ボタン内の、目盛りと対象の数の小見出し。</summary>
    public string Summary => Pad.IsCyclic
        ? Loc.F("pad.summary.turn", Pad.Columns, Pad.Targets.Count)
        : Pad.IsSlider
            ? Loc.F("pad.summary.slider", Pad.Columns, Pad.Targets.Count)
            : Loc.F("pad.summary.grid", Pad.Columns, Pad.Rows, Pad.Targets.Count);

    /// <summary>名前や設定の編集を反映する。</summary>
    public void Refresh()
    {
        // Only Name and Summary are announced here. Id and Glyph are not.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Summary));
    }
}
