using Avalonia.Controls;

namespace AppAnimation2d.App.Views.Panels;

public partial class PuppeteerPanel : UserControl
{
    public PuppeteerPanel()
    {
        InitializeComponent();
    }
}
