namespace AppAnimation2d.App.Views;

/// <summary>
/// Why unsaved work is about to be left: closing the program, starting a new project or
/// opening another. The <see cref="ExitDialog"/> words its title and buttons by it.
/// </summary>
public enum UnsavedContext
{
    Exit,
    NewProject,
    OpenProject,
}
