using Avalonia.Controls;
using Avalonia.Interactivity;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views;

/// <summary>The rig check: one line per issue of the layer's puppet chain, with its fix where
/// there is one, and a button to check again.</summary>
public sealed partial class RigCheckWindow : Window
{
    public RigCheckWindow()
    {
        InitializeComponent();
    }

    public RigCheckWindow(RigCheckViewModel model) : this()
    {
        DataContext = model;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
