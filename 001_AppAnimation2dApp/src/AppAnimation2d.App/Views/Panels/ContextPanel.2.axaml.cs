using Avalonia.Controls;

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
}
