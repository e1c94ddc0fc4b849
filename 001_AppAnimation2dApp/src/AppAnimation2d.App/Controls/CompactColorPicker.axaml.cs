/*
 * Connects the hue wheel, recent-color buttons and hex text box to the palette commands of the
 * MainViewModel taken from DataContext. Each handler goes through Vm, so while the data context is
 * not a MainViewModel, every call does nothing.
 */
using System;
using AppAnimation2d.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace AppAnimation2d.App.Controls;

/// <summary>Compact 色彩面板：平时只是一个带当前色的按钮，点开 Flyout 才是色相环与色票。</summary>
public sealed partial class CompactColorPicker : UserControl
{
    public CompactColorPicker()
    {
        InitializeComponent();

        // 色相环是自包含控件：它只报改变了第几个 slot，上面这层把它接到 VM 的命令上
        Wheel.HandleDragged += (i, h, s) => Vm?.Colors.DragHandle(i, h, s);
        Wheel.HandlePicked += i => Vm?.Colors.PickHarmonyColor(i);
        // Ending a drag records the current color in recent history once, not on each drag step.
        Wheel.DragEnded += () => Vm?.Colors.RememberCurrent();
    }

    /// <summary>Flyout 收起也算一次放手：拖动期间不写近期色，避免每个 mousemove 都刷一格。</summary>
    private void OnFlyoutClosed(object? sender, EventArgs e) => Vm?.Colors.RememberCurrent();

    private void OnRecentClick(object? sender, RoutedEventArgs e)
    {
        // A button whose Tag is not a RecentItem is ignored.
        if ((sender as Button)?.Tag is PaletteViewModel.RecentItem item) Vm?.Colors.UseRecent(item);
    }

    /// <summary>数据上下文自己从祖先流到这里，不必再存字段。</summary>
    private MainViewModel? Vm => DataContext as MainViewModel;

    /// <summary>直接键入：回车应用并把焦点还给画布，Esc 退回原值。</summary>
    private void OnHexKeyDown(object? sender, KeyEventArgs e)
    {
        // Other keys return unhandled, so ordinary typing still reaches the box.
        if (e.Key is not (Key.Enter or Key.Escape)) return;
        if (e.Key == Key.Escape)
            HexBox.Text = Vm?.Colors.CurrentHex;
        else
            Vm?.Colors.ApplyHex(HexBox.Text);
        Vm?.FocusCanvas();
        e.Handled = true;
    }

    /// <summary>
    /// Leaving the box also applies the typed text, just as Enter does.
    /// </summary>
    private void OnHexLostFocus(object? sender, RoutedEventArgs e) => Vm?.Colors.ApplyHex(HexBox.Text);
}
