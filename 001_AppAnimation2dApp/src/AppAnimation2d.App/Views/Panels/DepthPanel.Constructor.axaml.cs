/*
 * Builds the panel's content from its Avalonia markup on construction.
 */
using Avalonia.Controls;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class DepthPanel : UserControl
{
    /// <summary>
    /// Named child controls exist only after this call.
    /// </summary>
    public DepthPanel() => InitializeComponent();
}
