/*
 * Avalonia dialog showing a title and body text, each looked up by key through Loc.T, with a click
 * handler that closes it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.Views;

public sealed partial class InfoWindow : Window
{
    public InfoWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so BodyText exists before it is assigned.
    /// </summary>
    public InfoWindow(string titleKey, string bodyKey) : this()
    {
        Title = Loc.T(titleKey);
        BodyText.Text = Loc.T(bodyKey);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
