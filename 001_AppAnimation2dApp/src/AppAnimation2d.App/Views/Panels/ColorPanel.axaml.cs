using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Views.Panels;

public partial class ColorPanel : UserControl
{
    public ColorPanel()
    {
        InitializeComponent();
        // The wheel speaks in plain CLR events: its nodes drag the harmony, a click picks a node.
        Wheel.HandleDragged += (i, h, s) => Colors?.DragHandle(i, h, s);
        Wheel.HandlePicked += i => Colors?.PickHarmonyColor(i);
        Wheel.DragEnded += () => Colors?.RememberCurrent();
    }

    private PaletteViewModel? Colors => (DataContext as MainViewModel)?.Colors;

    private void OnHarmonyColorClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: int index }) Colors?.PickHarmonyColor(index);
    }

    private void OnHexKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        Colors?.ApplyHex(HexBox.Text ?? "");
        e.Handled = true;
    }

    private void OnHexLostFocus(object? sender, RoutedEventArgs e) => Colors?.ApplyHex(HexBox.Text ?? "");

    private void OnVariantClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: Palette variant }) Colors?.UseVariant(variant);
    }

    private void OnRecentClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: PaletteViewModel.RecentItem item }) Colors?.UseRecent(item);
    }

    private void OnSavedClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: PaletteViewModel.SavedItem item }) Colors?.ImportSaved(item);
    }

    private async void OnSavedDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: PaletteViewModel.SavedItem item } && Colors is { } colors)
            await colors.DeleteSavedAsync(item);
    }
}
