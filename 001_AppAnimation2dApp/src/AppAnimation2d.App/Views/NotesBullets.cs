/*
 * Fills a panel with a bulleted list. Fill clears the panel, then adds one two-column Grid per
 * string. The bullet sits in the auto-width column and the wrapping text in the star column.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AppAnimation2d.App.Views;

/// <summary>
/// 说明的无卡片要点列表（7.14.8）——每条「•」前置、用次级文字样式、左对齐。
/// </summary>
public static class NotesBullets
{
    private const double FontSize = 13;
    private const double LineHeight = 20;

    public static void Fill(Panel target, System.Collections.Generic.IEnumerable<string> items)
    {
        target.Children.Clear();
        foreach (var item in items)
        {
            target.Children.Add(Row(item));
        }
    }

    private static Grid Row(string text)
    {
        // The "Auto" column keeps the bullet at a fixed width, so wrapped lines stay indented
        // under the first line of text.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var bullet = new TextBlock
        {
            Text = "•",
            FontSize = FontSize,
            LineHeight = LineHeight,
            Margin = new Thickness(0, 0, 8, 0),
        };
        // The brush is bound through a resource observable, so the colour follows later resource
        // changes instead of being read once.
        bullet.Bind(TextBlock.ForegroundProperty, bullet.GetResourceObservable("AppTextMutedBrush"));

        var content = new TextBlock
        {
            Text = text,
            FontSize = FontSize,
            LineHeight = LineHeight,
            TextWrapping = TextWrapping.Wrap,
        };
        content.Bind(TextBlock.ForegroundProperty, content.GetResourceObservable("AppTextBrush"));

        Grid.SetColumn(content, 1);
        grid.Children.Add(bullet);
        grid.Children.Add(content);
        return grid;
    }
}
