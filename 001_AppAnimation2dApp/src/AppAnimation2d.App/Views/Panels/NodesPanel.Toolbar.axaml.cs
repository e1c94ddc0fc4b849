/*
 * Wires the NodeView canvas to the main view model and to the panel's own breadcrumb, guide card
 * and theme icon, and turns toolbar clicks into NodeView calls. The constructor subscribes to the
 * canvas and language events once. Handlers that reach the view model read DataContext as
 * MainViewModel and do nothing when it is anything else. The guide's open, previous, next and
 * language-change paths all share one step counter. The theme, density and add buttons each build
 * a fresh flyout from items NodeView supplies.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using AppAnimation2d.App.Icons;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

/// <summary>
/// The node editor: draws the graph, runs the toolbar, the scope
/// path, and opening a node's options on a double click.
/// </summary>
public sealed partial class NodesPanel : UserControl
{
    /// <summary>
    /// Number of guide pages, so the text keys run from nodes.guide.1 to nodes.guide.7; Next on the
    /// last page closes the card instead of advancing.
    /// </summary>
    private const int GuideSteps = 7;

    /// <summary>
    /// One-based current guide page, kept within 1..GuideSteps by MoveGuide and reset to 1 on every
    /// guide button click.
    /// </summary>
    private int _guideStep = 1;

    public NodesPanel()
    {
        InitializeComponent();
        NodeView.ScopeChanged += RefreshBreadcrumb;
        // Double-clicking a node opens its options dialog.
        NodeView.NodeActivated += ShowOptions;
        // Keeps the toolbar toggle in step when the canvas changes cutter mode on its own.
        NodeView.CutterChanged += () => CutterButton.IsChecked = NodeView.CutterActive;
        // The Inspector follows the node selected in NodeView.
        NodeView.PrimarySelectionChanged += id =>
            (DataContext as MainViewModel)?.Inspector.Inspect(id);
        // Mirror the canvas selection into the Layers panel.
        NodeView.LayersSelected += layers =>
            (DataContext as MainViewModel)?.SyncLayerSelection(layers);
        // Picking an audio node in the graph loads it for editing.
        NodeView.AudioPicked += PickAudio;
        // An image request runs the background import.
        NodeView.ImageRequested += OnImageRequested;
        // Rebuilds the path so its names are fetched again from ScopeChain after a language
        // switch.
        Loc.Instance.LanguageChanged += RefreshBreadcrumb;
        NodeView.GraphThemeChanged += RefreshThemeIcon;
        NodeView.HelpRequested += id =>
            (DataContext as MainViewModel)?.ShowHelpPage(id);

        // Refreshes the guide text in the new language even while the card is hidden.
        Loc.Instance.LanguageChanged += ShowGuideStep;
        // Repaints the icon and hint colours whenever NodeView is attached to the visual tree, as
        // well as on each GraphThemeChanged.
        NodeView.AttachedToVisualTree += (_, _) => RefreshThemeIcon();
    }

    private void PickAudio(AudioTrack? track)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }
        // A null track selects the audio master instead of a track.
        if (track == null)
        {
            vm.SelectAudioMaster();
            return;
        }
        vm.SelectAudioTrack(track);
    }

    // Shows the active drill path, e.g. "Main › Fish_01 › Goldfish".
    private void RefreshBreadcrumb()
    {
        // At the top level (no scope) the whole path is hidden, but the items are still rebuilt
        // below.
        Breadcrumb.IsVisible = !NodeView.Scope.IsNone;
        // Cleared first so repeated refreshes do not stack old crumbs.
        PathItems.Children.Clear();
        List<(NodeId group, string name)> chain = NodeView.ScopeChain();
        for (int i = 0; i < chain.Count; i++)
        {
            (NodeId group, string name) = chain[i];
            // A separator goes before every crumb but the first, so three scopes give "A › B › C"
            // with two arrows.
            if (i > 0)
            {
                PathItems.Children.Add(new TextBlock
                {
                    Text = "›",
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Foreground = HintArrow,
                });
            }

            // The last entry is the scope being shown: it is drawn in orange and disabled, while
            // earlier entries act as links.
            bool here = i == chain.Count - 1;
            Button crumb = new()
            {
                Content = name,
                Classes = { "ghost" },
                Padding = new Avalonia.Thickness(6, 2),
                FontSize = 12.5,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = here ? CrumbHere : CrumbLink,
                IsEnabled = !here,
            };
            // Each iteration deconstructs its own group, so every crumb jumps to the scope it
            // names.
            crumb.Click += (_, _) => NodeView.GoToScope(group);
            PathItems.Children.Add(crumb);
        }
    }

    private void OnArrangeClick(object? sender, RoutedEventArgs e)
    {
        NodeView.ArrangeAll();
    }

    private void OnFitClick(object? sender, RoutedEventArgs e)
    {
        NodeView.FitToView();
    }

    private void OnGuideClick(object? sender, RoutedEventArgs e)
    {
        // The card's visibility follows the toggle, and the step restarts at 1 whether it opened
        // or closed.
        GuideCard.IsVisible = GuideButton.IsChecked == true;
        _guideStep = 1;
        ShowGuideStep();
    }

    private void OnGuideClose(object? sender, RoutedEventArgs e)
    {
        GuideCard.IsVisible = false;
        // Unchecks the toggle so the next click opens the card again.
        GuideButton.IsChecked = false;
    }

    private void OnGuidePrev(object? sender, RoutedEventArgs e) => MoveGuide(-1);

    private void OnGuideNext(object? sender, RoutedEventArgs e)
    {
        if (_guideStep == GuideSteps)
        {
            OnGuideClose(sender, e);
            return;
        }
        MoveGuide(1);
    }

    private void OnGuideHelp(object? sender, RoutedEventArgs e)
    {
        (DataContext as MainViewModel)?.ShowHelpPage("nodes");
    }

    private void MoveGuide(int step)
    {
        // Clamped at both ends; from step 1, Prev gives 0, which clamps back to 1.
        _guideStep = System.Math.Clamp(_guideStep + step, 1, GuideSteps);
        ShowGuideStep();
    }

    private void ShowGuideStep()
    {
        GuideText.Text = Loc.T("nodes.guide." + _guideStep);
        GuideStep.Text = Loc.F("nodes.guide.step", _guideStep, GuideSteps);
        // Prev is disabled only on the first page; Next stays enabled because on the last page it
        // closes.
        GuidePrev.IsEnabled = _guideStep > 1;
    }

    private void OnThemeClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control anchor)
        {
            return;
        }
        // A new flyout is built on each click, so the items reflect NodeView's current state.
        MenuFlyout flyout = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
        flyout.ItemsSource = NodeView.ThemeItems();
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Brushes are resolved from NodeView on every access, so they follow the current graph theme.
    /// </summary>
    private IBrush CrumbHere =>
        ThemePaint.Brush(NodeView, "AppOrangeTextBrush");
    private IBrush CrumbLink =>
        ThemePaint.Brush(NodeView, "AppAccentTextBrush");
    private IBrush HintArrow =>
        ThemePaint.Brush(NodeView, "AppTextMutedBrush");

    // The toolbar glyph shows the colour you switch TO: moon on a
    // dark board, a sun on a light one.
    private void RefreshThemeIcon()
    {
        ThemeIcon.Glyph =
            NodeView.IsLight ? AppIcons.Sun : AppIcons.Moon;
        // The hint bar and its text are repainted with the same theme as the icon.
        HintBar.Background =
            ThemePaint.Brush(NodeView, "AppOverlayBrush");
        HintLine.Foreground =
            ThemePaint.Brush(NodeView, "AppTextMutedBrush");
    }

    private void OnDensityClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control anchor)
        {
            return;
        }
        MenuFlyout flyout = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
        flyout.ItemsSource = NodeView.DensityItems();
        flyout.ShowAt(anchor);
    }

    // Add shows the node catalogue; the node lands where you placed it.
    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control anchor)
        {
            return;
        }
        MenuFlyout flyout = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
        flyout.ItemsSource = NodeView.AddMenuItems();
        flyout.ShowAt(anchor);
    }

    private void OnImageRequested()
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }
        // The import command takes no parameter here.
        vm.ImportBackgroundCommand.Execute(null);
    }

    private void OnCutterClick(object? sender, RoutedEventArgs e)
    {
        NodeView.CutterActive = CutterButton.IsChecked == true;
        // Returns focus to the canvas so further input goes there rather than to the toggle
        // button.
        NodeView.Focus();
    }

    private void OnDisconnectClick(object? sender, RoutedEventArgs e)
    {
        NodeView.DisconnectSelected();
    }

    private void OnOptionsClick(object? sender, RoutedEventArgs e)
    {
        NodeView.ActivateSelected();
    }

    private async void ShowOptions(NodeId node)
    {
        // No dialog opens for an empty id, a missing view model, or a host that is not a Window.
        if (node.IsNone
            || DataContext is not MainViewModel vm
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        // Modal dialog owned by the window; this handler resumes only after the dialog closes.
        await new NodePropertiesDialog(vm, node).ShowDialog(owner);
    }

    private void OnGroupClick(object? sender, RoutedEventArgs e)
    {
        NodeView.GroupSelected();
    }

    private void OnExitGroupClick(object? sender, RoutedEventArgs e)
    {
        NodeView.ExitScope();
    }
}
