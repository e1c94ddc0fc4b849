using System.Windows.Input;

namespace AppAnimation2d.App.ViewModels;

// One line of the rig check: the text, and a fix where there is one.
public sealed class RigCheckLine
{
    public RigCheckLine(string text, string fixText, ICommand? fix)
    {
        Text = text;
        FixText = fixText;
        FixCommand = fix;
    }

    public string Text { get; }

    public string FixText { get; }

    public ICommand? FixCommand { get; }

    public bool CanFix => FixCommand != null;
}
