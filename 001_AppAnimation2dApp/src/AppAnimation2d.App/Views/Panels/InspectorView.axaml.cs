using Avalonia.Controls;
using Avalonia.Data;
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
        // The button's DataContext is the preset it was templated for, and the view's is the view
        // model; a click where either has another type does nothing.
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
        // Unlike the plain colour chips, an effect chip hands the view model only its Argb value,
        // not the chip.
        if (DataContext is InspectorViewModel vm
            && (sender as Button)?.DataContext is InspectorViewModel.ColorChip chip)
        {
            vm.SetEffectColor(chip.Argb);
        }
    }

    // A colour role's box takes each valid value as it is typed; left with one the role refused
    // ("put the field back"), it shows the role's colour again (the binding skips an unchanged value).
    private void OnRoleHexLostFocus(object? sender, RoutedEventArgs e) =>
        BindingOperations.GetBindingExpressionBase((TextBox)sender!, TextBox.TextProperty)?.UpdateTarget();
}
