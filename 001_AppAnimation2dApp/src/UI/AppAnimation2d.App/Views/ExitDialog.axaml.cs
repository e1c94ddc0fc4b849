/*
 * Shows a modal Avalonia window that asks what to do with unsaved changes and closes with an
 * ExitChoice result. The constructor picks a localization key prefix from the context and fills in
 * the title, the message and the button labels. Save, Discard, Cancel and Esc each close the
 * window with their own choice. The card can be dragged to move the window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.Views;

/// <summary>退出/另存/新建确认对话框的选择结果</summary>
public enum ExitChoice { Cancel, Save, Discard }

public sealed partial class ExitDialog : Window
{
    public ExitDialog(string projectName, UnsavedContext context = UnsavedContext.Exit)
    {
        // Must run first so the named controls exist before their texts are set.
        InitializeComponent();
        ProjectText.Text = projectName;
        // 按上下文替换标题/说明（退出 / 新建覆盖 / 打开覆盖）
        var prefix = context switch
        {
            UnsavedContext.NewProject => "unsaved.new",
            UnsavedContext.OpenProject => "unsaved.open",
            _ => "exit",
        };
        // For example, NewProject builds "unsaved.new.title"; Exit and any other value fall back
        // to "exit.title".
        TitleText.Text = Loc.T($"{prefix}.title");
        MessageText.Text = Loc.F($"{prefix}.message", projectName);
        SaveButton.Content = Loc.T($"{prefix}.save");
        DiscardButton.Content = Loc.T($"{prefix}.discard");
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        Card.Opacity = 1;
        Card.RenderTransform = TransformOperations.Parse("translateY(0px) scale(1)");
        SaveButton.Focus();
    }

    /// <summary>整个对话框任意处按 Esc = 取消。</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Marking the key handled stops it from routing further once the dialog closes.
        e.Handled = true;
        Close(ExitChoice.Cancel);
    }

    private void OnCardPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press whose source is not a Button starts a window drag, so presses
        // on a Button reach that button.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && e.Source is not Button)
            BeginMoveDrag(e);
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e) => Close(ExitChoice.Save);
    private void OnDiscardClick(object? sender, RoutedEventArgs e) => Close(ExitChoice.Discard);
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(ExitChoice.Cancel);
}
