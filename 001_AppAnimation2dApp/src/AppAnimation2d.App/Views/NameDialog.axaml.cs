/*
 * Modal name prompt that closes with a NameResult holding the trimmed text on OK or Enter, or with
 * null on Cancel or Escape.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace AppAnimation2d.App.Views;

public sealed partial class NameDialog : Window
{
    public NameDialog() { InitializeComponent(); }

    // Convenience: Title + the prompt label + input-box text. Pass "" for the
    // input box to get a placeholder instead of pre-filled text.
    public NameDialog(string title, string prompt, string name) : this()
    {
        Title = title;
        PromptText.Text = prompt;
        NameBox.Text = name;
        // Focus and selection wait for Opened, so typing replaces any pre-filled name.
        Opened += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        string trimmed = (NameBox.Text ?? "").Trim();
        // Whitespace-only input keeps the dialog open instead of returning an empty name.
        if (trimmed.Length == 0) return;
        Close(new NameResult(trimmed));
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);

    private void OnNameKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter reuses the OK path, so the same blank check applies.
        if (e.Key == Key.Enter) OnOkClick(sender, e);
        else if (e.Key == Key.Escape) Close(null);
    }
}
