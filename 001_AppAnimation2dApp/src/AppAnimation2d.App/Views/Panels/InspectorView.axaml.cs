using Avalonia.Controls;
using Avalonia.Interactivity;

using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class InspectorView : UserControl
{
    public InspectorView()
    {
        InitializeComponent();
        AttachTemplates();
    }

    private void OnPresetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is InspectorViewModel vm
            && (sender as Button)?.DataContext is InspectorViewModel.OutputPreset preset)
        {
            vm.PickOutputPresetCommand.Execute(preset);
        }
    }

    private void OnColorClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is InspectorViewModel vm
            && (sender as Button)?.DataContext is InspectorViewModel.ColorChip chip)
        {
            vm.PickColorCommand.Execute(chip);
        }
    }

    private void OnEffectColorClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is InspectorViewModel vm
            && (sender as Button)?.DataContext is InspectorViewModel.ColorChip chip)
        {
            vm.SetEffectColor(chip.Argb);
        }
    }
}
