/*
 * Builds the startup diagnostics window entirely in code as a single object tree: a summary strip
 * of hardware chips, a left card with live CPU and RAM gauges, sparklines, GPU text and storage
 * usage, a scrollable right card with the recommended quality profile and its per-part impact
 * bars, and a footer with an opt-out checkbox and a continue button. Every dynamic value comes
 * from string-path bindings against the view model set as DataContext, while static labels are
 * looked up once through Loc.T. Brushes are resolved by resource key at construction, and
 * class-based styles added to the window give the repeated cards, chips and text roles a shared
 * look.
 */
using System;
using Avalonia.Controls;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views;

public sealed partial class DiagnosticsWindow : Window
{
    /// <summary>
    /// Takes the shared main-window view model rather than a dedicated one, so every binding path
    /// below ("SysLine", "CpuPct", "Impact.CpuValue", "SelectedQualityPreset" and so on) names a
    /// property of MainWindowViewModel. These are string paths resolved at runtime, so renaming a
    /// view-model property compiles fine but leaves the matching control empty or at its fallback
    /// here.
    /// </summary>
    public DiagnosticsWindow(MainWindowViewModel vm)
    {
        // The DataContext is inherited down the visual tree, so this one assignment feeds every
        // binding in the content built below. No binding sets its own Source.
        DataContext = vm;
        // The icon is read from an embedded asset through an avares URI. The URI's authority must
        // match the assembly that holds the resource, and the file must be packaged as an Avalonia
        // resource for the open call to find it.
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://AppAnimation2d.App/Assets/Brand/ico/garrorel.ico")));
        // Loc.T returns a plain string that is assigned once. This title, and every Text or
        // Content set with Loc.T below, does not follow a later language change while the window
        // stays open. Only the bound values refresh.
        Title = Loc.T("diag.title");
        // The default size is chosen to fit the five-chip summary row and the two side-by-side
        // cards without scrolling. The minimum size below still lets the right card scroll and the
        // star columns shrink proportionally.
        Width = 1020; Height = 780;
        MinWidth = 640; MinHeight = 480;
        // CenterOwner only has an owner to centre on when the caller shows this window with an
        // owner window. Otherwise the platform decides where it opens.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource looks the key up through this window and then the application resources.
        // Because the window is not yet in any tree, in practice the lookup reaches the
        // application-level theme. The nullable cast lets a missing key leave the background unset
        // instead of failing the cast.
        Background = (Avalonia.Media.IBrush?)this.FindResource("AppSurfaceBrush");
        // The "card" style is applied by class, so any Border tagged "card" gets the panel
        // background, a 1 px border, 10 px rounded corners and 16 px padding. The summary strip,
        // the live card and the recommendation card all use it. Brushes are captured as resource
        // values when the style is built.
        Styles.Add(new Avalonia.Styling.Style(s => s.OfType<Border>().Class("card")) { Setters =
        {
            new Avalonia.Styling.Setter(Border.BackgroundProperty, this.FindResource("AppPanelBrush")),
            new Avalonia.Styling.Setter(Border.BorderBrushProperty, this.FindResource("AppBorderBrush")),
            new Avalonia.Styling.Setter(Border.BorderThicknessProperty, new Avalonia.Thickness(1)),
            new Avalonia.Styling.Setter(Border.CornerRadiusProperty, new Avalonia.CornerRadius(10)),
            new Avalonia.Styling.Setter(Border.PaddingProperty, new Avalonia.Thickness(16)),
        }});
        // Text roles used across the window: "title" is a 16 pt semibold heading, "label" (next
        // style) is a 12 pt muted caption, and "value" is 14 pt body text that wraps. Controls
        // pick a role by class and sometimes override single properties locally, such as FontSize
        // 12.5 on the preset lines.
        Styles.Add(new Avalonia.Styling.Style(s => s.OfType<TextBlock>().Class("title")) { Setters = { new Avalonia.Styling.Setter(TextBlock.FontSizeProperty, 16.0), new Avalonia.Styling.Setter(TextBlock.FontWeightProperty, Avalonia.Media.FontWeight.SemiBold), new Avalonia.Styling.Setter(TextBlock.ForegroundProperty, this.FindResource("AppTextBrush")) } });
        Styles.Add(new Avalonia.Styling.Style(s => s.OfType<TextBlock>().Class("label")) { Setters = { new Avalonia.Styling.Setter(TextBlock.FontSizeProperty, 12.0), new Avalonia.Styling.Setter(TextBlock.ForegroundProperty, this.FindResource("AppTextMutedBrush")) } });
        // Wrapping is part of the "value" role because the view-model strings, such as CPU names
        // or recommendation text, can be longer than a chip or card column is wide.
        Styles.Add(new Avalonia.Styling.Style(s => s.OfType<TextBlock>().Class("value")) { Setters = { new Avalonia.Styling.Setter(TextBlock.FontSizeProperty, 14.0), new Avalonia.Styling.Setter(TextBlock.ForegroundProperty, this.FindResource("AppTextBrush")), new Avalonia.Styling.Setter(TextBlock.TextWrappingProperty, Avalonia.Media.TextWrapping.Wrap) } });
        // The "chip" style sets only the thickness of the bottom edge (3 px) and not its brush.
        // Each chip below assigns its own BorderBrush locally, and that local value wins over the
        // style, giving every chip a coloured underline: accent, orange, success, purple and
        // warning.
        Styles.Add(new Avalonia.Styling.Style(s => s.OfType<Border>().Class("chip")) { Setters =
        {
            new Avalonia.Styling.Setter(Border.BackgroundProperty, this.FindResource("AppInsetBrush")),
            new Avalonia.Styling.Setter(Border.BorderThicknessProperty, new Avalonia.Thickness(0,0,0,3)),
            new Avalonia.Styling.Setter(Border.CornerRadiusProperty, new Avalonia.CornerRadius(6)),
            new Avalonia.Styling.Setter(Border.PaddingProperty, new Avalonia.Thickness(12,10,12,10)),
        }});
        // "big" is the bold 22 pt text centred over each 120 px gauge to show the rounded
        // percentage.
        Styles.Add(new Avalonia.Styling.Style(s => s.OfType<TextBlock>().Class("big")) { Setters = { new Avalonia.Styling.Setter(TextBlock.FontSizeProperty, 22.0), new Avalonia.Styling.Setter(TextBlock.FontWeightProperty, Avalonia.Media.FontWeight.Bold), new Avalonia.Styling.Setter(TextBlock.ForegroundProperty, this.FindResource("AppTextBrush")) } });

        // The continue button lives in the Auto-width second column of the footer grid, so it hugs
        // the right edge while the opt-out checkbox takes the remaining star width. The "accent"
        // class is presumably styled elsewhere in the theme.
        var continueButton = new Button { Content = Loc.T("diag.continue"), Classes = { "accent" }, Padding = new Avalonia.Thickness(28,8,28,8), [Grid.ColumnProperty] = 1, [ToolTip.TipProperty] = Loc.T("tip.continue") };
        // The Click handler is part of this partial class. It is the only event hook in the
        // window; everything else goes through bindings and the bound RecommendSystemCommand.
        continueButton.Click += OnContinueClick;

        // Root layout rows are Auto, star and Auto: the summary card keeps its natural height, the
        // main two-card area takes all remaining height, and the footer stays at the bottom. The
        // summary chips split their width 1 : 1.5 : 0.8 : 1.6 : 0.8. At the default 1020 px width,
        // subtracting 40 px margin, 2 px border, 32 px padding and four 12 px gaps leaves 898 px.
        // That is about 157.5 px per unit, so the CPU chip gets about 236 px, the GPU chip about
        // 252 px and the RAM and disk chips about 126 px each. The main area splits 1.6 : 1
        // between the live card and the recommendation card. The footer checkbox binds two-way to
        // DontShowDiagnosticsOnStartup.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Avalonia.Thickness(20),
            RowSpacing = 16,
            Children =
            {
                new Border { Classes = { "card" }, [Grid.RowProperty] = 0, Child = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock { Classes = { "title" }, Text = Loc.T("diag.summary") },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("1*,1.5*,0.8*,1.6*,0.8*"),
                            ColumnSpacing = 12,
                            Children =
                            {
                                new Border { Classes = { "chip" }, BorderBrush = (Avalonia.Media.IBrush?)this.FindResource("AppAccentBrush"), [Grid.ColumnProperty] = 0, Child = new StackPanel { Spacing = 2, Children = { new TextBlock { Classes = { "label" }, Text = Loc.T("diag.system") }, new TextBlock { Classes = { "value" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("SysLine") } } } },
                                new Border { Classes = { "chip" }, BorderBrush = (Avalonia.Media.IBrush?)this.FindResource("AppOrangeBrush"), [Grid.ColumnProperty] = 1, Child = new StackPanel { Spacing = 2, Children = { new TextBlock { Classes = { "label" }, Text = Loc.T("diag.cpu") }, new TextBlock { Classes = { "value" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("CpuLine") }, new TextBlock { Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("CpuSubLine") } } } },
                                new Border { Classes = { "chip" }, BorderBrush = (Avalonia.Media.IBrush?)this.FindResource("AppSuccessBrush"), [Grid.ColumnProperty] = 2, Child = new StackPanel { Spacing = 2, Children = { new TextBlock { Classes = { "label" }, Text = Loc.T("diag.ram") }, new TextBlock { Classes = { "value" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("RamLine") } } } },
                                new Border { Classes = { "chip" }, BorderBrush = (Avalonia.Media.IBrush?)this.FindResource("AppPurpleBrush"), [Grid.ColumnProperty] = 3, Child = new StackPanel { Spacing = 2, [!ToolTip.TipProperty] = new Avalonia.Data.Binding("GpuTooltip"), Children = { new TextBlock { Classes = { "label" }, Text = Loc.T("diag.gpu") }, new TextBlock { Classes = { "value" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("GpuLine") }, new TextBlock { Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("GpuSubLine") } } } },
                                new Border { Classes = { "chip" }, BorderBrush = (Avalonia.Media.IBrush?)this.FindResource("AppWarningBrush"), [Grid.ColumnProperty] = 4, Child = new StackPanel { Spacing = 2, Children = { new TextBlock { Classes = { "label" }, Text = Loc.T("diag.disk") }, new TextBlock { Classes = { "value" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("DiskLine") } } } },
                            },
                        },
                    },
                }},
                new Grid
                {
                    [Grid.RowProperty] = 1,
                    ColumnDefinitions = new ColumnDefinitions("1.6*,1*"),
                    ColumnSpacing = 16,
                    Children =
                    {
                        new Border { [Grid.ColumnProperty] = 0, Classes = { "card" }, Child = new Grid
                        {
                            RowDefinitions = new RowDefinitions("Auto,1*,1*,Auto"),
                            RowSpacing = 16,
                            Children =
                            {
                                new Grid
                                {
                                    // The header of the live card is a 2×2 grid: the title
                                    // stretches in the star column, the "last 60" caption sits
                                    // right-aligned in the Auto column, and ImpactSummary spans
                                    // both columns on the second row. The live card's own rows are
                                    // Auto, 1*, 1*, Auto, so the CPU and RAM rows share the
                                    // leftover height equally.
                                    ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                                    Children =
                                    {
                                        new TextBlock { Classes = { "title" }, Text = Loc.T("diag.live") },
                                        new TextBlock { [Grid.ColumnProperty] = 1, Classes = { "label" }, Text = Loc.T("diag.last60"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                                        new TextBlock { [Grid.RowProperty] = 1, [Grid.ColumnSpanProperty] = 2, Classes = { "label" }, Foreground = (Avalonia.Media.IBrush?)this.FindResource("AppSuccessBrush"), [!TextBlock.TextProperty] = new Avalonia.Data.Binding("ImpactSummary"), [ToolTip.TipProperty] = Loc.T("tip.diag.app") },
                                    },
                                },
                                new Grid
                                {
                                    [Grid.RowProperty] = 1,
                                    ColumnDefinitions = new ColumnDefinitions("120,1*"),
                                    ColumnSpacing = 16,
                                    Children =
                                    {
                                        new Panel
                                        {
                                            // The Panel stacks its children on top of each other,
                                            // so the bound gauge arc and the centred percentage
                                            // text overlap inside the same 120×120 square. This
                                            // size matches the fixed 120 column beside the
                                            // sparkline. The text formats CpuPct with F0, so 37.6
                                            // shows as "38%". The CPU history label trims with an
                                            // ellipsis, and the sparkline fills the remaining row
                                            // height.
                                            Width = 120, Height = 120,
                                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                            Children =
                                            {
                                                new GaugeControl { [!GaugeControl.ValueProperty] = new Avalonia.Data.Binding("CpuPct"), [GaugeControl.ArcBrushProperty] = this.FindResource("AppOrangeBrush") },
                                                new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Children =
                                                {
                                                    new TextBlock { Classes = { "big" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("CpuPct") { StringFormat = "{0:F0}%" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                                                    new TextBlock { Classes = { "label" }, Text = Loc.T("diag.cpu"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                                                }},
                                            },
                                        },
                                        new Grid
                                        {
                                            RowDefinitions = new RowDefinitions("Auto,*"),
                                            RowSpacing = 4,
                                            [Grid.ColumnProperty] = 1,
                                            Children =
                                            {
                                                new TextBlock { Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("CpuHistoryLabel"), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                                                new SparklineControl { [Grid.RowProperty] = 1, [!SparklineControl.ValuesProperty] = new Avalonia.Data.Binding("CpuHistory"), [SparklineControl.LineBrushProperty] = this.FindResource("AppOrangeBrush") },
                                            },
                                        },
                                    },
                                },
                                new Grid
                                {
                                    [Grid.RowProperty] = 2,
                                    ColumnDefinitions = new ColumnDefinitions("120,1*"),
                                    ColumnSpacing = 16,
                                    Children =
                                    {
                                        new Panel
                                        {
                                            // Same gauge-plus-sparkline layout as the CPU row,
                                            // driven by RamPct, RamHistoryLabel and RamHistory. It
                                            // is drawn with the accent brush. The bottom row then
                                            // shows GPU text, with GpuTooltip visible only when
                                            // HasGpuTooltip is true, and a 0–100 storage bar bound
                                            // to DiskPct beside DiskSubLine.
                                            Width = 120, Height = 120,
                                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                            Children =
                                            {
                                                new GaugeControl { [!GaugeControl.ValueProperty] = new Avalonia.Data.Binding("RamPct"), [GaugeControl.ArcBrushProperty] = this.FindResource("AppAccentBrush") },
                                                new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Children =
                                                {
                                                    new TextBlock { Classes = { "big" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("RamPct") { StringFormat = "{0:F0}%" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                                                    new TextBlock { Classes = { "label" }, Text = Loc.T("diag.ram"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                                                }},
                                            },
                                        },
                                        new Grid
                                        {
                                            RowDefinitions = new RowDefinitions("Auto,*"),
                                            RowSpacing = 4,
                                            [Grid.ColumnProperty] = 1,
                                            Children =
                                            {
                                                new TextBlock { Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("RamHistoryLabel") },
                                                new SparklineControl { [Grid.RowProperty] = 1, [!SparklineControl.ValuesProperty] = new Avalonia.Data.Binding("RamHistory"), [SparklineControl.LineBrushProperty] = this.FindResource("AppAccentBrush") },
                                            },
                                        },
                                    },
                                },
                                new Grid
                                {
                                    [Grid.RowProperty] = 3,
                                    ColumnDefinitions = new ColumnDefinitions("1*,1*"),
                                    ColumnSpacing = 16,
                                    Children =
                                    {
                                        new StackPanel { [Grid.ColumnProperty] = 0, Spacing = 4, Children =
                                        {
                                            new TextBlock { Classes = { "label" }, Text = Loc.T("diag.gpu") },
                                            new TextBlock { Classes = { "value" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("GpuLine") },
                                            new TextBlock { Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("GpuSubLine") },
                                            new TextBlock { Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("GpuTooltip"), [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("HasGpuTooltip"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                                        }},
                                        new StackPanel { [Grid.ColumnProperty] = 1, Spacing = 4, Children =
                                        {
                                            new TextBlock { Classes = { "label" }, Text = Loc.T("diag.storage") },
                                            new ProgressBar { Minimum = 0, Maximum = 100, [!ProgressBar.ValueProperty] = new Avalonia.Data.Binding("DiskPct"), Height = 10, Foreground = (Avalonia.Media.IBrush?)this.FindResource("AppSuccessBrush") },
                                            new TextBlock { Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("DiskSubLine") },
                                        }},
                                    },
                                },
                            },
                        }},
                        new Border { [Grid.ColumnProperty] = 1, Classes = { "card" }, Child = new ScrollViewer
                        {
                            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                            Content = new StackPanel
                            {
                                Spacing = 12,
                                Margin = new Avalonia.Thickness(0, 0, 14, 0),
                                Children =
                                {
                                    new TextBlock { Classes = { "title" }, Text = Loc.T("diag.recommended") },
                                    new TextBlock { Classes = { "label" }, Text = Loc.T("diag.intro"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                                    new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(0, 8, 0, 0), Children =
                                    {
                                        new TextBlock { FontSize = 36, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = (Avalonia.Media.IBrush?)this.FindResource("AppSuccessBrush"), [!TextBlock.TextProperty] = new Avalonia.Data.Binding("OptimizationScore") },
                                        new TextBlock { Classes = { "value" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("RecommendValue"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                                    } },
                                    new StackPanel { Spacing = 4, Children =
                                    {
                                        new Grid
                                        {
                                            // The score row puts its caption in the star column
                                            // and ImpactPercentValue in the Auto column. Below it,
                                            // ScoreValue fills a 0–10 bar, and a thin
                                            // indeterminate bar shows only while IsMeasuring is
                                            // true. The per-part grid (columns 140, star, 30:
                                            // caption, bar, number) is hidden whenever Impact is
                                            // null. Its bindings carry fallbacks, so an unresolved
                                            // path yields an empty bar and blank text, and F1
                                            // shows 6.84 as "6.8". The preset combo box binds
                                            // two-way to SelectedQualityPreset. The fast-GPU
                                            // checkbox appears only when CanEnableGpuAcceleration
                                            // is true. The re-measure button is disabled through
                                            // BoolConverters.Not while a measurement runs, which
                                            // keeps RecommendSystemCommand from being started
                                            // twice from here.
                                            ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                            Children =
                                            {
                                                new TextBlock { Classes = { "label" }, Text = Loc.T("diag.score") },
                                                new TextBlock { [Grid.ColumnProperty] = 1, Classes = { "value" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("ImpactPercentValue") },
                                            },
                                        },
                                        new ProgressBar { Minimum = 0, Maximum = 10, [!ProgressBar.ValueProperty] = new Avalonia.Data.Binding("ScoreValue"), Height = 10, Foreground = (Avalonia.Media.IBrush?)this.FindResource("AppSuccessBrush") },
                                        new ProgressBar { IsIndeterminate = true, Height = 4, [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsMeasuring") },
                                    } },
                                    new Grid
                                    {
                                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                                        ColumnDefinitions = new ColumnDefinitions("140,1*,30"),
                                        ColumnSpacing = 10, RowSpacing = 6,
                                        [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("Impact") { Converter = Avalonia.Data.Converters.ObjectConverters.IsNotNull },
                                        Children =
                                        {
                                            new TextBlock { Classes = { "label" }, Text = Loc.T("diag.part.single"), [Grid.RowProperty] = 0 },
                                            new ProgressBar { Minimum = 0, Maximum = 10, [!ProgressBar.ValueProperty] = new Avalonia.Data.Binding("Impact.CpuValue") { FallbackValue = "0" }, Height = 6, MinWidth = 0, Foreground = (Avalonia.Media.IBrush?)this.FindResource("AppOrangeBrush"), [Grid.RowProperty] = 0, [Grid.ColumnProperty] = 1, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                                            new TextBlock { Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Impact.CpuValue") { StringFormat = "{0:F1}", FallbackValue = "" }, [Grid.RowProperty] = 0, [Grid.ColumnProperty] = 2 },
                                            new TextBlock { [Grid.RowProperty] = 1, Classes = { "label" }, Text = Loc.T("diag.part.all") },
                                            new ProgressBar { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 1, Minimum = 0, Maximum = 10, [!ProgressBar.ValueProperty] = new Avalonia.Data.Binding("Impact.MaxValue") { FallbackValue = "0" }, Height = 6, MinWidth = 0, Foreground = (Avalonia.Media.IBrush?)this.FindResource("AppWarningBrush"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                                            new TextBlock { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 2, Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Impact.MaxValue") { StringFormat = "{0:F1}", FallbackValue = "" } },
                                            new TextBlock { [Grid.RowProperty] = 2, Classes = { "label" }, Text = Loc.T("diag.part.gpu") },
                                            new ProgressBar { [Grid.RowProperty] = 2, [Grid.ColumnProperty] = 1, Minimum = 0, Maximum = 10, [!ProgressBar.ValueProperty] = new Avalonia.Data.Binding("Impact.GpuValue") { FallbackValue = "0" }, Height = 6, MinWidth = 0, Foreground = (Avalonia.Media.IBrush?)this.FindResource("AppPurpleBrush"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                                            new TextBlock { [Grid.RowProperty] = 2, [Grid.ColumnProperty] = 2, Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Impact.GpuValue") { StringFormat = "{0:F1}", FallbackValue = "" } },
                                            new TextBlock { [Grid.RowProperty] = 3, Classes = { "label" }, Text = Loc.T("diag.part.ram") },
                                            new ProgressBar { [Grid.RowProperty] = 3, [Grid.ColumnProperty] = 1, Minimum = 0, Maximum = 10, [!ProgressBar.ValueProperty] = new Avalonia.Data.Binding("Impact.RamValue") { FallbackValue = "0" }, Height = 6, MinWidth = 0, Foreground = (Avalonia.Media.IBrush?)this.FindResource("AppSuccessBrush"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                                            new TextBlock { [Grid.RowProperty] = 3, [Grid.ColumnProperty] = 2, Classes = { "label" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Impact.RamValue") { StringFormat = "{0:F1}", FallbackValue = "" } },
                                        },
                                    },
                                    new StackPanel { Spacing = 4, [ToolTip.TipProperty] = Loc.T("tip.profile"), Children =
                                    {
                                        new TextBlock { Classes = { "label" }, Text = Loc.T("diag.change") },
                                        new ComboBox { [!ComboBox.ItemsSourceProperty] = new Avalonia.Data.Binding("QualityPresets"), [!ComboBox.SelectedItemProperty] = new Avalonia.Data.Binding("SelectedQualityPreset"), DisplayMemberBinding = new Avalonia.Data.Binding("QualityPresetName"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch },
                                    }},
                                    new StackPanel { Spacing = 4, Children =
                                    {
                                        new TextBlock { Classes = { "label" }, Text = Loc.T("diag.applies") },
                                        new TextBlock { Classes = { "value" }, FontSize = 12.5, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("PresetLine") },
                                        new TextBlock { Classes = { "value" }, FontSize = 12.5, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("RecommendLine") },
                                    } },
                                    new StackPanel { Spacing = 2, [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("CanEnableGpuAcceleration"), Children =
                                    {
                                        new CheckBox { Content = Loc.T("diag.fastgpu"), [!CheckBox.IsCheckedProperty] = new Avalonia.Data.Binding("EffectiveGpuAccelerationEnabled"), [ToolTip.TipProperty] = Loc.T("tip.diag.fastgpu") },
                                        new TextBlock { Classes = { "label" }, Text = Loc.T("diag.fastgpu.note"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                                    }},
                                    new Button { Content = Loc.T("diag.remeasure"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, [!Button.CommandProperty] = new Avalonia.Data.Binding("RecommendSystemCommand"), [!Avalonia.Input.InputElement.IsEnabledProperty] = new Avalonia.Data.Binding("IsMeasuring") { Converter = Avalonia.Data.Converters.BoolConverters.Not }, [ToolTip.TipProperty] = Loc.T("tip.remeasure") },
                                }
                            }
                        }},
                    },
                },
                new Grid
                {
                    [Grid.RowProperty] = 2,
                    ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                    ColumnSpacing = 12,
                    Children =
                    {
                        new CheckBox { Content = Loc.T("diag.dontshow"), [!CheckBox.IsCheckedProperty] = new Avalonia.Data.Binding("DontShowDiagnosticsOnStartup"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, [ToolTip.TipProperty] = Loc.T("tip.dontshow") },
                        continueButton,
                    },
                },
            },
        };
    }
}
