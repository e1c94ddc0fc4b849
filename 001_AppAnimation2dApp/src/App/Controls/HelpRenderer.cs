/*
 * Turns a list of help blocks into Avalonia controls and appends them to a target panel. Headings
 * are recorded by anchor so callers can look them up. Render sends each block through Block to a
 * builder for its kind. Paragraphs, list items, table cells and callouts all build their text
 * through Text, which converts inline runs via Inline. Colors come from application theme
 * resources through Brush, and link clicks are passed to the callback supplied at construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AppAnimation2d.Core.Help;

namespace AppAnimation2d.App.Controls;

public sealed class HelpRenderer
{
    private const double BodySize = 14.5;
    private static readonly FontFamily KeyFont = new("Consolas, Cascadia Mono, monospace");
    private readonly Action<string> _openLink;
    /// <summary>
    /// Maps heading anchors to their heading TextBlocks, with exact ordinal matching. It is
    /// refilled on each Render.
    /// </summary>
    private readonly Dictionary<string, Control> _anchors;

    public HelpRenderer(Action<string> openLink)
    {
        _openLink = openLink;
        _anchors = new Dictionary<string, Control>(StringComparer.Ordinal);
    }

    public IReadOnlyDictionary<string, Control> Anchors => _anchors;

    public void Render(Panel target, IReadOnlyList<HelpBlock> blocks)
    {
        // Only the anchor map is reset here; the target's existing children are kept, so calling
        // Render twice on one panel appends a second copy.
        _anchors.Clear();
        foreach (var block in blocks)
        {
            target.Children.Add(Block(block));
        }
    }

    /// <summary>
    /// Block kinds with no matching case become an empty Panel, so they take a slot but show
    /// nothing.
    /// </summary>
    private Control Block(HelpBlock block) => block switch
    {
        HelpHeading heading => Heading(heading),
        HelpParagraph paragraph => Text(paragraph.Text, BodySize),
        HelpList list => List(list),
        HelpTable table => Table(table),
        HelpCallout callout => Callout(callout),
        HelpImage image => Image(image),
        _ => new Panel()
    };

    private TextBlock Heading(HelpHeading heading)
    {
        // Level 2 headings get size 20 and an 18 top margin; every other level gets 16.5 and 8.
        var text = Text(heading.Text, heading.Level == 2 ? 20 : 16.5);
        text.FontWeight = FontWeight.SemiBold;
        text.Margin = new Thickness(0, heading.Level == 2 ? 18 : 8, 0, 0);
        text.Foreground = Brush("AppTextBrush");
        // A duplicate anchor overwrites the earlier entry, so lookup finds the last heading with
        // that anchor.
        _anchors[heading.Anchor] = text;
        return text;
    }

    private Control List(HelpList list)
    {
        var grid = new StackPanel { Spacing = 6 };
        for (var index = 0; index < list.Items.Count; index++)
        {
            // A fixed 28-wide first column holds the bullet or number, and the item text takes the
            // remaining width.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("28,*") };
            var bullet = new TextBlock
            {
                Text = list.Ordered ? $"{index + 1}." : "•",
                FontSize = BodySize,
                FontWeight = list.Ordered ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = Accent
            };
            var item = Text(list.Items[index], BodySize);
            Grid.SetColumn(item, 1);
            row.Children.Add(bullet);
            row.Children.Add(item);
            grid.Children.Add(row);
        }
        return grid;
    }

    private Control Table(HelpTable table)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(string.Join(',', Enumerable.Repeat("*", table.Header.Count)))
        };
        AddRow(grid, table.Header, header: true);
        foreach (var row in table.Rows)
        {
            AddRow(grid, row, header: false);
        }
        return new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("AppBorderBrush"),
            ClipToBounds = true
        };
    }

    private void AddRow(Grid grid, IReadOnlyList<IReadOnlyList<HelpInline>> cells, bool header)
    {
        // Rows take their index from the rows already defined, so the header is always row 0 and
        // data rows follow in call order.
        var rowIndex = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var column = 0; column < cells.Count; column++)
        {
            var text = Text(cells[column], header ? 12.5 : 13);
            if (header)
            {
                text.FontWeight = FontWeight.SemiBold;
            }
            var cell = new Border
            {
                Child = text,
                Padding = new Thickness(10, 7),
                Background = header ? Brush("AppPanelRaisedBrush")
                    : rowIndex % 2 == 0 ? Brush("AppPanelBrush") : null,
                BorderBrush = Brush("AppBorderFaintBrush"),
                BorderThickness = new Thickness(0, rowIndex == 0 ? 0 : 1, 0, 0)
            };
            Grid.SetRow(cell, rowIndex);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }
    }

    private Control Callout(HelpCallout callout)
    {
        return new Border
        {
            Child = Text(callout.Text, BodySize),
            Padding = new Thickness(14, 10),
            CornerRadius = new CornerRadius(10),
            Background = Brush("AppAccentWashBrush"),
            BorderBrush = Accent,
            BorderThickness = new Thickness(3, 0, 0, 0)
        };
    }

    /// <summary>
    /// Sources are resolved inside the app's HelpImages assets. Any failure while opening or
    /// decoding shows the alt text in a bordered, muted box instead.
    /// </summary>
    private static Control Image(HelpImage image)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri($"avares://AppAnimation2d.App/HelpImages/{image.Source}"));
            return new Image
            {
                Source = new Bitmap(stream),
                Stretch = Stretch.Uniform,
                MaxHeight = 520,
                HorizontalAlignment = HorizontalAlignment.Left
            };
        }
        catch (Exception)
        {
            return new Border
            {
                Child = new TextBlock
                {
                    Text = image.Alt,
                    TextWrapping = TextWrapping.Wrap,
                    FontStyle = FontStyle.Italic,
                    Foreground = Brush("AppTextMutedBrush")
                },
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(10),
                BorderBrush = Brush("AppBorderBrush"),
                BorderThickness = new Thickness(1)
            };
        }
    }

    private static IBrush? Accent => Brush("AppAccentTextBrush");

    /// <summary>
    /// Looks up the key for the current theme variant. It returns null when there is no
    /// application, the key is missing, or the value is not a brush. The result is assigned once,
    /// not bound, so built controls keep the colors active when they were made.
    /// </summary>
    private static IBrush? Brush(string key)
    {
        return Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var value) == true
            ? value as IBrush
            : null;
    }

    /// <summary>
    /// Line height is 1.6 times the font size; at the default 14.5 that is 23.2.
    /// </summary>
    public TextBlock Text(IReadOnlyList<HelpInline> inlines, double size = BodySize)
    {
        var block = new TextBlock
        {
            FontSize = size,
            LineHeight = size * 1.6,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("AppTextSoftBrush")
        };
        foreach (var inline in inlines)
        {
            block.Inlines!.Add(Inline(inline, size));
        }
        return block;
    }

    private Inline Inline(HelpInline inline, double size) => inline.Kind switch
    {
        HelpInlineKind.Bold => new Run(inline.Text)
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("AppTextBrush")
        },
        HelpInlineKind.Key => new Run($"\u2009{inline.Text}\u2009")
        {
            FontFamily = KeyFont,
            FontSize = size - 1.5,
            Background = Brush("AppPanelRaisedBrush"),
            Foreground = Brush("AppTextBrush")
        },
        HelpInlineKind.Link => new InlineUIContainer(Link(inline, size))
        {
            BaselineAlignment = BaselineAlignment.Baseline
        },
        _ => new Run(inline.Text)
    };

    /// <summary>
    /// Builds a standalone key cap. It is 2 smaller than the given size and has a thicker bottom
    /// border for a pressed-key look.
    /// </summary>
    public static Border Key(string text, double size) => new()
    {
        Child = new TextBlock
        {
            Text = text,
            FontFamily = KeyFont,
            FontSize = size - 2,
            Foreground = Brush("AppTextBrush")
        },
        Padding = new Thickness(6, 1),
        Margin = new Thickness(1, 0),
        CornerRadius = new CornerRadius(5),
        Background = Brush("AppPanelRaisedBrush"),
        BorderBrush = Brush("AppBorderStrongBrush"),
        BorderThickness = new Thickness(1, 1, 1, 2)
    };

    private TextBlock Link(HelpInline inline, double size)
    {
        var link = new TextBlock
        {
            Text = inline.Text,
            FontSize = size,
            Foreground = Accent,
            TextDecorations = Avalonia.Media.TextDecorations.Underline,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // A missing target becomes an empty string, so the callback never receives null.
        var target = inline.Target ?? "";
        link.PointerPressed += (_, e) =>
        {
            // Marking the press handled stops it from reaching parent controls.
            e.Handled = true;
            _openLink(target);
        };
        // Only targets beginning with "http" show a tooltip; other targets show none.
        ToolTip.SetTip(link, target.StartsWith("http", StringComparison.Ordinal) ? target : null);
        return link;
    }
}
