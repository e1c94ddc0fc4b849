/*
 * Builds the guided-tour overlay's whole visual tree in code instead of markup.
 * InitializeComponent calls AddStyles first, so every class used by the controls already has its
 * style. It then creates each control, registers the named ones in a NameScope, binds brushes to
 * theme resources and texts to localization keys, and hooks up the click handlers. The layers go
 * into one Panel, and that Panel becomes the content. Only after that is the scope attached to
 * this control and completed, so name lookups start with every name already registered.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.Views;

/// <summary>
/// The guided-tour overlay — the app's in-app manual. It holds the spotlight
/// dim (<see cref="TourDim"/>), the step card, the tutorials hub, the hint
/// chip and the help dot.
/// </summary>
public sealed partial class TourLayer : UserControl
{
    /// <summary>
    /// Each field is assigned exactly once in InitializeComponent through Register. The null!
    /// initializer only silences nullable warnings, so reading a field before InitializeComponent
    /// runs yields null.
    /// </summary>
    private TourDim Dim = null!;
    private TourGuideView Guide = null!;
    private Canvas Stage = null!;
    private Border Card = null!;
    private TextBlock ChapterText = null!;
    private TextBlock CountText = null!;
    private Border ProgressFill = null!;
    private TextBlock TitleText = null!;
    private Border KeyChip = null!;
    private TextBlock KeyText = null!;
    private TextBlock BodyText = null!;
    private TextBlock TryText = null!;
    private StackPanel CoachRow = null!;
    private TextBlock CoachText = null!;
    private Button DoItButton = null!;
    private Button MoreButton = null!;
    private TextBlock NiceText = null!;
    private Button BackButton = null!;
    private Button GoButton = null!;
    private Border Hub = null!;
    private TextBlock HubProgress = null!;
    private ProgressBar HubBar = null!;
    private StackPanel HubRows = null!;
    private Border HintHolder = null!;
    private TextBlock HintText = null!;
    private Border DotHolder = null!;
    private Button DotButton = null!;

    /// <summary>
    /// Panel children draw in order, so Dim is at the bottom, then Guide, then Stage, then
    /// HintHolder, with DotHolder on top and able to take clicks over everything else. Card and Hub
    /// sit on the Stage canvas so they can be placed at absolute coordinates. Every button is
    /// created with Focusable false, so clicking the overlay does not take keyboard focus from the
    /// app beneath it. DotHolder's visibility is bound to TourButtonVisible on the inherited
    /// DataContext, not set here. Dim, Guide, Card, Hub, HintHolder and CoachRow start hidden.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        AddStyles();

        Dim = Register(scope, "Dim", new TourDim { IsVisible = false });
        Guide = Register(scope, "Guide", new TourGuideView { IsVisible = false });

        // ── Step card ───────────────────────────────────────────────────
        ChapterText = Register(scope, "ChapterText", new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        BindResource(ChapterText, TextBlock.ForegroundProperty, "AppTextMutedBrush");

        CountText = Register(scope, "CountText", new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        Grid.SetColumn(CountText, 1);
        BindResource(CountText, TextBlock.ForegroundProperty, "AppTextMutedBrush");

        var tutorialsButton = new Button { Classes = { "tourhead" }, Focusable = false };
        Grid.SetColumn(tutorialsButton, 2);
        SetText(tutorialsButton, ContentControl.ContentProperty, "tour.tutorials");
        tutorialsButton.Click += OnMenuClick;
        SetText(tutorialsButton, ToolTip.TipProperty, "tip.tour.tutorials");

        var exitButton = new Button { Classes = { "tourhead" }, Focusable = false };
        Grid.SetColumn(exitButton, 3);
        SetText(exitButton, ContentControl.ContentProperty, "tour.exit");
        exitButton.Click += OnExitClick;
        SetText(exitButton, ToolTip.TipProperty, "tip.tour.exit");

        var headerRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 2,
            Children = { ChapterText, CountText, tutorialsButton, exitButton },
        };

        ProgressFill = Register(scope, "ProgressFill", new Border
        {
            Height = 3,
            CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        BindResource(ProgressFill, Border.BackgroundProperty, "AppAccentFillBrush");

        var progressTrack = new Border
        {
            Height = 3,
            CornerRadius = new CornerRadius(2),
            ClipToBounds = true,
            Child = ProgressFill,
        };
        BindResource(progressTrack, Border.BackgroundProperty, "AppBorderBrush");

        TitleText = Register(scope, "TitleText", new TextBlock
        {
            FontSize = HubRight,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        BindResource(TitleText, TextBlock.ForegroundProperty, "AppTextBrush");

        KeyText = Register(scope, "KeyText", new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
        });
        BindResource(KeyText, TextBlock.ForegroundProperty, "AppTextSoftBrush");

        KeyChip = Register(scope, "KeyChip", new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 2),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = KeyText,
        });
        Grid.SetColumn(KeyChip, 1);
        BindResource(KeyChip, Border.BackgroundProperty, "AppBorderBrush");

        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
            Children = { TitleText, KeyChip },
        };

        BodyText = Register(scope, "BodyText", new TextBlock
        {
            FontSize = 13.5,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
        });
        BindResource(BodyText, TextBlock.ForegroundProperty, "AppTextSoftBrush");

        TryText = Register(scope, "TryText", new TextBlock { FontSize = 12 });
        SetText(TryText, TextBlock.TextProperty, "tour.try");
        BindResource(TryText, TextBlock.ForegroundProperty, "AppSuccessBrush");

        CoachText = Register(scope, "CoachText", new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
        });
        BindResource(CoachText, TextBlock.ForegroundProperty, "AppTextSoftBrush");

        var undoButton = new Button { Classes = { "tourquiet" }, Focusable = false };
        SetText(undoButton, ContentControl.ContentProperty, "tour.undo");
        undoButton.Click += OnUndoClick;

        DoItButton = Register(scope, "DoItButton", new Button { Classes = { "tourquiet" }, Focusable = false });
        SetText(DoItButton, ContentControl.ContentProperty, "tour.doit");
        DoItButton.Click += OnDoItClick;

        CoachRow = Register(scope, "CoachRow", new StackPanel
        {
            Spacing = 6,
            IsVisible = false,
            Children =
            {
                CoachText,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { undoButton, DoItButton },
                },
            },
        });

        MoreButton = Register(scope, "MoreButton", new Button { Classes = { "tourlink" }, Focusable = false });
        SetText(MoreButton, ContentControl.ContentProperty, "tour.more");
        MoreButton.Click += OnMoreClick;

        NiceText = Register(scope, "NiceText", new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        });
        SetText(NiceText, TextBlock.TextProperty, "tour.nice");
        BindResource(NiceText, TextBlock.ForegroundProperty, "AppSuccessBrush");

        BackButton = Register(scope, "BackButton", new Button { Classes = { "tourquiet" }, Focusable = false });
        Grid.SetColumn(BackButton, 2);
        BackButton.Click += OnBackClick;

        GoButton = Register(scope, "GoButton", new Button { Focusable = false });
        Grid.SetColumn(GoButton, 3);
        GoButton.Click += OnGoClick;

        var footerRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
            Children = { MoreButton, NiceText, BackButton, GoButton },
        };

        Card = Register(scope, "Card", new Border
        {
            Classes = { "tourcard" },
            Width = CardWidth,
            Padding = new Thickness(16, 12),
            IsVisible = false,
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    headerRow,
                    progressTrack,
                    titleRow,
                    BodyText,
                    TryText,
                    CoachRow,
                    footerRow,
                },
            },
        });

        // ── Tutorials hub ───────────────────────────────────────────────
        var hubTitle = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetText(hubTitle, TextBlock.TextProperty, "tour.hub.title");
        BindResource(hubTitle, TextBlock.ForegroundProperty, "AppTextBrush");

        var closeButton = new Button { Classes = { "touricon" }, Content = "✕", Focusable = false };
        Grid.SetColumn(closeButton, 1);
        closeButton.Click += OnCloseClick;
        SetText(closeButton, ToolTip.TipProperty, "tour.close");

        var hubHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(10, 0, 2, 6),
            Children = { hubTitle, closeButton },
        };

        HubProgress = Register(scope, "HubProgress", new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(10, 0, 10, 2),
        });
        BindResource(HubProgress, TextBlock.ForegroundProperty, "AppTextMutedBrush");

        HubBar = Register(scope, "HubBar", new ProgressBar
        {
            Height = 4,
            MinHeight = 4,
            Margin = new Thickness(10, 0, 10, 6),
            Minimum = 0,
        });

        HubRows = Register(scope, "HubRows", new StackPanel { Spacing = 2 });

        var hubDivider = new Border
        {
            Height = 1,
            Margin = new Thickness(10, 4, 10, 4),
        };
        BindResource(hubDivider, Border.BackgroundProperty, "AppBorderBrush");

        var hubHelpText = new TextBlock { FontSize = 13 };
        SetText(hubHelpText, TextBlock.TextProperty, "tour.hub.help");
        BindResource(hubHelpText, TextBlock.ForegroundProperty, "AppAccentBrush");

        var hubHelpButton = new Button
        {
            Classes = { "tourrow" },
            Focusable = false,
            Content = hubHelpText,
        };
        hubHelpButton.Click += OnHubHelpClick;

        Hub = Register(scope, "Hub", new Border
        {
            Classes = { "tourcard" },
            Width = HubWidth,
            Padding = new Thickness(10, 12),
            IsVisible = false,
            Child = new StackPanel
            {
                Spacing = 4,
                Children = { hubHeader, HubProgress, HubBar, HubRows, hubDivider, hubHelpButton },
            },
        });

        Stage = Register(scope, "Stage", new Canvas { Children = { Card, Hub } });

        // ── Hint chip ───────────────────────────────────────────────────
        HintText = Register(scope, "HintText", new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
        });
        BindResource(HintText, TextBlock.ForegroundProperty, "AppAccentBrush");

        var hintButton = new Button
        {
            Classes = { "tourrow" },
            Focusable = false,
            Padding = new Thickness(10, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = HintText,
        };
        hintButton.Click += OnHintClick;
        SetText(hintButton, ToolTip.TipProperty, "tip.tour.learn");

        var hintOffButton = new Button
        {
            Classes = { "touricon" },
            Content = "✕",
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        hintOffButton.Click += OnHintOffClick;
        SetText(hintOffButton, ToolTip.TipProperty, "tip.tour.learn.off");

        HintHolder = Register(scope, "HintHolder", new Border
        {
            Classes = { "tourcard" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 64, 38),
            Padding = new Thickness(4),
            IsVisible = false,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                Children = { hintButton, hintOffButton },
            },
        });

        // ── Help dot ────────────────────────────────────────────────────
        DotButton = Register(scope, "DotButton", new Button
        {
            Classes = { "tourdot" },
            Content = "?",
            Focusable = false,
        });
        DotButton.Click += OnDotClick;
        SetText(DotButton, ToolTip.TipProperty, "tip.tour");

        DotHolder = Register(scope, "DotHolder", new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(19),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, HubRight, 38),
            BoxShadow = BoxShadows.Parse("0 4 14 0 #60000000"),
            RenderTransform = new ScaleTransform(),
            Child = DotButton,
        });
        DotHolder.Bind(IsVisibleProperty, new Binding("TourButtonVisible"));

        Content = new Panel
        {
            Children = { Dim, Guide, Stage, HintHolder, DotHolder },
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// The styles go into this control's own Styles collection, so they match only inside the
    /// overlay. Brushes use DynamicResourceExtension so they follow resource changes, such as a
    /// theme switch, without rebuilding the controls.
    /// </summary>
    private void AddStyles()
    {
        // Shared look for the floating panels: the step card, the hub and the hint chip all carry
        // the tourcard class.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tourcard"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AppPanelRaisedBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AppBorderAccentBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 12 36 0 #70000000")),
            },
        });

        // Accent-filled primary button style.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tourgo"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AppAccentFillBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppOnAccentBrush")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 7)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
            },
        });

        // On hover, the Fluent button template paints PART_ContentPresenter directly. Restyling
        // the button's own Background would be hidden on pointerover, so this rule targets the
        // presenter to keep the accent fill while hovering.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tourgo").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AppAccentFillHoverBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("AppOnAccentBrush")),
            },
        });

        // Transparent secondary button, used by Back, Undo and Do it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tourquiet"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppTextSoftBrush")),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
            },
        });

        // Zero horizontal padding lets this button read like an inline text link.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tourlink"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppAccentBrush")),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 7)),
            },
        });

        // Fixed 26 by 26 square with centred content, sized for a single glyph such as the close
        // mark.
        Styles.Add(new Style(x => x.OfType<Button>().Class("touricon"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppTextMutedBrush")),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(Layoutable.WidthProperty, 26d),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(Layoutable.MinHeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Small outlined buttons in the card header; the 4-unit left margin spaces them apart
        // inside the header grid.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tourhead"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AppBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppTextSoftBrush")),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(Layoutable.MinHeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(9, 0)),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 0, 0, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Extra accent outline for a row that also carries the next class. The base tourrow style
        // sets no border, so the two rules never set the same property.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tourrow").Class("next"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AppAccentBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            },
        });

        // Full-width transparent rows; stretching the content lets a row's inner layout fill the
        // whole width.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tourrow"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
            },
        });

        // Round help button: a 38-unit size with a 19-unit corner radius gives a circle, matching
        // its DotHolder border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tourdot"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 38d),
                new Setter(Layoutable.HeightProperty, 38d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(19)),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AppPanelRaisedBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AppAccentBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.5)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppAccentBrush")),
                new Setter(TemplatedControl.FontSizeProperty, HubRight),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Added after the base tourdot style, so when the button also has the open class these
        // setters override its background and foreground.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tourdot").Class("open"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AppAccentFillBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppOnAccentBrush")),
            },
        });

        // Same presenter-level hover rule as for the primary button, applied only while the dot is
        // open.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tourdot").Class("open").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AppAccentFillHoverBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("AppOnAccentBrush")),
            },
        });

        // A soft pulse that invites a first click, five times over.
        Styles.Add(new Style(x => x.OfType<Border>().Class("invite"))
        {
            Animations =
            {
                new Animation
                {
                    // Each pulse lasts 1100 ms, so five iterations run about 5.5 seconds and then
                    // stop. The ScaleTransform setters drive the Border's RenderTransform, which
                    // is why DotHolder is given a ScaleTransform.
                    Duration = TimeSpan.FromMilliseconds(1100),
                    IterationCount = new IterationCount(5),
                    Easing = new SineEaseInOut(),
                    Children =
                    {
                        new KeyFrame
                        {
                            // Matching scale 1 at the start and end cues means each iteration
                            // begins and ends at rest, so repeats join without a jump. Only the
                            // 0.5 cue grows the border to 1.28 times its size.
                            Cue = new Cue(0d),
                            Setters =
                            {
                                new Setter(ScaleTransform.ScaleXProperty, 1d),
                                new Setter(ScaleTransform.ScaleYProperty, 1d),
                            },
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(0.5d),
                            Setters =
                            {
                                new Setter(ScaleTransform.ScaleXProperty, 1.28),
                                new Setter(ScaleTransform.ScaleYProperty, 1.28),
                            },
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1d),
                            Setters =
                            {
                                new Setter(ScaleTransform.ScaleXProperty, 1d),
                                new Setter(ScaleTransform.ScaleYProperty, 1d),
                            },
                        },
                    },
                },
            },
        });
    }

    /// <summary>
    /// Setting Name on the control and registering it in the scope together keeps the control's own
    /// name equal to the key used for lookup. Returning the control lets a field be assigned and
    /// registered in one expression.
    /// </summary>
    private static T Register<T>(INameScope scope, string name, T control) where T : Control
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// GetResourceObservable resolves the key through the control's resource lookup and emits again
    /// whenever that resource changes. The bound property therefore tracks theme changes, where a
    /// one-time lookup would not.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Turns a localization key into a value for any property, including tooltips and button
    /// content.
    /// </summary>
    private static void SetText(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension is evaluated directly with a null service provider, outside the XAML
        // loader.
        object value = new TExtension(key).ProvideValue(null!);
        // A binding result is attached so the property keeps tracking its source. Any other result
        // is written once as a fixed value.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
