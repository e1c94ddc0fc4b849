using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace AppAnimation2d.App.Views;

/// <summary>
/// A yes-or-no question: closes with true for the yes button, false for the other one, Esc or
/// the window's close box.
/// </summary>
public sealed partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
    }

    /// <param name="title">The window's title.</param>
    /// <param name="message">The question.</param>
    /// <param name="yes">The yes button's label.</param>
    /// <param name="no">The other button's label; Cancel when none is given.</param>
    public ConfirmDialog(string title, string message, string yes, string? no = null) : this()
    {
        Title = title;
        MessageText.Text = message;
        YesButton.Content = yes;
        if (no is not null) NoButton.Content = no;
        Opened += (_, _) => YesButton.Focus();
    }

    private void OnYesClick(object? sender, RoutedEventArgs e) => Close(true);

    private void OnNoClick(object? sender, RoutedEventArgs e) => Close(false);

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Close(false);
    }
}
