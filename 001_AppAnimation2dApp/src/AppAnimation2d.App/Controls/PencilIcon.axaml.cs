using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// Un crayon animé utilisé pour signaler l'écriture. Porte les styles .halo / .pencilLine /
/// .pencilWrite / .spark / .spark2, animés par la fenêtre qui l'héberge.
/// </summary>
public sealed partial class PencilIcon : UserControl
{
    public PencilIcon()
    {
        // Loads the AXAML parts whose style classes the host window animates.
        InitializeComponent();
    }
}
