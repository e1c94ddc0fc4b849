/*
 * Shows the supplied view model as its DataContext, disposes that model once the window closes,
 * and closes itself on click.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views;

public sealed partial class ImagePuppetAssistantWindow : Window
{
    public ImagePuppetAssistantWindow()
    {
        InitializeComponent();
    }

    public ImagePuppetAssistantWindow(ImagePuppetAssistantViewModel model) : this()
    {
        DataContext = model;
        // The window owns the model's lifetime, so the model must not be used after this window
        // closes.
        Closed += (_, _) => model.Dispose();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
