using Avalonia.Controls;
using Avalonia.Interactivity;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views;

/// <summary>
/// 360 turnaround import window. The host passes the import view-model via the
/// constructor; this class only handles the shell.
/// </summary>
public sealed partial class Import360Window : Window
{
    public Import360Window()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so components exist before DataContext is set.
    /// </summary>
    public Import360Window(Import360ViewModel model) : this()
    {
        DataContext = model;
        // Closing the window disposes the model, so callers must not reuse it afterward.
        Closed += (_, _) => model.Dispose();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
