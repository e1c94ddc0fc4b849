/*
 * Edits a project's canvas size, background colour and view options in a dialog. The project
 * constructor fills the preset and guide-kind lists, loads the current settings into the controls,
 * then builds the anchor grid and colour swatches. The width and height handlers keep the aspect
 * ratio when it is locked and re-select a matching preset. The _loading and _syncing flags make
 * handlers ignore values the code itself writes. On OK, the resize and background change go into
 * one history group, view flags are set afterwards, and the window closes with true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Views;

/// <summary>
/// 画布设置：预设/宽高/背景 + 缩放锚点 + 锁定比例。OK 推一条合并历史。
/// </summary>
public sealed partial class CanvasSettingsWindow : Window
{
    /// <summary>
    /// These stay null under the parameterless constructor, so apply returns early and the guide
    /// buttons do nothing.
    /// </summary>
    private readonly AnimationProject? _project;
    private readonly CanvasSettings? _settings;
    private readonly History? _history;

    private static IReadOnlyList<CanvasPreset> Presets => CanvasPresets.All;

    /// <summary>
    /// Set while code writes control values, so the preset and size handlers ignore those writes.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set while one size box is written from the other, so the follow does not bounce back through
    /// the other box's handler.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Anchor as a 0..1 fraction of the sheet; the 0.5 default matches the centre button, which
    /// starts checked.
    /// </summary>
    private float _anchorX = 0.5f;
    private float _anchorY = 0.5f;
    /// <summary>
    /// Width/height ratio used by the lock; it is rebased when the lock is toggled and in SetSize.
    /// </summary>
    private double _ratio = 16.0 / 9.0;

    public CanvasSettingsWindow()
    {
        InitializeComponent();
    }

    public CanvasSettingsWindow(AnimationProject project) : this()
    {
        Title = Loc.T("canvas.title");
        _project = project;
        _settings = project.Canvas;
        _history = project.History;

        PresetBox.Items.Add(Loc.T("canvas.custom"));
        foreach (CanvasPreset preset in Presets)
            PresetBox.Items.Add(FormatNames.Label(preset));
        GuideKindBox.Items.Add(Loc.T("canvas.guide.vertical"));
        GuideKindBox.Items.Add(Loc.T("canvas.guide.horizontal"));
        GuideKindBox.SelectedIndex = 0;
        Load(_settings);
        InitSize(project);
        InitSwatches();
    }

    /// <summary>读取画布设置显示。</summary>
    private void Load(CanvasSettings s)
    {
        _loading = true;
        WidthBox.Value = s.Width;
        HeightBox.Value = s.Height;
        // A transparent canvas shows white, so unchecking transparency starts from white.
        BackgroundBox.Text = s.IsTransparent
            ? "#FFFFFF"
            : "#" + (s.Background & 0xFFFFFFu).ToString("X6", CultureInfo.InvariantCulture);
        TransparentBox.IsChecked = s.IsTransparent;
        RulersBox.IsChecked = s.ShowRulers;
        ShowGuidesBox.IsChecked = s.ShowGuides;
        SnapBox.IsChecked = s.SnapToGuides;
        // Still under _loading, so selecting the preset does not call SetSize.
        PresetBox.SelectedIndex = PresetIndex(s.Width, s.Height);
        _loading = false;
    }

    /// <summary>0 = 自定义，1..N = Presets[i-1]。</summary>
    private static int PresetIndex(int width, int height)
    {
        for (int i = 0; i < Presets.Count; i++)
            if (Presets[i].Width == width && Presets[i].Height == height) return i + 1;
        return 0;
    }

    private void OnPresetChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Index 0 is "custom" and gives i = -1, which changes nothing.
        int i = PresetBox.SelectedIndex - 1;
        if (_loading || i < 0) return;
        SetSize(Presets[i].Width, Presets[i].Height);
    }

    private void OnAddGuideClick(object? sender, RoutedEventArgs e)
    {
        // The first guide-kind entry is vertical, so index 0 passes true.
        _settings?.AddGuide(GuideKindBox.SelectedIndex == 0, (float)(GuidePosBox.Value ?? 0));
    }

    private void OnClearGuidesClick(object? sender, RoutedEventArgs e)
    {
        _settings?.ClearGuides();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>确认：应用并记为一条可撤销历史。</summary>
    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        if (_settings == null || _history == null || _project == null) return;

        // The resize and background are recorded as one undoable step; SetView is called after the
        // group closes.
        using (_history.Group())
        {
            ApplySize();
            _settings.SetBackground(TransparentBox.IsChecked == true
                ? 0x00FFFFFFu
                : ParseBackground(BackgroundBox.Text, _settings.IsTransparent ? 0xFFFFFFFFu : _settings.Background));
        }
        _settings.SetView(RulersBox.IsChecked == true, ShowGuidesBox.IsChecked == true,
            SnapBox.IsChecked == true);
        Close(true);
    }

    /// <summary>解析文本框的背景色；格式错误回退原值。</summary>
    private static uint ParseBackground(string? text, uint fallback)
    {
        // Spaces and a leading '#' are dropped, so " #FF8800" and "ff8800" parse alike.
        string hex = (text ?? "").Trim().TrimStart('#');
        if (hex.Length != 6 || !uint.TryParse(hex, NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out uint rgb)) return fallback;
        // Alpha is forced opaque: "#336699" gives 0xFF336699.
        return 0xFF000000u | rgb;
    }

    // ---------- 缩放画布 ----------

    /// <summary>初始化尺寸相关控件：比例基准、摄像机勾选可见性、锚点九宫格。</summary>
    private void InitSize(AnimationProject project)
    {
        _ratio = (double)project.Canvas.Width / project.Canvas.Height;
        // Toggling the lock rebases the ratio on the boxes' current values, so the shape now shown
        // is the one kept.
        LockBox.IsCheckedChanged += (_, _) => _ratio = CurrentRatio();
        CameraBox.IsVisible = project.HasCamera;
        // Row by row this yields anchors (0,0), (0.5,0), (1,0) … (1,1).
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < 3; x++)
                AnchorGrid.Children.Add(AnchorButton(x / 2f, y / 2f));
    }

    /// <summary>一个锚点按钮（x/y 取 0..1，选中即设锚点）。</summary>
    private RadioButton AnchorButton(float x, float y)
    {
        var button = new RadioButton { GroupName = "anchor" };
        button.Classes.Add("chip");
        button.Width = 30;
        button.Height = 30;
        button.Content = "●";
        button.IsChecked = x == 0.5f && y == 0.5f;
        ToolTip.SetTip(button, Loc.T("canvas.anchor.point"));
        button.IsCheckedChanged += (_, _) =>
        {
            // The handler also fires when this button is unchecked by another; only the newly
            // checked one sets the anchor.
            if (button.IsChecked != true) return;
            _anchorX = x;
            _anchorY = y;
        };
        return button;
    }

    private double CurrentRatio()
        => (double)(WidthBox.Value ?? 1m) / (double)(HeightBox.Value ?? 1m);

    /// <summary>直接设宽高（不过跟随逻辑），顺便对齐比例与预设。</summary>
    private void SetSize(int width, int height)
    {
        // Without _syncing, writing the width would make the handler resize the height from the
        // old ratio.
        _syncing = true;
        WidthBox.Value = width;
        HeightBox.Value = height;
        _syncing = false;
        _ratio = (double)width / height;
        SyncPreset();
    }

    /// <summary>宽高与某预设一致时选中它，否则「自定义」。</summary>
    private void SyncPreset()
    {
        int w = (int)(WidthBox.Value ?? 0), h = (int)(HeightBox.Value ?? 0);
        int i = PresetBox.SelectedIndex - 1;
        // If the selected preset still matches, it is kept, because PresetIndex returns only the
        // first preset with these dimensions.
        if (i >= 0 && Presets[i].Width == w && Presets[i].Height == h) return;
        _loading = true;
        PresetBox.SelectedIndex = PresetIndex(w, h);
        _loading = false;
    }

    /// <summary>旋转 90°：宽高互换。</summary>
    private void OnRotateClick(object? sender, RoutedEventArgs e)
        => SetSize((int)(HeightBox.Value ?? 1080), (int)(WidthBox.Value ?? 1920));

    private void OnWidthChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_loading || _syncing || e.NewValue is not decimal value) return;
        // With a 16:9 ratio, a width of 1280 makes the height 720.
        if (LockBox.IsChecked == true) Follow(HeightBox, value / (decimal)_ratio);
        SyncPreset();
    }

    private void OnHeightChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_loading || _syncing || e.NewValue is not decimal value) return;
        if (LockBox.IsChecked == true) Follow(WidthBox, value * (decimal)_ratio);
        SyncPreset();
    }

    private void Follow(NumericUpDown box, decimal value)
    {
        _syncing = true;
        // The value is rounded to even and clamped to 16..8192, e.g. 1000 / (16/9) = 562.5 becomes
        // 562.
        box.Value = Math.Clamp(Math.Round(value), 16m, 8192m);
        _syncing = false;
    }

    /// <summary>将所选方式应用到工程（摄像机与层一起动）。</summary>
    private void ApplySize()
    {
        // OnApplyClick has already checked that _project is not null.
        var settings = _project!.Canvas;
        var resize = new SheetResize(
            settings.Width, settings.Height,
            (int)(WidthBox.Value ?? 1920), (int)(HeightBox.Value ?? 1080),
            _anchorX, _anchorY,
            ScaleBox.IsChecked == true ? SheetResizeMode.Scale : SheetResizeMode.Reposition);
        // This compares against the size from before ResizeSheet runs.
        bool changed = resize.NewWidth != settings.Width || resize.NewHeight != settings.Height;
        // The camera moves only when the project has one, which makes the box visible, and the box
        // is checked.
        _project.ResizeSheet(resize, CameraBox.IsVisible && CameraBox.IsChecked == true);
        // The safe zone is replaced only when the size really changed and a preset, not "custom",
        // is selected.
        if (changed && PresetBox.SelectedIndex > 0)
            settings.SetSafeZone(SafeZone.ForPreset(Presets[PresetBox.SelectedIndex - 1]));
    }

    // ---------- 背景 ----------

    /// <summary>背景色快捷块：点一下把背景设成该色（退出透明）。</summary>
    private void InitSwatches()
    {
        foreach (uint argb in BackgroundSwatches)
        {
            var swatch = new Button
            {
                Width = 22,
                Height = 22,
                MinHeight = 0,
                Padding = new(0),
                CornerRadius = new(11),
                BorderBrush = Brushes.Gray,
                BorderThickness = new(1),
                Content = new Border
                {
                    Width = 18,
                    Height = 18,
                    CornerRadius = new(9),
                    Background = new SolidColorBrush(Color.FromUInt32(argb))
                }
            };
            swatch.Click += (_, _) =>
            {
                // Clears transparency so that apply reads the colour from the text box.
                TransparentBox.IsChecked = false;
                // The text carries only RGB; ParseBackground adds the opaque alpha back.
                BackgroundBox.Text = "#" + (argb & 0xFFFFFFu).ToString("X6", CultureInfo.InvariantCulture);
            };
            SwatchPanel.Children.Add(swatch);
        }
    }

    /// <summary>
    /// ARGB values, each with full alpha.
    /// </summary>
    private static readonly uint[] BackgroundSwatches =
    {
        0xFFFFFFFF, 0xFFFFF8E7, 0xFFD9DCE3, 0xFF1A1A1A, 0xFF9FD3FF, 0xFF00B140,
    };
}
