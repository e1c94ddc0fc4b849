using CommunityToolkit.Mvvm.ComponentModel;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// Base ViewModel.
/// Uses CommunityToolkit.Mvvm so source generators provide property/command boilerplate.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
