/*
 * Window that creates its own diagnostics view model as data context, disposes it once closed, and
 * closes when continue is clicked.
 */
namespace AppAnimation2d.App.Views;
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

/// <summary>Code-behind for DiagnosticsWindow.axaml.</summary>
public sealed partial class DiagnosticsWindow : Window
{
    public DiagnosticsWindow()
    {
        InitializeComponent();
        DataContext = new ViewModels.DiagnosticsViewModel();
        // The as-cast yields null when the context is not IDisposable, so nothing is disposed
        // then.
        Closed += (_, _) => (DataContext as IDisposable)?.Dispose();
    }
    private void OnContinueClick(object sender, RoutedEventArgs e) => Close();
}
