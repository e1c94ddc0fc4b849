/*
 * Binds an assistant view model to this window and disposes of it when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace AppAnimation2d.App.Views;

/// <summary>
/// 「做新角色」助手窗口（拆部件 → 重建 → 检查对齐 → 启用补丁）；
/// 关窗时释放视图模型。
/// </summary>
public sealed partial class PuppetAssistantWindow : Window
{
    /// <summary>AXAML 设计器加载用。</summary>
    public PuppetAssistantWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the layout loads before the model is bound.
    /// </summary>
    public PuppetAssistantWindow(ViewModels.PuppetAssistantViewModel model) : this()
    {
        DataContext = model;
        Closed += (_, _) => model.Dispose();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
