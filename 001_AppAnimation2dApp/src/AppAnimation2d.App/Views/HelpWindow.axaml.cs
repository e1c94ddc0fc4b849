/*
 * Shows the help handbook in the active language, with a page index or search results on the left,
 * the rendered article in the middle and its table of contents on the right. Open is the main
 * entry point: locale buttons, in-page links, Enter in the search box and the index, hub and
 * footer buttons all call it. Open rebuilds the article, the table of contents and the index. The
 * shared state is _locale and _current, the id of the page on show, which the index reads to
 * highlight the current entry.
 */
namespace AppAnimation2d.App.Views;

using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Metadata;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Icons;
using AppAnimation2d.Core.Help;

public sealed partial class HelpWindow : Window
{
    /// <summary>
    /// Window width in pixels below which FitColumns hides the table of contents and gives its
    /// column zero width.
    /// </summary>
    private const double NarrowWidth = 1000;

    private readonly HelpRenderer _renderer;
    private string _locale;
    /// <summary>
    /// Starts as "learn", but after Open it holds the id of the page actually shown, which differs
    /// from the request when Open falls back to the start page.
    /// </summary>
    private string _current;

    public HelpWindow()
    {
        _locale = Loc.Instance.ActiveLanguage;
        _current = "learn";
        InitializeComponent();
        // The renderer gets OpenLink, so links inside rendered blocks go through the same id,
        // anchor and web routing as the window's own buttons.
        _renderer = new HelpRenderer(OpenLink);

        SpanishButton.Click += (_, _) => UseLocale("es");
        EnglishButton.Click += (_, _) => UseLocale("en");
        SearchBox.TextChanged += (_, _) => RefreshIndex();
        SearchBox.KeyDown += OnSearchKey;
        SizeChanged += (_, _) => FitColumns();

        // Runs last because Open needs the renderer and the named controls; it renders the first
        // page in the language currently active in Loc.
        UseLocale(_locale);
    }

