/*
 * Options panel whose button handler fits the canvas held by CanvasHost to the view.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AppAnimation2d.App.Services;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class OptionsPanel : UserControl
{
    public OptionsPanel() => InitializeComponent();

    /// <summary>
    /// If CanvasHost holds no canvas, the click does nothing.
    /// </summary>
    private void OnFitClick(object? sender, RoutedEventArgs e) =>
        CanvasHost.Canvas?.FitToView();
}
