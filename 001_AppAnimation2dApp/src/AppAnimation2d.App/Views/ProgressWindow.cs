using System.Threading;
using AppAnimation2d.App.Localization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace AppAnimation2d.App.Views;

// Simple modal-ish progress window with a Cancel button. Owns a
// CancellationTokenSource; callers pass its Token to long-running work
// so Cancel surfaces as OCE.
public sealed partial class ProgressWindow : Window
{
    private readonly CancellationTokenSource _cancel = new();
    private bool _finished;

    public ProgressWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so InitializeComponent binds StatusText before it is written.
    /// </summary>
    public ProgressWindow(string title, string status) : this()
    {
        Title = title;
        StatusText.Text = status;
    }

    public CancellationToken Token => _cancel.Token;

    // Fraction in [0,1]; status is short user-facing text.
    public void Report(double fraction, string status)
    {
        Bar.Value = fraction;
        StatusText.Text = status;
    }

    public void Finish()
    {
        // Must be set before Close, otherwise OnClosing treats this as a user close, blocks it and
        // cancels the work.
        _finished = true;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_finished)
        {
            e.Cancel = true; // block user X-close; cancel triggers OCE instead
            RequestCancel();
        }
        base.OnClosing(e);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => RequestCancel();

    private void RequestCancel()
    {
        // Disabling shows the request was taken; the window stays open until Finish.
        CancelButton.IsEnabled = false;
        _cancel.Cancel();
    }
}
