/*
 * Maps a pressure preset button's tag to a strength, applies it through the view model, then
 * pushes the resulting curve into the editor.
 */
using Avalonia.Controls;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views;

public sealed partial class PreferencesWindow : Avalonia.Controls.Window
{
    private void OnPressurePresetClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Ignores senders that are not buttons with a string Tag, and windows without a
        // preferences view model.
        if (sender is not Avalonia.Controls.Button { Tag: string tag } || DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        // Any unrecognised tag falls back to 0.7.
        double strength = tag switch
        {
            "soft" => 0.35,
            "firm" => 1.0,
            _ => 0.7
        };
        vm.ApplyPressurePreset(strength);

        // Sincroniza el editor con el preset recien aplicado.
        this.FindControl<BezierEditorControl>("PressureEditor")?.SetCurve(vm.PressureCurve);
    }
}
