/*
 * Avalonia window code-behind whose content comes from its paired markup.
 */
using Avalonia.Controls;

namespace AppAnimation2d.App.Views;

public sealed partial class ExportWindow : Window
{
    public ExportWindow()
    {
        // Builds the controls from markup; they don't exist before this call.
        InitializeComponent();
    }
}
