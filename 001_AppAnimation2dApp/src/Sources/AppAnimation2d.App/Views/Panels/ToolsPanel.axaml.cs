using Avalonia.Controls;
using Avalonia.Interactivity;

namespace AppAnimation2d.App.Views.Panels;

/// <summary>The tool palette.</summary>
public sealed partial class ToolsPanel : UserControl
{
    /// <summary>
    /// Loads the XAML and assigns named controls such as ShapesButton before any handler runs.
    /// </summary>
    public ToolsPanel() => InitializeComponent();

    // Picking a shape closes the flyout; the RadioButtons then select the
    // shape tool through the ordinary IsChecked binding.
    private void OnShapePicked(object? sender, RoutedEventArgs e) =>
        ShapesButton.Flyout?.Hide();
}
