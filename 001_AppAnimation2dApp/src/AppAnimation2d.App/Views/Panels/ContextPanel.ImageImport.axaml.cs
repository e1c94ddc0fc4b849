using Avalonia.Controls;
using Avalonia.Interactivity;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

/// <summary>
/// Context bar: layer lock and opacity, art style toggles and split, and the
/// reference image tools (import, background, edit, fit, palette, export, remove,
/// scale, rotation, position).
/// </summary>
public sealed partial class ContextPanel : UserControl
{
    public ContextPanel()
    {
        InitializeComponent();
    }

    /// <summary>Import: the picked images come in as reference images over the sheet.</summary>
    private async void OnImportImageClick(object? sender, RoutedEventArgs e) =>
        await ImportAsync(MainViewModel.ImageImportMode.Reference, multiple: true);

    /// <summary>Background: one picked image goes behind the drawing.</summary>
    private async void OnBackgroundImageClick(object? sender, RoutedEventArgs e) =>
        await ImportAsync(MainViewModel.ImageImportMode.Background, multiple: false);

    private async System.Threading.Tasks.Task ImportAsync(MainViewModel.ImageImportMode mode, bool multiple)
    {
        // Without a MainViewModel there is nothing to import into, so the click does nothing.
        if (DataContext is not MainViewModel vm) return;
        var files = await vm.Projects.PickImagesAsync(multiple);
        // An empty pick imports nothing, and the view model is not called at all.
        if (files.Count > 0) await vm.ImportImagesAsync(files, mode);
    }
}
