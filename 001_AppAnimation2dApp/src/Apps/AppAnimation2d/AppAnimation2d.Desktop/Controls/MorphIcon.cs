using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AppAnimation2d.App.Controls;

public sealed class MorphIcon : UserControl
{
    public MorphIcon()
    {
        InitializeComponent();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
