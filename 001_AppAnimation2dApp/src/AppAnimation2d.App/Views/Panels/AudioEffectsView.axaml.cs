using Avalonia.Controls;

namespace AppAnimation2d.App.Views.Panels;

/// <summary>
/// Audio enhancement view: presets plus an HPF + EQ + compressor + reverb
/// chain. Content only — no window chrome.
/// </summary>
public sealed partial class AudioEffectsView : UserControl
{
    /// <summary>Creates the view and loads its XAML.</summary>
    public AudioEffectsView() => InitializeComponent();
}
