using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views.Panels;

namespace AppAnimation2d.App.Views;

public sealed partial class MainWindow : Window
{
    private static readonly Func<Control>[] PanelFactories =
    [
        () => new ToolsPanel(),
        () => new ColorPanel(),
        () => new ToolOptionsPanel(),
        () => new OptionsPanel(),
        () => new ContextPanel(),
        () => new TimelinePanel(),
        () => new NodesPanel(),
        () => new InspectorPanel(),
        () => new PerspectivePanel(),
        () => new DepthPanel(),
        () => new PuppeteerPanel(),
        () => new StoryboardPanel(),
        () => new ShotMonitorPanel(),
        () => new DrawingsPanel(),
    ];

    private void OnPerspectiveRequested(object? sender, EventArgs e)
    {
        Dock.Layout.SetOpen("perspective", true);
    }

    private void OnDepthRequested(object? sender, EventArgs e)
    {
        Dock.Layout.SetOpen("depth", true);
    }

    private void OnPuppeteerRequested(object? sender, EventArgs e)
    {
        Dock.Layout.SetOpen("puppeteer", true);
    }

    // The pad over the canvas poses through the same puppeteer calls as the panel's pad.
    private PuppeteerViewModel? Puppeteer => (DataContext as MainViewModel)?.Puppeteer;
    private void OnPadPicked() => Puppeteer?.BeginDrag();
    private void OnPadShow(Point value) => Puppeteer?.Drag(value);
    private void OnPadReleased() => Puppeteer?.EndDrag();
    private void OnPadCellPicked(int cell) => Puppeteer?.PickCell(cell);

    private void OnShotMonitorRequested(object? sender, EventArgs e)
    {
        Dock.Layout.SetOpen("shotMonitor", true);
    }

    private void OnDrawingsRequested(object? sender, EventArgs e)
    {
        Dock.Layout.SetOpen("drawings", true);
    }

    private void OnPathsRequested(object? sender, EventArgs e)
    {
        // Let the dock lay out first, then reveal the inspector.
        Dispatcher.UIThread.Post(() => Dock.Layout.SetOpen("inspector", true), DispatcherPriority.Background);
    }

    private void OnExportRequested(object? sender, EventArgs e)
    {
        if (sender is MainViewModel vm)
        {
            ShowExport(vm);
        }
    }

    private void OnExportWindowClosed(object? sender, EventArgs e)
    {
        _exportWindow?.Close();
    }

    private void OnRestoreFocus(object? sender, EventArgs e)
    {
        Canvas.Focus();
    }

    private Button BuildWorkspaceItem()
    {
        var button = new Button();
        button.Classes.Add("wsitem");
        button.BindClass("active", new Binding("IsActive"), null);
        button.Bind(Control.TagProperty, new Binding());
        button.Click += OnWorkspacePicked;
        button.Bind(ToolTip.TipProperty, new Binding("Tip"));

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("AppTextBrush"));
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        button.Content = label;

        // Right click: the workspace's own commands (WorkspaceViewModel "wired to the context menu").
        var rename = new MenuItem { Header = Loc.T("ws.menu.rename") };
        rename.Click += OnWorkspaceRenameClick;
        var duplicate = new MenuItem { Header = Loc.T("ws.menu.duplicate") };
        duplicate.Click += OnWorkspaceDuplicateClick;
        var delete = new MenuItem { Header = Loc.T("ws.menu.delete") };
        delete.Click += OnWorkspaceDeleteClick;
        var reset = new MenuItem { Header = Loc.T("ws.menu.reset") };
        reset.Bind(Visual.IsVisibleProperty, new Binding("CanReset"));
        reset.Click += OnWorkspaceResetClick;
        button.ContextMenu = new ContextMenu { ItemsSource = new[] { rename, duplicate, delete, reset } };

        return button;
    }

    private static StackPanel BuildReportRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 1, 0, 1),
        };

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.FontSize = 11.5;
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("AppTextMutedBrush"));
        row.Children.Add(label);

        var mark = new TextBlock
        {
            Text = "✕",
            FontSize = 11.5,
        };
        mark.Bind(TextBlock.ForegroundProperty, mark.GetResourceObservable("AppPlayheadBrush"));
        mark.Bind(Visual.IsVisibleProperty, new Binding("IsFailing"));
        row.Children.Add(mark);

        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.FontSize = 11.5;
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("AppTextSoftBrush"));
        row.Children.Add(detail);

        return row;
    }
}

public sealed record NameResult(string? Name);
