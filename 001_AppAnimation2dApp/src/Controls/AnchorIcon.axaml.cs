using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

/// <summary>Anker-Symbol: Kurve mit drehbarem Anfasser, Halo und Mauszeiger.</summary>
public sealed partial class AnchorIcon : UserControl
{
    /// <summary>
    /// Loads the layout declared in the matching AXAML markup.
    /// </summary>
    public AnchorIcon() => InitializeComponent();
}