    private static HelpLibrary Library => HelpService.Library;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // AppAppearance.ThemeChanged is a static event that holds a reference to this window.
        // OnClosed removes the handler so a closed window is not kept alive or redrawn.
        AppAppearance.ThemeChanged += RedrawForTheme;
    }

    protected override void OnClosed(EventArgs e)
    {
        AppAppearance.ThemeChanged -= RedrawForTheme;
        base.OnClosed(e);
    }

    /// <summary>Rebuilds the current page so its drawings take the new theme's ink.</summary>
    private void RedrawForTheme()
    {
        // Open resets the scroll offset to zero, so the offset is saved first and restored
        // afterwards to keep the reader at the same place.
        var offset = ArticleScroll.Offset;
        if (_current is { } current)
            Open(current);
        ArticleScroll.Offset = offset;
    }

    public void Open(string target)
    {
        // A target is either "id" or "id#anchor". For "export#formats", mark is 6, id is "export",
        // and "formats" is scrolled to once layout has run.
        var mark = target.IndexOf('#');
        var id = mark < 0 ? target : target[..mark];
        // An unknown id falls back to the start page. If the start page is also missing in this
        // locale, the window stays as it was.
        var doc = Library.Find(_locale, id) ?? Library.Find(_locale, "learn");
        if (doc is null) return;
        _current = doc.Meta.Id;

        Article.Children.Clear();
        Article.Children.Add(Header(doc));
        _renderer.Render(Article, doc.Blocks);
        if (doc.Meta.Id == "learn") Article.Children.Add(HubCards());
        Article.Children.Add(Footer(doc));
        BuildToc(doc);
        // Runs after _current is updated so the index highlights the page just opened.
        RefreshIndex();

        ArticleScroll.Offset = new Vector();
        if (mark >= 0)
            Dispatcher.UIThread.Post(() => ScrollTo(target[(mark + 1)..]), DispatcherPriority.Background);
    }

    private void UseLocale(string locale)
    {
        _locale = locale;
        // Both toggle buttons are set on every switch so that only the chosen language shows as
        // checked.
        SpanishButton.IsChecked = locale == "es";
        EnglishButton.IsChecked = locale == "en";
        // Reopens the same page id in the new language, or the start page if that id is not found
        // there.
        Open(_current);
    }

    private void OpenLink(string target)
    {
        // The "id:" prefix opens another page and a leading '#' scrolls within the current one.
        // Anything else is launched only if it is an absolute http or https URI; other strings are
        // ignored. The launch task is not awaited.
        if (target.StartsWith("id:", StringComparison.Ordinal))
        {
            Open(target[3..]);
            return;
        }

        if (target.StartsWith('#'))
        {
            ScrollTo(target[1..]);
            return;
        }

        if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
            _ = Launcher.LaunchUriAsync(uri);
    }

    private void ScrollTo(string anchor)
    {
        // Unknown anchors are ignored. TranslatePoint returns null when no position can be worked
        // out relative to Article, and then nothing scrolls.
        if (!_renderer.Anchors.TryGetValue(anchor, out var control)) return;
        if (control.TranslatePoint(new Point(0, 0), Article) is not { } point) return;
        // Adds Article's top margin to turn the point into a scroll offset and leaves 12 pixels
        // above the heading, with a floor of zero. For example, Y 300 with a top margin of 24
        // gives an offset of 312.
        ArticleScroll.Offset = new Vector(0, Math.Max(0, point.Y + Article.Margin.Top - 12));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Ctrl+K focuses the search box and selects its text. Escape clears a non-empty query, and
        // TextChanged then rebuilds the full index. Escape on an empty box is left unhandled.
        if (e.Key == Key.K && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && !string.IsNullOrEmpty(SearchBox.Text))
        {
            SearchBox.Text = "";
            e.Handled = true;
        }
    }

    private void OnSearchKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || string.IsNullOrWhiteSpace(SearchBox.Text)) return;
        // Enter opens the first search result. With no results nothing opens, but the key is still
        // marked handled.
        if (Library.Search(_locale, SearchBox.Text).FirstOrDefault() is { } first)
            Open(first.Meta.Id);
        e.Handled = true;
    }

    private void FitColumns()
    {
        // There are two breakpoints. Below 1000 pixels the table of contents is hidden; below 760
        // the index column shrinks from 260 to 200. A width of 800 therefore hides the table of
        // contents and keeps the index at 260.
        var narrow = Bounds.Width < NarrowWidth;
        TocScroll.IsVisible = !narrow;
        Body.ColumnDefinitions[2].Width = new GridLength(narrow ? 0 : 220);
        Body.ColumnDefinitions[0].Width = new GridLength(Bounds.Width < 760 ? 200 : 260);
    }

    private void BuildToc(HelpDoc doc)
    {
        TocPanel.Children.Clear();
        // Pages without sections get an empty table of contents with no caption.
        if (doc.Sections.Count == 0) return;
        TocPanel.Children.Add(Caption(Loc.T("help.toc")));
        foreach (var heading in doc.Sections)
        {
            // Each button captures its own heading's anchor for its scroll action.
            var anchor = heading.Anchor;
            TocPanel.Children.Add(NavButton(heading.Plain, null, false, () => ScrollTo(anchor)));
        }
    }

    // ---- Chrome ------------------------------------------------------------

    private static TextBlock Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(8, 10, 0, 4), Foreground = Res("AppTextDimBrush"),
    };

    /// <summary>
    /// Shared by the table of contents, the index and the related list. current marks the page on
    /// show with semibold text and the active background brush.
    /// </summary>
    private static Button NavButton(string title, string? detail, bool current, Action click)
    {
        var body = new StackPanel { Spacing = 1 };
        body.Children.Add(new TextBlock
        {
            Text = title, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            FontWeight = current ? FontWeight.SemiBold : FontWeight.Normal,
        });
        if (detail is not null)
            body.Children.Add(new TextBlock
            {
                Text = detail, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = Res("AppTextMutedBrush"),
            });
        var button = new Button
        {
            Content = body, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 6),
            Background = current ? Res("AppActiveAltBrush") : Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Looks the brush up for the current theme variant. It returns null when there is no
    /// application, the key is missing or the value is not a brush.
    /// </summary>
    private static IBrush? Res(string key) =>
        Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var value) == true
            ? value as IBrush : null;

    // ---- Index -------------------------------------------------------------

    private void RefreshIndex()
    {
        IndexPanel.Children.Clear();
        // A non-blank trimmed query shows results with a count caption, including a count of zero.
        // Otherwise the full index is built.
        var query = SearchBox.Text?.Trim() ?? "";
        if (query.Length > 0)
        {
            var results = Library.Search(_locale, query);
            IndexPanel.Children.Add(Caption(Loc.F("help.results", results.Count)));
            if (results.Count == 0)
                IndexPanel.Children.Add(new TextBlock
                {
                    Text = Loc.T("help.noresults"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8, 4), Foreground = Res("AppTextMutedBrush"),
                });
            foreach (var page in results)
                IndexPanel.Children.Add(PageButton(page, true));
            return;
        }

        // The start page is listed first. After it, a section caption is added whenever a page's
        // section differs from the previous one, so pages must arrive grouped by section or a
        // caption repeats.
        if (Library.Find(_locale, "learn") is { } start)
            IndexPanel.Children.Add(PageButton(start, false));
        string? lastSection = null;
        foreach (var page in Library.Pages(_locale))
        {
            if (page.Meta.Section != lastSection)
            {
                lastSection = page.Meta.Section;
                IndexPanel.Children.Add(Caption(Loc.T("help.section." + lastSection)));
            }
            IndexPanel.Children.Add(PageButton(page, false));
        }
    }

    private Button PageButton(HelpDoc doc, bool withDetail)
    {
        // The id is copied so the click handler opens this page. The id is compared with _current
        // when the button is built, so the highlight changes only when the index is rebuilt.
        var id = doc.Meta.Id;
        return NavButton(
            doc.Meta.H1,
            withDetail ? doc.Meta.Description : null,
            id == _current,
            () => Open(id));
    }

    // ---- Article chrome ----------------------------------------------------

    private StackPanel Header(HelpDoc doc)
    {
        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 6) };
        // Breadcrumb: the start page shows only the home label, and other pages show "home ›
        // section".
        panel.Children.Add(new TextBlock
        {
            Text = doc.Meta.Id == "learn"
                ? Loc.T("help.home")
                : Loc.T("help.home") + "  ›  " + Loc.T("help.section." + doc.Meta.Section),
            FontSize = 12, Foreground = Res("AppTextMutedBrush"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = doc.Meta.H1, FontSize = 26, FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap, Foreground = Res("AppTextBrush"),
        });

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        meta.Children.Add(new TextBlock
        {
            Text = Loc.F("help.minutes", doc.ReadingMinutes), FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Foreground = Res("AppTextMutedBrush"),
        });
        // The shortcut label and key cap appear only when the page's metadata defines a shortcut.
        if (doc.Meta.Shortcut is { } shortcut)
        {
            meta.Children.Add(new TextBlock
            {
                Text = Loc.T("help.shortcut"), FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, Foreground = Res("AppTextMutedBrush"),
            });
            meta.Children.Add(HelpRenderer.Key(shortcut, 14));
        }
        meta.Children.Add(WebLink(doc));
        panel.Children.Add(meta);
        return panel;
    }

    private Button WebLink(HelpDoc doc)
    {
        // The web address is for the same page in the current locale. It is opened through
        // OpenLink, so only http and https addresses launch.
        var url = HelpWeb.Page(_locale, doc.Meta);
        var button = new Button
        {
            Content = Loc.T("help.openweb") + " ↗",
            FontSize = 12, Padding = new Thickness(8, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(button, url);
        button.Click += (_, _) => OpenLink(url);
        return button;
    }

    /// <summary>Cards for every page on the first screen — the way into the handbook.</summary>
    private StackPanel HubCards()
    {
        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
        // Lists every page the library returns for this locale as a card with its title and
        // description.
        foreach (var page in Library.Pages(_locale))
            panel.Children.Add(NavCard(page));
        return panel;
    }

    private StackPanel Footer(HelpDoc doc)
    {
        var panel = new StackPanel { Spacing = 10, Margin = new Thickness(0, 26, 0, 0) };
        var nav = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
        // Previous and next cards appear only when the id is set and found in the current locale.
        if (doc.Meta.Prev is { } prevId && Library.Find(_locale, prevId) is { } prev)
            nav.Children.Add(NavCard(prev, Loc.T("help.prev")));
        if (doc.Meta.Next is { } nextId && Library.Find(_locale, nextId) is { } next)
        {
            var card = NavCard(next, Loc.T("help.next"));
            // The next card is placed in column 1 so it stays on the right even when there is no
            // previous card.
            Grid.SetColumn(card, 1);
            nav.Children.Add(card);
        }
        panel.Children.Add(nav);

        // OfType drops related ids that resolve to null in this locale.
        var related = doc.Meta.Related.Select(id => Library.Find(_locale, id)).OfType<HelpDoc>().ToList();
        if (related.Count > 0)
        {
            panel.Children.Add(Caption(Loc.T("help.related")));
            foreach (var page in related)
                panel.Children.Add(NavButton(page.Meta.H1, null, false, () => Open(page.Meta.Id)));
        }

        panel.Children.Add(new TextBlock
        {
            Text = Loc.F("help.version", doc.Meta.Updated, doc.Meta.Version),
            FontSize = 11, Margin = new Thickness(0, 10, 0, 0), Foreground = Res("AppTextDimBrush"),
        });
        return panel;
    }

    private Button NavCard(HelpDoc doc, string? label = null)
    {
        var body = new StackPanel { Spacing = 3 };
        // Labelled cards, used for previous and next, show the label and title. Unlabelled hub
        // cards show the title and description instead.
        if (label is not null)
            body.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Res("AppTextMutedBrush") });
        body.Children.Add(new TextBlock
        {
            Text = doc.Meta.H1, FontSize = 14, FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap, Foreground = Res("AppTextBrush"),
        });
        if (label is null)
            body.Children.Add(new TextBlock
            {
                Text = doc.Meta.Description, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = Res("AppTextMutedBrush"),
            });

        var id = doc.Meta.Id;
        var button = new Button
        {
            Content = body, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 10), CornerRadius = new CornerRadius(10),
            Background = Res("AppPanelRaisedAltBrush"), BorderBrush = Res("AppBorderBrush"),
            BorderThickness = new Thickness(1),
        };
        button.Click += (_, _) => Open(id);
        return button;
    }
}
