/*
 * Dialog window for setting new-project parameters; it closes with the view model's Confirm()
 * result when the user creates, or with null on cancel.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace AppAnimation2d.App.Views;

/// <summary>新建项目窗口(只做自定义参数,不创建磁盘目录)。</summary>
public sealed partial class NewProjectWindow : Window
{
    public NewProjectWindow()
    {
        InitializeComponent();
        Title = Localization.Loc.T("newproject.title");
        DataContext = new ViewModels.NewProjectViewModel();
    }

    /// <summary>
    /// The cast throws if DataContext has been replaced by any other type.
    /// </summary>
    private ViewModels.NewProjectViewModel Vm =>
        (ViewModels.NewProjectViewModel)DataContext!;

    private void OnCancelClick(object? sender,
        Avalonia.Interactivity.RoutedEventArgs e)
        => Close(null);

    private void OnCreateClick(object? sender,
        Avalonia.Interactivity.RoutedEventArgs e) => Create();

    // 双击格式卡片也创建
    private void OnCardDoubleTapped(object? sender, TappedEventArgs e) =>
        Create();

    /// <summary>
    /// The Create button and a card double-tap both end here.
    /// </summary>
    private void Create() => Close(Vm.Confirm());
}
