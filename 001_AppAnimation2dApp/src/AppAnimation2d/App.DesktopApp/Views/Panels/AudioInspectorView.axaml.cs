using Avalonia.Controls;
using AppAnimation2d.Rendering;
using AppAnimation2d.Core.Models;
using AppAnimation2d.Rendering.Audio;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class AudioInspectorView : UserControl
{
    public AudioInspectorView()
    {
        InitializeComponent();
    }
}
