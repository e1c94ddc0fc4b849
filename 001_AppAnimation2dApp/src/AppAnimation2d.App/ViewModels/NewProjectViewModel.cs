/*
 * Holds the state of the new-project dialog: format cards grouped by preset group, editable width
 * and height, FPS, duration and white background. The constructor loads the remembered values from
 * settings and selects a card. Picking a card writes its size, and editing the size by hand maps
 * it back to a matching preset card or to the custom card. Build turns the current state into a
 * NewProjectSpec, and Confirm saves the choices before building.
 */
using System.Collections.Generic;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>新建项目对话框的数据：按 平台/制式/视频/图片 分组的画布格式卡片、实时尺寸、FPS / 时长选择。</summary>
public sealed partial class NewProjectViewModel : ObservableObject
{
    private const double ThumbBox = 40; // 缩略图长边（逻辑像素），短边按宽高比缩放
    private readonly FormatCard _custom;
    /// <summary>
    /// Set while Choose writes a preset's size, so the two change handlers do not re-evaluate the
    /// selection partway through.
    /// </summary>
    private bool _syncing; // 选格式卡时改宽高，别让 OnWidthChanged/OnHeightChanged 把选中状态重算掉

    [ObservableProperty] private FormatCard selected = null!;
    [ObservableProperty] private decimal? width;
    [ObservableProperty] private decimal? height;
    [ObservableProperty] private int fps;
    [ObservableProperty] private int seconds;
    [ObservableProperty] private bool white;

    public NewProjectViewModel()
    {
        var groups = new List<FormatGroup>();
        foreach (var g in Enum.GetValues<CanvasPresetGroup>()) groups.Add(BuildGroup(g));
        _custom = new FormatCard(null, Loc.T("format.custom"));
        // Relies on at least one group existing. The custom card goes into the last group in enum
        // order.
        groups[^1].Cards.Add(_custom); // 「自定义」排在「图片」组末尾
        Groups = groups;

        var settings = SettingsService.Current;
        Fps = ProjectTime.ClampFps(settings.OutputFps); // FPS 沿用上次新建时的选择
        Seconds = settings.NewProjectSeconds;
        White = settings.NewProjectWhite;
        // Falls back to the hd1080 card when nothing is remembered or the remembered id no longer
        // matches a card. keepFps is true so the remembered FPS survives.
        Choose(FindCard(settings.NewProjectPreset) ?? FindCard("hd1080"), true);
    }

    public IReadOnlyList<FormatGroup> Groups { get; }
    public IReadOnlyList<int> FpsChoices => NewProjectSpec.FpsChoices;
    public IReadOnlyList<int> SecondChoices => NewProjectSpec.SecondChoices;

    [RelayCommand]
    private void Select(FormatCard card) { if (card is not null) Choose(card, false); }

    [RelayCommand]
    private void Rotate() => (Width, Height) = (Height, Width);

    /// <summary>当前格式 + 宽高 + FPS + 时长 → 建项目参数（不落盘；测试与预览都走它）。</summary>
    public NewProjectSpec Build() => new(
        (int)(Width ?? 1920), (int)(Height ?? 1080), Fps, Seconds, White,
        SafeZone.ForPreset(Selected?.Preset));

    /// <summary>确认对话框时调用：记住这次格式 / FPS / 时长 / 白底，下次接着用。</summary>
    public NewProjectSpec Confirm()
    {
        Remember();
        return Build();
    }

    /// <summary>落盘「记住的格式 / 时长 / 白底 / 导出 FPS」（弹窗确认会 Confirm()；项目确认不弹窗，也调它）。</summary>
    public void Remember()
    {
        // Saving a null id makes the next dialog fall back to the hd1080 default in the
        // constructor.
        string? id = Selected?.Preset?.Id; // null = 自定义
        SettingsService.UpdateAsync(s => s with
        {
            NewProjectPreset = id, NewProjectSeconds = Seconds,
            NewProjectWhite = White, OutputFps = Fps,
        });
    }

    private void Choose(FormatCard card, bool keepFps)
    {
        Mark(card);
        var p = card.Preset;
        if (p is null) return; // 自定义：保留当前宽高
        _syncing = true;
        Width = p.Width;
        Height = p.Height;
        _syncing = false;
        // Only a user pick changes FPS. The constructor keeps the remembered value.
        if (!keepFps) Fps = p.Fps; // 换格式把 FPS 跟着换（图片是 30），记住的 FPS 留给后续的新项目
    }

    partial void OnWidthChanged(decimal? value) => SyncCard();

    partial void OnHeightChanged(decimal? value) => SyncCard();

    /// <summary>手改宽高后，看下是不是撞上某个预设（要是两个尺寸一样退回第一个也没关系）。</summary>
    private void SyncCard()
    {
        if (_syncing) return;
        var p = Selected?.Preset;
        // Keeps the current card while its size still matches, so presets sharing a size are not
        // swapped for the first one found.
        if (p is not null && p.Width == (int)(Width ?? 0) && p.Height == (int)(Height ?? 0)) return;
        var match = CanvasPresets.FindBySize((int)(Width ?? 0), (int)(Height ?? 0));
        Mark(match is null ? _custom : FindCard(match.Id));
    }

    private void Mark(FormatCard card)
    {
        // Clears the old card first, so at most one card shows as selected.
        if (Selected is not null) Selected.IsSelected = false;
        card.IsSelected = true;
        Selected = card;
    }

    private FormatCard? FindCard(string? id)
        => id is null ? null : Groups.SelectMany(g => g.Cards).FirstOrDefault(c => c.Preset?.Id == id);

    private static FormatGroup BuildGroup(CanvasPresetGroup group)
    {
        var cards = new List<FormatCard>();
        foreach (var p in CanvasPresets.All)
            if (p.Group == group) cards.Add(new FormatCard(p, FormatNames.Name(p)));
        return new FormatGroup(Loc.T("format.group." + group), cards);
    }

    public sealed class FormatGroup(string title, List<FormatCard> cards)
    {
        public string Title { get; } = title;
        public List<FormatCard> Cards { get; } = cards;
    }

    /// <summary>一张格式卡片。</summary>
    public sealed partial class FormatCard(CanvasPreset? preset, string name) : ObservableObject
    {
        [ObservableProperty] private bool isSelected;

        public CanvasPreset? Preset { get; } = preset; // null = 自定义
        public string Name { get; } = name;
        /// <summary>「宽 × 高」（像素）。</summary>
        public string SizeText { get; } = preset is null ? "" : $"{preset.Width} × {preset.Height}";
        public string Aspect { get; } = preset?.Aspect ?? "?";
        /// <summary>卡图里画尺寸用的盒子（逻辑像素），长边 <see cref="ThumbBox"/>、短边按宽高比缩放。</summary>
        public double ThumbWidth { get; } = preset is null ? 28 : ThumbBox * Math.Min(1, (double)preset.Width / preset.Height);
        public double ThumbHeight { get; } = preset is null ? 28 : ThumbBox * Math.Min(1, (double)preset.Height / preset.Width);
    }
}
