using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// One card in the drawing grid — either the currently open file or one saved
/// in the library directory. Rename state lives here so each card edits its
/// own name inline.
/// </summary>
public sealed partial class DrawingItemViewModel : ObservableObject
{
    public DrawingItemViewModel(int index, string name, bool inLibrary, Bitmap? thumb, string label, string detail)
    {
        Index = index;
        Name = name;
        InLibrary = inLibrary;
        Thumb = thumb;
        Label = label;
        Detail = detail;
        // Edit text stays empty until BeginEdit fills it.
        _editText = "";
    }

    public int Index { get; }
    public string Name { get; }
    public bool InLibrary { get; }
    public Bitmap? Thumb { get; }
    public string Label { get; }
    public string Detail { get; }

    [ObservableProperty]
    private bool _isCurrent;

    [ObservableProperty]
    private bool _isEditingName;

    [ObservableProperty]
    private string _editText;

    public void BeginEdit()
    {
        // The box is seeded from the displayed Label, not Name, before edit mode starts. This way
        // the inline editor opens with the text the card was showing.
        EditText = Label;
        IsEditingName = true;
    }
}
